// Stand-in for the host's communication interface settings (MCSPlatformCommon.Settings).
namespace MCSPlatformCommon.Settings
{
    using System;
    using System.Collections.Generic;
    using FluentValidation;
    using System.Linq;
    using System.Runtime.Serialization;
    using FluentValidation.Results;
    using Ivi.Visa;
    using PrisaDex.MLInfrastructure.Models;

    [DataContract(Namespace = "")]
    public abstract class InterfaceSettings : ModelBase
    {
        protected InterfaceSettings()
        {
        }

        protected InterfaceSettings(string name) => this.Name = name;

        [DataMember]
        public string Name { get; protected set; }

        [DataMember]
        public string CommunicationLoggerName { get; set; }

        /// <summary>The VISA resource string of a real interface.</summary>
        public virtual string ConnectionString => this.Name;

        /// <summary>The view that edits these settings.</summary>
        public virtual string SettingsViewName => null;

        public virtual InterfaceSettings Copy() => (InterfaceSettings)this.MemberwiseClone();

        public virtual void ConfigureSession(IMessageBasedSession session)
        {
        }

        protected override ValidationResult Validate() => new ValidationResult();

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
        public SerialParity Parity { get; set; }

        [DataMember]
        public SerialFlowControlModes FlowControl { get; set; }

        [DataMember]
        public bool DisableSerialSettingsChanges { get; set; }

        [DataMember]
        public int RecoveryTimeInMilliseconds { get; set; }

        [DataMember]
        public int MaximumQueryStringLength { get; set; } = 1024;
    }

    [DataContract(Namespace = "")]
    public class GpibSettings : RealInterfaceSettings
    {
        public GpibSettings()
            : base("GPIB")
        {
        }

        [DataMember]
        public int Address { get; set; }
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

    /// <summary>
    /// A module inside a host instrument: it names its host device, and the host program links it to that device.
    /// Siblings are the hosted settings of every module on the same host.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class HostedSettings : InterfaceSettings
    {
        private bool hasDuplicates;

        protected HostedSettings()
        {
        }

        protected HostedSettings(HostedSettings source)
            : base(source.Name)
        {
            this.CommunicationLoggerName = source.CommunicationLoggerName;
            this.HostDeviceType = source.HostDeviceType;
            this.HostDeviceName = source.HostDeviceName;
            this.HostDeviceHashCode = source.HostDeviceHashCode;
        }

        public Type HostDeviceType { get; set; }

        [DataMember]
        public string HostDeviceName { get; set; }

        /// <summary>The host device's driver type as it is saved, so that a loaded module still names it.</summary>
        [DataMember]
        private string HostDeviceTypeName
        {
            get => this.HostDeviceType?.AssemblyQualifiedName;
            set => this.HostDeviceType = value == null ? null : Type.GetType(value);
        }

        [DataMember]
        public int HostDeviceHashCode { get; set; }

        public virtual string FullHostName => this.HostDeviceName;

        /// <summary>A host device is named.</summary>
        public bool IsResolved => !string.IsNullOrEmpty(this.HostDeviceName);

        public IList<HostedSettings> Siblings { get; set; }

        public bool HasDuplicates
        {
            get => this.hasDuplicates;
            set
            {
                if (this.SetProperty(ref this.hasDuplicates, value))
                {
                    this.ValidateModel();
                }
            }
        }

        public override bool Equals(object obj) => obj is HostedSettings other && other.GetType() == this.GetType() && other.Name == this.Name;

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Names the host device (null names none), as the hosted-settings editor picks it.</summary>
        public void SetHostDevice(MCSPlatformCommon.Models.DeviceInfo hostDevice)
        {
            this.HostDeviceName = hostDevice?.DeviceSettings?.Name ?? hostDevice?.Name;
            this.HostDeviceHashCode = hostDevice?.GetHashCode() ?? 0;
            this.RaisePropertyChanged(nameof(this.IsResolved));
        }

        /// <summary>Checks every sibling, this one included, for conflicts with the others.</summary>
        public void CheckAllSiblingsForConflicts()
        {
            if (this.Siblings == null)
            {
                this.CheckForSiblingConflicts();
                return;
            }

            foreach (var sibling in this.Siblings.ToList())
            {
                sibling.CheckForSiblingConflicts();
            }
        }

        protected virtual void CheckForSiblingConflicts()
        {
        }
    }

    /// <summary>The rules every hosted module's interface shares.</summary>
    public class HostedSettingsValidator : PrisaDex.MLInfrastructure.FluentValidator<HostedSettings>
    {
        public HostedSettingsValidator()
        {
            this.RuleFor(s => s.HostDeviceName).NotEmpty().WithMessage("The host device must be selected.");
        }
    }
}
