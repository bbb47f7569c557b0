/// <summary>
/// Holds settings for the PrisaDex 155 SMU.
/// </summary>
namespace PrisaDex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using FluentValidation;
    using FluentValidation.Results;
    using PrisaDex.MCSPlatform.Models;
    using PrisaDex.MCSPlatform.Sequence.Models;
    using PrisaDex.MLInfrastructure;
    using PrisaDex.MLInfrastructure.Enums;
    using PrisaDex.MLInfrastructure.Interfaces;
    using PrisaDex.MLInfrastructure.PrismExtensions;
    using MCSPlatformCommon.Drivers;
    using MCSPlatformCommon.Settings;
    using Newtonsoft.Json;
    using Prism.Ioc;
    using Prism.Regions;

    /// <summary>
    /// Settings class for the Ls155 driver.
    /// </summary>
    public sealed class Ls155Settings : DeviceSettings
    {
        /// <summary>
        /// The help file context.
        /// </summary>
        public const string Ls155HelpContext = "LS155Settings.html";
        private Ls155SettingsValidator validator;

        /// <summary>
        /// Initializes a new instance of the <see cref="Ls155Settings"> class.
        /// </summary>
        public Ls155Settings()
        {
            // The name is set before the simulator defaults, which build the identification reply
            // from InstrumentSignature.
            this.Name = "Ls155";
            this.CommunicationLoggerName = "Ls155CvsCommunicationLogger";

            // Used to build the simulator's identification reply.
            this.InstrumentSignature = "LSCI,155";

            this.AcValueMode = AcValueMode.Peak;

            // Expects the first entry of SupportedInterfaces to be a SimulatorSettings; the cast throws
            // otherwise.
            this.SetupDefaultSimulatorSettings();

            // TCP/IP connection on port 7777 with a 15 s timeout; termination settings are locked.
            var socketSettings = new TcpipSocketSettings()
            {
                Port = 7777,
                CommunicationLoggerName = this.CommunicationLoggerName,
                DisableTerminationSettingsChanges = true,
                TimeoutInMilliseconds = 15000,
            };

            // Serial connection at 115200 baud with a 15 s timeout, a 5 ms recovery time, and
            // replies of up to 2048 characters; serial settings are locked.
            var serialSettings = new SerialSettings()
            {
                Port = "ASRL3",
                BaudRate = 115200,
                TimeoutInMilliseconds = 15000,
                CommunicationLoggerName = this.CommunicationLoggerName,
                DisableSerialSettingsChanges = true,
                RecoveryTimeInMilliseconds = 5,
                MaximumQueryStringLength = 2048
            };

            // The native interface settings are built from the same settings objects, so both
            // variants start with the same port and timeout.
            var nativeSerialSettings = new NativeSerialSettings(serialSettings);
            var nativeTcpSettings = new NativeTcpipSocketSettings(socketSettings);

            // The order here sets which interface is selected by default below.
            this.SupportedInterfaces.Add(nativeSerialSettings);
            this.SupportedInterfaces.Add(nativeTcpSettings);

            this.SupportedInterfaces.Add(serialSettings);
            this.SupportedInterfaces.Add(socketSettings);

            // Selects the first supported interface, the simulator, as the default.
            this.CurrentInterface = this.SupportedInterfaces.First().Name;

            // Default setup is a DC voltage source with 100 V and 100 mA ranges and limits, 10 V
            // and 10 mA compliance, 1 kHz frequency, and the rear terminals.
            this.Mode = SourceMode.Voltage;
            this.OutputShape = SourceShape.Dc;
            this.VoltageRange = 100;
            this.CurrentRange = 100e-3;
            this.MaxVoltage = 100;
            this.MaxCurrent = 100e-3;
            this.VoltageCompliance = 10;
            this.CurrentCompliance = 10e-3;
            this.Frequency = 1000;
            this.ActiveTerminals = TerminalPosition.Rear;

            // Run after every interface is added, so each interface gets locked.
            this.UpdateInterfaceSettingsPermissions();
        }

        /// <summary>
        /// Gets driver catergory. One of Source, DMM, or Digitizing.
        /// </summary>
        public override DriverCategory DriverCategory => DriverCategory.Source;

        /// <summary>
        /// Gets or sets a value indicating whether the front or rear connector is active.
        /// </summary>
        [DataMember]
        public TerminalPosition ActiveTerminals { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the active terminals setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyActiveTerminals { get; set; }

        /// <summary>
        /// Gets or sets a value containing the source mode.
        /// </summary>
        [DataMember]
        public SourceMode Mode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the Source mode setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyMode { get; set; }

        /// <summary>
        /// Gets or sets a value for the output shap (DC or AC).
        /// </summary>
        [DataMember]
        public SourceShape OutputShape { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the shape setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyOutputShape { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to output a sine wave or square wave.
        /// </summary>
        [DataMember]
        [JsonConverter(typeof(AcValueModeJsonConverter))]
        public AcValueMode AcValueMode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the ac output mode setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyAcValueMode { get; set; }

        /// <summary>
        /// Gets or sets a value for the current level.
        /// </summary>
        [DataMember]
        public double Current { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the current level setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyCurrent { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the source enable.
        /// </summary>
        [DataMember]
        public bool SourceEnable { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the source enable setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplySourceEnable { get; set; }

        /// <summary>
        /// Gets or sets a value for the voltage level.
        /// </summary>
        [DataMember]
        public double Voltage { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the voltage level setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyVoltage { get; set; }

        /// <summary>
        /// Gets or sets a value for the frequency.
        /// </summary>
        [DataMember]
        public double Frequency { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the frequency setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyFrequency { get; set; }

        /// <summary>
        /// Gets or sets a value for the current dc offset.
        /// </summary>
        [DataMember]
        public double CurrentDCOffset { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the current dc offset to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyCurrentDCOffset { get; set; }

        /// <summary>
        /// Gets or sets a value for the voltage dc offset.
        /// </summary>
        [DataMember]
        public double VoltageDCOffset { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the voltage dc offset to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyVoltageDCOffset { get; set; }

        /// <summary>
        /// Gets or sets a value for the Phase.
        /// </summary>
        [DataMember]
        public double Phase { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the phase setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyPhase { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the auto range is enabled.
        /// </summary>
        [DataMember]
        public bool AutoRangeEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value for current range.
        /// </summary>
        [DataMember]
        public double CurrentRange { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the current range setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyCurrentRange { get; set; }

        /// <summary>
        /// Gets or sets a value for voltage range.
        /// </summary>
        [DataMember]
        public double VoltageRange { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the voltage range setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyVoltageRange { get; set; }

        /// <summary>
        /// Gets or sets a value for current limit.
        /// </summary>
        [DataMember]
        public double MaxCurrent { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the max current setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyMaxCurrent { get; set; }

        /// <summary>
        /// Gets or sets a value for voltage limit.
        /// </summary>
        [DataMember]
        public double MaxVoltage { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the max voltage setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyMaxVoltage { get; set; }

        /// <summary>
        /// Gets or sets a value for current compliance.
        /// </summary>
        [DataMember]
        public double CurrentCompliance { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the current compliance setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyCurrentCompliance { get; set; }

        /// <summary>
        /// Gets or sets a value for voltage compliance.
        /// </summary>
        [DataMember]
        public double VoltageCompliance { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the voltage compliance setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyVoltageCompliance { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to enable a higher compliance voltage in AC mode.
        /// </summary>
        [DataMember]
        public bool AcHighVoltageComplianceEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the ac high voltage compliance setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyAcHighVoltageComplianceEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to simulate ac operation.
        /// </summary>
        [DataMember]
        public bool SimulateAC { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the current source output should be turned on at the finish of the control loop.
        /// </summary>
        [DataMember]
        public bool OutputEnabledAtFinish { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the Output Enabled setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyOutputEnabledAtFinish { get; set; }

        /// <summary>
        /// Gets or sets a value for current level.
        /// </summary>
        [DataMember]
        public double CurrentAtFinish { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the Current level setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyCurrentAtFinish { get; set; }

        /// <summary>
        /// Gets or sets a value for voltage level.
        /// </summary>
        [DataMember]
        public double VoltageAtFinish { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the Voltage level setting to the control loop.
        /// </summary>
        [DataMember]
        public bool ApplyVoltageAtFinish { get; set; }

        /// <inheritdoc/>
        public override string HelpTarget => "Ls155DriverModule";

        /// <inheritdoc/>
        public override string HelpContext => Ls155HelpContext;

        /// <inheritdoc/>
        public override DeviceSettings Copy()
        {
            // The base copy creates the new instance; every property of this class must be copied
            // here by hand, or the copy keeps the default value.
            Ls155Settings clone = (Ls155Settings)base.Copy();
            clone.SourceEnable = this.SourceEnable;
            clone.ApplySourceEnable = this.ApplySourceEnable;
            clone.ActiveTerminals = this.ActiveTerminals;
            clone.ApplyActiveTerminals = this.ApplyActiveTerminals;
            clone.Mode = this.Mode;
            clone.ApplyMode = this.ApplyMode;
            clone.OutputShape = this.OutputShape;
            clone.ApplyOutputShape = this.ApplyOutputShape;
            clone.AcValueMode = this.AcValueMode;
            clone.ApplyAcValueMode = this.ApplyAcValueMode;
            clone.Current = this.Current;
            clone.ApplyCurrent = this.ApplyCurrent;
            clone.Voltage = this.Voltage;
            clone.ApplyVoltage = this.ApplyVoltage;
            clone.Frequency = this.Frequency;
            clone.ApplyFrequency = this.ApplyFrequency;
            clone.CurrentDCOffset = this.CurrentDCOffset;
            clone.ApplyCurrentDCOffset = this.ApplyCurrentDCOffset;
            clone.VoltageDCOffset = this.VoltageDCOffset;
            clone.ApplyVoltageDCOffset = this.ApplyVoltageDCOffset;
            clone.Phase = this.Phase;
            clone.ApplyPhase = this.ApplyPhase;
            clone.AutoRangeEnabled = this.AutoRangeEnabled;
            clone.CurrentRange = this.CurrentRange;
            clone.ApplyCurrentRange = this.ApplyCurrentRange;
            clone.VoltageRange = this.VoltageRange;
            clone.ApplyVoltageRange = this.ApplyVoltageRange;
            clone.MaxCurrent = this.MaxCurrent;
            clone.ApplyMaxCurrent = this.ApplyMaxCurrent;
            clone.MaxVoltage = this.MaxVoltage;
            clone.ApplyMaxVoltage = this.ApplyMaxVoltage;
            clone.CurrentCompliance = this.CurrentCompliance;
            clone.ApplyCurrentCompliance = this.ApplyCurrentCompliance;
            clone.VoltageCompliance = this.VoltageCompliance;
            clone.ApplyVoltageCompliance = this.ApplyVoltageCompliance;
            clone.AcHighVoltageComplianceEnabled = this.AcHighVoltageComplianceEnabled;
            clone.ApplyAcHighVoltageComplianceEnabled = this.ApplyAcHighVoltageComplianceEnabled;
            clone.OutputEnabledAtFinish = this.OutputEnabledAtFinish;
            clone.ApplyOutputEnabledAtFinish = this.ApplyOutputEnabledAtFinish;
            clone.CurrentAtFinish = this.CurrentAtFinish;
            clone.ApplyCurrentAtFinish = this.ApplyCurrentAtFinish;
            clone.VoltageAtFinish = this.VoltageAtFinish;
            clone.ApplyVoltageAtFinish = this.ApplyVoltageAtFinish;
            clone.SimulateAC = this.SimulateAC;

            return clone;
        }

        /// <inheritdoc/>
        public override bool Equals(object other)
        {
            // Any object that is not Ls155Settings, including null, compares unequal.
            var settings = other as Ls155Settings;
            if (settings == null)
            {
                return false;
            }

            // Doubles are compared with MathHelper.AreEqual instead of ==; any new property must
            // be added here and in Copy.
            return base.Equals(other) &&
                   this.SourceEnable == settings.SourceEnable &&
                   this.ApplySourceEnable == settings.ApplySourceEnable &&
                   this.ActiveTerminals == settings.ActiveTerminals &&
                   this.ApplyActiveTerminals == settings.ApplyActiveTerminals &&
                   this.Mode == settings.Mode &&
                   this.ApplyMode == settings.ApplyMode &&
                   this.OutputShape == settings.OutputShape &&
                   this.ApplyOutputShape == settings.ApplyOutputShape &&
                   this.AcValueMode == settings.AcValueMode &&
                   this.ApplyAcValueMode == settings.ApplyAcValueMode &&
                   MathHelper.AreEqual(this.Current, settings.Current) &&
                   this.ApplyCurrent == settings.ApplyCurrent &&
                   MathHelper.AreEqual(this.Voltage, settings.Voltage) &&
                   this.ApplyVoltage == settings.ApplyVoltage &&
                   MathHelper.AreEqual(this.Frequency, settings.Frequency) &&
                   this.ApplyFrequency == settings.ApplyFrequency &&
                   MathHelper.AreEqual(this.CurrentDCOffset, settings.CurrentDCOffset) &&
                   this.ApplyCurrentDCOffset == settings.ApplyCurrentDCOffset &&
                   MathHelper.AreEqual(this.VoltageDCOffset, settings.VoltageDCOffset) &&
                   this.ApplyVoltageDCOffset == settings.ApplyVoltageDCOffset &&
                   MathHelper.AreEqual(this.Phase, settings.Phase) &&
                   this.ApplyPhase == settings.ApplyPhase &&
                   this.AutoRangeEnabled == settings.AutoRangeEnabled &&
                   MathHelper.AreEqual(this.CurrentRange, settings.CurrentRange) &&
                   this.ApplyCurrentRange == settings.ApplyCurrentRange &&
                   MathHelper.AreEqual(this.VoltageRange, settings.VoltageRange) &&
                   this.ApplyVoltageRange == settings.ApplyVoltageRange &&
                   MathHelper.AreEqual(this.MaxCurrent, settings.MaxCurrent) &&
                   this.ApplyMaxCurrent == settings.ApplyMaxCurrent &&
                   MathHelper.AreEqual(this.MaxVoltage, settings.MaxVoltage) &&
                   this.ApplyMaxVoltage == settings.ApplyMaxVoltage &&
                   MathHelper.AreEqual(this.CurrentCompliance, settings.CurrentCompliance) &&
                   this.ApplyCurrentCompliance == settings.ApplyCurrentCompliance &&
                   MathHelper.AreEqual(this.VoltageCompliance, settings.VoltageCompliance) &&
                   this.ApplyVoltageCompliance == settings.ApplyVoltageCompliance &&
                   this.AcHighVoltageComplianceEnabled == settings.AcHighVoltageComplianceEnabled &&
                   this.ApplyAcHighVoltageComplianceEnabled == settings.ApplyAcHighVoltageComplianceEnabled &&
                   this.OutputEnabledAtFinish == settings.OutputEnabledAtFinish &&
                   this.ApplyOutputEnabledAtFinish == settings.ApplyOutputEnabledAtFinish &&
                   MathHelper.AreEqual(this.CurrentAtFinish, settings.CurrentAtFinish) &&
                   this.ApplyCurrentAtFinish == settings.ApplyCurrentAtFinish &&
                   MathHelper.AreEqual(this.VoltageAtFinish, settings.VoltageAtFinish) &&
                   this.ApplyVoltageAtFinish == settings.ApplyVoltageAtFinish &&
                   this.SimulateAC == settings.SimulateAC;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Equal objects must give equal hash codes, and only base state goes into this hash
            // code.
            return base.GetHashCode();
        }

        /// <inheritdoc/>
        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            ILoggerFacade logger = ContainerLocator.Container.Resolve<ILoggerFacade>();
            logger.Log($"Show settings for LS-155 IV Source", Category.Debug);

            // The settings view receives the object under the "DeviceSettings" key.
            var navigationParameters = new NavigationParameters { { "DeviceSettings", deviceSettings } };
            regionManager.RequestNavigate("DeviceSettingsTabRegion", "Ls155SettingsView", NavigationUtility.Callback, navigationParameters);
        }

        /// <inheritdoc/>
        protected override DeviceSettings CreateNewSettings()
        {
            return new Ls155Settings();
        }

        /// <inheritdoc/>
        protected override ValidationResult Validate()
        {
            // The validator is created on the first validation and reused after that.
            if (this.validator == null)
            {
                this.validator = new Ls155SettingsValidator();
            }

            return this.validator.Validate(this);
        }

        private void SetupDefaultSimulatorSettings()
        {
            SimulatorSettings settings = (SimulatorSettings)this.SupportedInterfaces[0];
            // Command lookup ignores case, so "*idn?" gets the same reply as "*IDN?".
            settings.SimulatedCommands = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "*IDN?", $"{this.InstrumentSignature}-AC" },
            };
        }

        /// <summary>
        /// Locks termination and serial options on every interface, so the user cannot change them.
        /// </summary>
        private void UpdateInterfaceSettingsPermissions()
        {
            foreach (InterfaceSettings interfaceSettings in this.SupportedInterfaces)
            {
                if (interfaceSettings is RealInterfaceSettings realInterface)
                {
                    realInterface.DisableTerminationSettingsChanges = true;
                }

                if (interfaceSettings is SerialSettings serialInterface)
                {
                    serialInterface.DisableSerialSettingsChanges = true;
                }

                if (interfaceSettings is NativeSerialSettings native)
                {
                    native.DisableSerialSettingsChanges = true;
                }
            }
        }

        /// <summary>
        /// Deserialization does not run the constructor, so defaults and interface locks are
        /// restored here.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            if (this.CurrentInterface == null)
            {
                // A saved object with no interface selected falls back to the simulator.
                this.CurrentInterface = "Simulator";
            }

            this.UpdateInterfaceSettingsPermissions();
        }
    }
}
