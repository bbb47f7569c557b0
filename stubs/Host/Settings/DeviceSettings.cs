// Stand-in for the host's device settings model (MCSPlatformCommon.Settings): a driver's settings with its
// communication interfaces, saved with the DataContract serializer.
namespace MCSPlatformCommon.Settings
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.Serialization;
    using FluentValidation;
    using FluentValidation.Results;
    using MCSPlatformCommon.Drivers;
    using PrisaDex.MLInfrastructure;
    using PrisaDex.MLInfrastructure.Models;
    using Prism.Regions;

    [DataContract(Namespace = "")]
    [KnownType(typeof(SimulatorSettings))]
    [KnownType(typeof(SerialSettings))]
    [KnownType(typeof(TcpipSocketSettings))]
    [KnownType(typeof(NativeSerialSettings))]
    [KnownType(typeof(NativeTcpipSocketSettings))]
    public abstract class DeviceSettings : ModelBase
    {
        public const string SimulatorInterfaceName = SimulatorSettings.InterfaceName;

        private string name;
        private string currentInterface;
        private InterfaceSettings listenedInterface;

        /// <summary>Every device can be simulated: the simulator interface comes first.</summary>
        protected DeviceSettings()
        {
            this.SupportedInterfaces = new List<InterfaceSettings> { new SimulatorSettings() };
        }

        [DataMember]
        public virtual string Name
        {
            get => this.name;
            set => this.SetProperty(ref this.name, value);
        }

        [DataMember]
        public string CommunicationLoggerName { get; set; }

        [DataMember]
        public string InstrumentSignature { get; set; }

        [DataMember]
        public List<InterfaceSettings> SupportedInterfaces { get; private set; }

        [DataMember]
        public string CurrentInterface
        {
            get => this.currentInterface;
            set
            {
                this.currentInterface = value;
                this.ListenToCurrentInterface();
            }
        }

        public InterfaceSettings CurrentInterfaceSettings => this.SupportedInterfaces?.FirstOrDefault(i => i.Name == this.CurrentInterface);

        public bool IsSimulated => this.CurrentInterface == SimulatorInterfaceName;

        /// <summary>The device is a module inside a host instrument: its current interface is a hosted one.</summary>
        public bool IsHosted => this.CurrentInterfaceSettings is HostedSettings;

        /// <summary>The host instrument's name for a hosted device, else null.</summary>
        public string HostName => (this.CurrentInterfaceSettings as HostedSettings)?.HostDeviceName;

        public InterfaceSettings GetInterfaceSettings(string interfaceName) => this.SupportedInterfaces?.FirstOrDefault(i => i.Name == interfaceName);

        public abstract DriverCategory DriverCategory { get; }

        public virtual string HelpTarget => string.Empty;

        public virtual string HelpContext => string.Empty;

        public virtual DeviceSettings Copy()
        {
            DeviceSettings clone = this.CreateNewSettings();
            clone.Name = this.Name;
            clone.CommunicationLoggerName = this.CommunicationLoggerName;
            clone.InstrumentSignature = this.InstrumentSignature;
            clone.SupportedInterfaces = this.SupportedInterfaces.Select(i => i.Copy()).ToList();
            clone.CurrentInterface = this.CurrentInterface;
            return clone;
        }

        public override bool Equals(object other)
        {
            return other is DeviceSettings settings
                && other.GetType() == this.GetType()
                && this.Name == settings.Name
                && this.CurrentInterface == settings.CurrentInterface
                && this.SupportedInterfaces.Count == settings.SupportedInterfaces.Count
                && this.SupportedInterfaces.Zip(settings.SupportedInterfaces, (a, b) => a.Equals(b)).All(e => e);
        }

        public override int GetHashCode() => (this.GetType().Name + this.Name).GetHashCode();

        /// <summary>Shows the settings' editor; settings that have none (e.g. part of another device's settings) show nothing.</summary>
        public virtual void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
        }

        protected abstract DeviceSettings CreateNewSettings();

        /// <summary>The rules every device's settings share; a driver's settings add their own.</summary>
        protected override ValidationResult Validate() => new DeviceSettingsValidator().Validate(this);

        /// <summary>Called when a property of the current interface's settings changes.</summary>
        protected virtual void InterfaceSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        private void ListenToCurrentInterface()
        {
            InterfaceSettings current = this.SupportedInterfaces?.FirstOrDefault(i => i.Name == this.currentInterface);
            if (ReferenceEquals(current, this.listenedInterface))
            {
                return;
            }

            if (this.listenedInterface != null)
            {
                this.listenedInterface.PropertyChanged -= this.InterfaceSettings_PropertyChanged;
            }

            this.listenedInterface = current;
            if (current != null)
            {
                current.PropertyChanged += this.InterfaceSettings_PropertyChanged;
            }
        }

        [OnDeserialized]
        private void ListenToCurrentInterfaceAfterLoading(StreamingContext context) => this.ListenToCurrentInterface();
    }

    /// <summary>The rules every device's settings share.</summary>
    public class DeviceSettingsValidator : FluentValidator<DeviceSettings>
    {
        public DeviceSettingsValidator()
        {
            this.RuleFor(s => s.Name).NotEmpty().WithMessage("The device name must not be blank.");
            this.RuleFor(s => s.CurrentInterface)
                .Must((s, current) => s.SupportedInterfaces.Any(i => i.Name == current))
                .WithMessage("The current interface must be one of the supported interfaces.");
        }
    }
}
