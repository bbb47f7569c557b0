// Stand-in for the host's communication interface settings (MCSPlatformCommon.Settings).
namespace MCSPlatformCommon.Settings
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "")]
    public abstract class InterfaceSettings
    {
        protected InterfaceSettings(string name) => this.Name = name;

        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public string CommunicationLoggerName { get; set; }

        public InterfaceSettings Copy() => (InterfaceSettings)this.MemberwiseClone();

        public override bool Equals(object obj) => obj is InterfaceSettings other && other.GetType() == this.GetType() && other.Name == this.Name;

        public override int GetHashCode() => this.Name?.GetHashCode() ?? 0;
    }

    /// <summary>The simulator: queries are answered from <see cref="SimulatedCommands"/>.</summary>
    [DataContract(Namespace = "")]
    public class SimulatorSettings : InterfaceSettings
    {
        public const string InterfaceName = "Simulator";

        public SimulatorSettings()
            : base(InterfaceName)
        {
        }

        [DataMember]
        public Dictionary<string, string> SimulatedCommands { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public bool TryGetReply(string query, out string reply)
        {
            var match = this.SimulatedCommands?.FirstOrDefault(c => string.Equals(c.Key, query, StringComparison.OrdinalIgnoreCase));
            reply = match?.Value;
            return match?.Key != null;
        }
    }

    /// <summary>An interface that needs a real instrument.</summary>
    [DataContract(Namespace = "")]
    public abstract class RealInterfaceSettings : InterfaceSettings
    {
        protected RealInterfaceSettings(string name)
            : base(name)
        {
        }

        [DataMember]
        public int TimeoutInMilliseconds { get; set; } = 2000;

        [DataMember]
        public bool DisableTerminationSettingsChanges { get; set; }
    }

    [DataContract(Namespace = "")]
    public class TcpipSocketSettings : RealInterfaceSettings
    {
        public TcpipSocketSettings()
            : this("TCP/IP Socket")
        {
        }

        protected TcpipSocketSettings(string name)
            : base(name)
        {
        }

        [DataMember]
        public string IpAddress { get; set; }

        [DataMember]
        public int Port { get; set; }
    }

    [DataContract(Namespace = "")]
    public class SerialSettings : RealInterfaceSettings
    {
        public SerialSettings()
            : this("Serial")
        {
        }

        protected SerialSettings(string name)
            : base(name)
        {
        }

        [DataMember]
        public string Port { get; set; }

        [DataMember]
        public int BaudRate { get; set; } = 9600;

        [DataMember]
        public bool DisableSerialSettingsChanges { get; set; }

        [DataMember]
        public int RecoveryTimeInMilliseconds { get; set; }

        [DataMember]
        public int MaximumQueryStringLength { get; set; } = 1024;
    }

    /// <summary>The host's own serial port driver, set up from serial settings.</summary>
    [DataContract(Namespace = "")]
    public class NativeSerialSettings : SerialSettings
    {
        public NativeSerialSettings(SerialSettings settings)
            : base("Native Serial")
        {
            this.Port = settings.Port;
            this.BaudRate = settings.BaudRate;
            this.TimeoutInMilliseconds = settings.TimeoutInMilliseconds;
            this.RecoveryTimeInMilliseconds = settings.RecoveryTimeInMilliseconds;
            this.MaximumQueryStringLength = settings.MaximumQueryStringLength;
            this.CommunicationLoggerName = settings.CommunicationLoggerName;
        }
    }

    /// <summary>The host's own TCP/IP socket driver, set up from socket settings.</summary>
    [DataContract(Namespace = "")]
    public class NativeTcpipSocketSettings : TcpipSocketSettings
    {
        public NativeTcpipSocketSettings(TcpipSocketSettings settings)
            : base("Native TCP/IP Socket")
        {
            this.IpAddress = settings.IpAddress;
            this.Port = settings.Port;
            this.TimeoutInMilliseconds = settings.TimeoutInMilliseconds;
            this.CommunicationLoggerName = settings.CommunicationLoggerName;
        }
    }
}
