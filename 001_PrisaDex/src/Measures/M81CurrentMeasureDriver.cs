using FluentValidation;
using FluentValidation.Results;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.Measures.Validators;
using PrisaDex.Measures.ViewModels;
using PrisaDex.Measures.Views;
using PrisaDex.Sources;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows.Controls;

namespace PrisaDex.Measures
{
    /// <summary>
    /// Driver for a M81-CM.
    /// </summary>
    [Scriptable]        // Marking the driver scriptable allows all Public members of the driver to be directly accessed as scripting.
                        // See the various helper attributes in ScriptingAttributes.cs to control the scripting experience.
    public sealed class M81CurrentMeasureDriver : M81MeasureDriverBase, IM81CurrentMeasureDriver, ISource, IMeter
    {
        /// <summary>
        /// Name of the <see cref="RangeDataChannel"/> data channel.
        /// </summary>
        public const string RangeDataChannelName = "Range";

        /// <summary>
        /// Name of the <see cref="VoltageAmplitudeDataChannel"/> data channel.
        /// </summary>
        public const string VoltageAmplitudeDataChannelName = "BiasVoltageAmplitude";

        /// <summary>
        /// Maximum output voltage limit (10V).
        /// </summary>
        private const double BiasVoltageLimit = 10;                    // Volts

        /// <summary>
        /// ILoggerFacade to log from this class.
        /// </summary>
        private readonly ILoggerFacade logger;

        /// <summary>
        /// Backing for <see cref="DriverName" />.
        /// </summary>
        private readonly string driverName;

        /// <summary>
        /// The last setting or reading from the instrument.
        /// </summary>
        private bool lastAutoRangeEnabled;

        /// <summary>
        /// The last setting or reading from the instrument.
        /// </summary>
        private bool lastOutputEnabled;

        /// <summary>
        /// Backing for <see cref="RangeDataChannel" />.
        /// </summary>
        private DataChannel rangeDataChannel;

        /// <summary>
        /// Backing for <see cref="VoltageAmplitudeDataChannel" />.
        /// </summary>
        private DataChannel voltageAmplitudeDataChannel;

        /// <summary>
        /// Initializes a new instance of the <see cref="M81CurrentMeasureDriver"/> class.
        /// </summary>
        /// <param name="settingsFactory">Factory for getting new <see cref="M81CurrentMeasureSettings"/> instances.</param>
        /// <param name="simulatorFactory">Simulator factory for getting new simulator instances to be used in "Fake It" mode.</param>
        /// <param name="dataFeedEngine">The data feed engine shared by all drivers.</param>
        /// <param name="platformLogger">The platform logger.</param>
        public M81CurrentMeasureDriver(
            Func<M81CurrentMeasureSettings> settingsFactory,
            Func<M81MeasureSettingsBase, M81CurrentMeasureSimulator> simulatorFactory,
            IDataFeedEngine dataFeedEngine,
            ILoggerFacade platformLogger)
            : base(settingsFactory, simulatorFactory, MLInfrastructure.Types.DataType.Current, dataFeedEngine, platformLogger)
        {
            logger = platformLogger;
            // This name must match M81CurrentMeasureSettings.DriverName, which is also "M81Cm".
            this.driverName = "M81Cm";
            this.Description = "PrisaDex M81 CM-10 Current Measure module";

            this.MeasureFunction = MeasureFunction.Current;
        }

        public override string DriverName => driverName;

        /// <summary>
        /// Gets the friendly name of the driver to be presented in the GUI.
        /// </summary>
        public override string FriendlyName => "M81 Current Measure";
        
        /// <summary>
        /// Gets the current simulator instance the driver is using to simulate instrument functionality.
        /// </summary>
        public M81CurrentMeasureSimulator Simulator => (M81CurrentMeasureSimulator)base.Simulator;

        /// <summary>
        /// Gets or sets the current measuring range.
        /// </summary>
        [Scriptable]
        public override double Range
        {
            get
            {
                this.ThrowIfNotConnected();
                return IsSimulated ? Simulator.Range : Query<double>($"{RangeScpi}?");
            }

            set
            {
                this.ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.Range = value;
                    // The data channel is updated with the requested value, not a value read back.
                    // If the instrument coerces the range, the channel shows the requested value
                    // until the next poll replaces it.
                    RangeDataChannel.UpdateCurrentValue(value);
                }
                else
                {
                    Write(FormattableString.Invariant($"{RangeScpi} {value}"));
                    RangeDataChannel.UpdateCurrentValue(value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether or not the current measurement is set to autorange between measurement range values based upon signal level.
        /// </summary>
        [Scriptable]
        public bool AutoRangeEnabled
        {
            get
            {
                this.ThrowIfNotConnected();
                if (IsSimulated)
                {
                    // The getter also refreshes the cached value, so any read updates the
                    // UI-facing LastAutoRangeEnabled.
                    return LastAutoRangeEnabled = Simulator.AutoRangeEnabled;
                }
                else
                {
                    string response = Query(AutoRangeEnabledScpi + "?");
                    return LastAutoRangeEnabled = ScpiUtilities.FromScpi(response);
                }
            }

            set
            {
                this.ThrowIfNotConnected();
                // The cached value is updated before the write, so it reflects the requested state
                // even if the write that follows throws.
                LastAutoRangeEnabled = value;
                if (IsSimulated)
                {
                    Simulator.AutoRangeEnabled = value;
                    RaisePropertyChanged();
                }
                else
                {
                    string param = ScpiUtilities.ToScpi(value);
                    Write(AutoRangeEnabledScpi + " " + param);
                    RaisePropertyChanged();
                }
            }
        }
            
        /// <summary>
        /// Gets the last <see cref="AutoRangeEnabled"/> setting set via scripting or read back from the instrument.
        /// </summary>
        public bool LastAutoRangeEnabled
        {
            get => lastAutoRangeEnabled;
            private set => SetProperty(ref lastAutoRangeEnabled, value);
        }

        /// <summary>
        /// Gets a value indicating whether or not this driver supports making current measurements.
        /// </summary>
        [Scriptable]
        public override bool SupportsCurrentMeasurements => true;

        /// <summary>
        /// Gets a value indicating whether or not this driver supports making voltage measurements.
        /// </summary>
        [Scriptable]
        public override bool SupportsVoltageMeasurements => false;

        /// <summary>
        /// Gets a value indicating whether or not this driver supports making resistance measurements.
        /// </summary>
        [Scriptable]
        public override bool SupportsResistanceMeasurements => true;

        [Scriptable]
        public bool IsAcSupported => false;

        #region Source

        [Scriptable]
        SourceShape ISource.Shape // no default implementation in interface, which is why we need to explicitly implement it.
        {
            get => SourceShape.Dc;
            // GetSetNotSupportedException takes its caller's member name, so the message names
            // this accessor.
            set => throw GetSetNotSupportedException();
        }

        public List<SourceShape> AvailableSourceShapes => new List<SourceShape>() { SourceShape.Dc };

        [Scriptable]
        AcValueMode ISource.AcValueMode { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        [Scriptable]
        SourceMode ISource.SourceMode { get => SourceMode.Voltage; set => throw GetSetNotSupportedException(); }

        [Scriptable]
        public bool OutputEnabled
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    // The getter updates LastOutputEnabled; the setter below does not, so the
                    // cache only changes on a read or a poll.
                    return LastOutputEnabled = Simulator.OutputEnabled;
                }
                else
                {
                    string response = Query<string>($"{VoltageOutputEnabledScpi}?");
                    return LastOutputEnabled = ScpiUtilities.FromScpi(response);
                }
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    Simulator.OutputEnabled = value;
                }
                else
                {
                    string param = ScpiUtilities.ToScpi(value);
                    Write($"{VoltageOutputEnabledScpi} {param}");
                }
            }
        }

        public bool LastOutputEnabled
        {
            get => lastOutputEnabled;
            private set => SetProperty(ref lastOutputEnabled, value);
        }

        [Scriptable]
        bool ISource.IsCurrentSource => false;

        [Scriptable]
        bool ISource.IsVoltageSource => true;

        /// <summary>
        /// This is fixed at the 10 V bias limit. The setters shown do not check values against this
        /// limit.
        /// </summary>
        [Scriptable]
        public double MaxVoltage => M81CurrentMeasureDriver.BiasVoltageLimit;

        [Scriptable]
        double ISource.MaxCurrent => 0; // Not a current source

        [Scriptable]
        double ISource.MinFrequency => 0; // Not AC source

        [Scriptable]
        double ISource.MaxFrequency => 0; // Not AC source

        [Scriptable]
        public double VoltageAmplitude 
        {
            get
            {
                this.ThrowIfNotConnected();
                return IsSimulated ? Simulator.VoltageAmplitude : Query<double>($"{VoltageAmplitudeScpi}?");
            }

            set
            {
                this.ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.VoltageAmplitude = value;
                    // As with Range, the channel takes the requested value straight away, and
                    // polling later overwrites it with the instrument's own reading.
                    VoltageAmplitudeDataChannel.UpdateCurrentValue(value);
                }
                else
                {
                    Write(FormattableString.Invariant($"{VoltageAmplitudeScpi} {value}"));
                    VoltageAmplitudeDataChannel.UpdateCurrentValue(value);
                }
            }
        }

        [Scriptable]
        double ISource.CurrentAmplitude { get => 0; set => throw GetSetNotSupportedException(); }
        [Scriptable]
        double ISource.Frequency { get => 0; set => throw GetSetNotSupportedException(); }
        [Scriptable]
        double ISource.Phase { get => 0; set => throw GetSetNotSupportedException(); }
        [Scriptable]
        double ISource.VoltageDcOffset { get => 0; set => throw GetSetNotSupportedException(); }
        [Scriptable]
        double ISource.CurrentDcOffset { get => 0; set => throw GetSetNotSupportedException(); }

        /// <summary>
        /// Gets a value indicating whether or not the source is in compliance.
        /// </summary>
        [Scriptable]
        public bool InCompliance => false; // Not applicable

        /// <summary>
        /// Gets or sets the compliance limit value.
        /// </summary>
        [Scriptable]
        public double ComplianceLimit { get => 0; set {} } // Not applicable

        /// <summary>
        /// Gets or sets a value indicating whether or not the source is turned off when compliance is reached.
        /// </summary>
        [Scriptable]
        public bool DisableOnCompliance { get => false; set {} } // Not applicable

        #endregion Source

        /// <summary>
        /// Gets the <see cref="DataChannel"/> for the <see cref="Range"/> data channel.
        /// </summary>
        public DataChannel RangeDataChannel { get => rangeDataChannel; private set => rangeDataChannel = value; }

        /// <summary>
        /// Gets the <see cref="DataChannel"/> for the <see cref="VoltageAmplitude"/> data channel.
        /// </summary>
        public DataChannel VoltageAmplitudeDataChannel { get => voltageAmplitudeDataChannel; private set => voltageAmplitudeDataChannel = value; }

        /// <summary>
        /// Gets the SCPI command to get/set the automatic measuring range.
        /// </summary>
        private string AutoRangeEnabledScpi => $"{ModuleScpiAddress}:CURR:RANG:AUTO";

        /// <summary>
        /// Gets the SCPI command to get/set the measuring range.
        /// </summary>
        private string RangeScpi => $"{ModuleScpiAddress}:CURR:RANG";

        private string VoltageAmplitudeScpi => $"{ModuleScpiAddress}:BIAS:VOLT";

        private string VoltageOutputEnabledScpi => $"{ModuleScpiAddress}:BIAS:STAT";

        /// <summary>
        /// Gets the current deserialised settings returning a <see cref="M81CurrentMeasureSettings"/> instance.
        /// </summary>
        private M81CurrentMeasureSettings M81Settings => (M81CurrentMeasureSettings)Settings;

        /// <summary>
        /// Configures the measurement mode, range and resolution.
        /// </summary>
        /// <param name="mode">The measure mode.</param>
        /// <param name="range">The range.</param>
        /// <param name="resolution">The resolution.</param>
        [Scriptable]
        public void Configure(MeasureMode mode, double range, double resolution)
        {
            MeasureMode = mode;
            // The resolution argument is accepted only for interface compatibility, because this
            // module has no resolution setting.
            Range = range;  // Ignore resolution
        }

        [Scriptable]
        void ISource.Current(double currentInAmps)
        {
            throw GetSetNotSupportedException();
        }

        [Scriptable]
        void ISource.Current(double currentInAmps, double frequencyInHz, double dcOffsetInAmps, double phaseInDegrees)
        {
            throw GetSetNotSupportedException();
        }

        [Scriptable]
        public void Voltage(double voltageInVolts)
        {
            // The amplitude is written before enabling the output so the bias never turns on at a
            // previous level. Note that this method always turns the output on.
            VoltageAmplitude = voltageInVolts;
            OutputEnabled = true;
        }

        [Scriptable]
        void ISource.Voltage(double voltageInVolts, double frequencyInHz, double dcOffsetInVolts, double phaseInDegrees)
        {
            // An explicit member name is passed here because the caller name would only say
            // "Voltage", which does not identify the unsupported AC form.
            throw GetSetNotSupportedException("AC Voltage");
        }

        /// <summary>
        /// Registers constant query commands to be called periodically by the polling task.
        /// </summary>
        /// <param name="constantQueryBuilder">The <see cref="IScpiQueryBuilder"/> for constant query commands and their response handlers.</param>
        public override void RegisterConstantPeriodicQueries(IScpiQueryBuilder constantQueryBuilder)
        {
            base.RegisterConstantPeriodicQueries(constantQueryBuilder);

            // The getter fallback reads AutoRangeEnabled through the property so
            // LastAutoRangeEnabled is refreshed as a side effect; the discarded value is only
            // there to trigger that read.
            constantQueryBuilder.RegisterQuery(AutoRangeEnabledScpi, 
                s => { LastAutoRangeEnabled = ScpiUtilities.FromScpi(s); },
                () => { var _ = AutoRangeEnabled; });
            // The same pattern applies here: reading OutputEnabled updates LastOutputEnabled,
            // which the monitor view can bind to without querying the instrument itself.
            constantQueryBuilder.RegisterQuery(VoltageOutputEnabledScpi, 
                s => { LastOutputEnabled = ScpiUtilities.FromScpi(s); },
                () => { var _ = OutputEnabled; });
            // Range is polled with the constant queries rather than the dynamic ones, so range
            // changes made by auto-ranging on the instrument reach the data channel on that
            // schedule.
            constantQueryBuilder.RegisterQuery(RangeScpi,
                s => { RangeDataChannel.UpdateCurrentValue(ScpiUtilities.ScpiConvert<double>(s)); },
                () => { RangeDataChannel.UpdateCurrentValue(Range); });
        }

        /// <summary>
        /// Registers dynamic query commands to be called periodically by the polling task.
        /// </summary>
        /// <param name="dynamicQueryBuilder">The <see cref="IScpiQueryBuilder"/> for dynamic query commands and their response handlers.</param>
        public override void RegisterDynamicPeriodicQueries(IScpiQueryBuilder dynamicQueryBuilder)
        {
            base.RegisterDynamicPeriodicQueries(dynamicQueryBuilder);

            // The bias voltage is only queued for polling while the module is not overloaded, so
            // during an overload the voltage channel keeps its last value instead of updating.
            if (!Overload)
            {
                dynamicQueryBuilder.RegisterQuery(VoltageAmplitudeScpi, 
                    s => { VoltageAmplitudeDataChannel.UpdateCurrentValue(ScpiUtilities.ScpiConvert<double>(s)); },
                    () => { VoltageAmplitudeDataChannel.UpdateCurrentValue(VoltageAmplitude); });
            }
        }


        /// <summary>
        /// Gets the monitor view for the driver to be placed in the Monitor Pane.
        /// </summary>
        /// <returns>The root view for custom drivers or null when no custom view is required.</returns>
        protected override UserControl GetMonitorView(IMonitorPaneTemplate template)
        {
            IUserPreferences userPreferences = ContainerLocator.Container.Resolve<IUserPreferences>();

            return new M81MeasureMonitor(
                new M81CurrentMeasureMonitorPaneViewModel(this, template, userPreferences));
        }

        /// <summary>
        /// Overrides base class method to apply settings from chosen <see cref="DeviceSettings"/>.
        /// </summary>
        protected override void ApplySettings()
        {
            base.ApplySettings();
            if (M81Settings.ApplyRange)
            {
                // When auto-ranging is requested the fixed Range setting is never written, because
                // writing a fixed range to the instrument would compete with auto-ranging. When
                // AutoRangeEnabled is false this branch writes Range only and leaves the
                // instrument's auto-range state as it was.
                if (M81Settings.AutoRangeEnabled)               
                    AutoRangeEnabled = M81Settings.AutoRangeEnabled;
                else
                    Range = M81Settings.Range;
            }
            
            // The amplitude is applied before the output state so that when the output is switched
            // on it starts at the configured voltage rather than at whatever level the instrument
            // last held.
            if (M81Settings.ApplyBiasVoltageAmplitude)          
                VoltageAmplitude = M81Settings.BiasVoltageAmplitude;

            if (M81Settings.ApplyBiasOutputEnabled)             
                OutputEnabled = M81Settings.BiasOutputEnabled;
        }
                
        /// <summary>
        /// Instantiates the data channels.
        /// </summary>
        protected override void InstantiateDataChannels()
        {
            base.InstantiateDataChannels();

            // Both channels are created before being added to the shared feed engine.
            // DataChannels.Add throws if a name is already present, so the channel names must stay
            // unique among the base class's channels.
            RangeDataChannel = new DataChannel(Name, RangeDataChannelName, "Measure: Range", MLInfrastructure.Types.DataType.Current, 1000);
            DataChannels.Add(RangeDataChannel.ChannelName, RangeDataChannel);

            VoltageAmplitudeDataChannel = new DataChannel(Name, VoltageAmplitudeDataChannelName, "Measure: Bias voltage amplitude", MLInfrastructure.Types.DataType.Voltage, 1000);
            DataChannels.Add(VoltageAmplitudeDataChannel.ChannelName, VoltageAmplitudeDataChannel);
                        
            // Everything in DataChannels is registered with the feed engine, including the base
            // class's channels, because this call is made after base.InstantiateDataChannels.
            DataFeedEngine.AddRange(DataChannels.Values);

            logger.Log("M81 CM driver data channels instantiated.", MLInfrastructure.Enums.Category.Info);
        }
                
        /// <summary>
        /// Gets a new instance of <see cref="NotSupportedException"/> with a standard message to say the specified member is not supported by this driver.
        /// </summary>
        /// <param name="memberName">The helper attribute to obtain the current member name that is throwing this exception.</param>
        /// <returns>A new instance of <see cref="NotSupportedException"/> with a standard message.</returns>
        private NotSupportedException GetSetNotSupportedException([CallerMemberName] string memberName = null) => new NotSupportedException($"Setting the {memberName} is not supported by this driver");

        // This explicit interface implementation is necessary because this interface serves as a bridge between UI and ScpiModule.Query,
        // which is protected, and so is not visible to the UI assembly.
        T IM81ModuleBase.Query<T>(string fmt, params object[] args) => this.Query<T>(fmt, args);
    }

    /// <summary>
    /// M81-CM specific settings class.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class M81CurrentMeasureSettings : M81MeasureSettingsBase
    {
        /// <summary>
        /// The context sensitive help string to be added to the Context help window in the GUI.
        /// </summary>
        public const string HelpContextString = "M81CMDriverSettings.html";

        /// <summary>
        /// This value must stay equal to the name the driver reports in its constructor.
        /// </summary>
        public const string DriverName = "M81Cm";

        private M81CurrentMeasureSettingsValidator settingsValidator;

        /// <summary>
        /// Initialises a new instance of the <see cref="M81CurrentMeasureSettings"/> class.
        /// </summary>
        public M81CurrentMeasureSettings()
        {
            this.Name = DriverName;
            this.InstrumentSignature = $"M81 CM Current Measure";
        }
                
        /// <summary>
        /// Gets or sets a value indicating whether or not to enable the bias output when connecting.
        /// </summary>
        [DataMember]
        public bool BiasOutputEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not to apply the <see cref="BiasOutputEnabled"/> setting when connecting.
        /// </summary>
        [DataMember]
        public bool ApplyBiasOutputEnabled { get; set; }

        /// <summary>
        /// Gets or sets the bias voltage amplitude to applying at connection.
        /// </summary>
        [DataMember]
        public double BiasVoltageAmplitude { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not to apply the <see cref="BiasVoltageAmplitude"/> setting when connecting.
        /// </summary>
        [DataMember]
        public bool ApplyBiasVoltageAmplitude { get; set; }

        /// <summary>
        /// Gets the context sensitive help string to be added to the Context help window in the GUI.
        /// </summary>
        public override string HelpContext => HelpContextString;

        /// <summary>
        /// Shows the driver settings view and viewmodel.
        /// </summary>
        /// <param name="regionManager">The Prism <see cref="IRegionManager"/> which usually resides inside the MasterLoader.</param>
        /// <param name="deviceSettings">An existing <see cref="DeviceSettings"/> instance, or null.</param>
        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings = null)
        {
            this.ShowPropertiesHelper(regionManager, "M81CurrentMeasureSettingsView", deviceSettings);
        }
        
        /// <summary>
        /// Checks if this instance equals the other instance.
        /// </summary>
        /// <param name="other">The other instance.</param>
        /// <returns>True if equal.</returns>
        public override bool Equals(object other)
        {
            // The type check comes first, so a settings object of a different type is never equal
            // even if the base fields match. Bias amplitudes are compared through
            // MathHelper.AreEqual rather than ==.
            if (!(other is M81CurrentMeasureSettings otherSettings)) return false;
            if (!base.Equals(other)) return false;

            return otherSettings.ApplyBiasOutputEnabled == this.ApplyBiasOutputEnabled && otherSettings.BiasOutputEnabled == this.BiasOutputEnabled &&
                   otherSettings.ApplyBiasVoltageAmplitude == this.ApplyBiasVoltageAmplitude && MathHelper.AreEqual(otherSettings.BiasVoltageAmplitude, this.BiasVoltageAmplitude);
        }

        /// <summary>
        /// Copies to a new instance.
        /// </summary>
        /// <returns>A copy of this instance of the same type.</returns>
        public override DeviceSettings Copy()
        {
            M81CurrentMeasureSettings newSettings = (M81CurrentMeasureSettings)base.Copy();

            newSettings.ApplyBiasOutputEnabled = this.ApplyBiasOutputEnabled;
            newSettings.BiasOutputEnabled = this.BiasOutputEnabled;

            newSettings.ApplyBiasVoltageAmplitude = this.ApplyBiasVoltageAmplitude;
            newSettings.BiasVoltageAmplitude = this.BiasVoltageAmplitude;

            return newSettings;
        }

        /// <summary>
        /// Gets a hash code for this instance.
        /// </summary>
        /// <returns>An int hash code.</returns>
        public override int GetHashCode()
        {
            // The hash uses only the base fields. That keeps it consistent with Equals, because
            // objects that are equal here are also equal in the base.
            return base.GetHashCode();
        }

        /// <summary>
        /// Creates the new settings instance on this platform.
        /// </summary>
        /// <returns>A new settings instance appropriate for this platform.</returns>
        protected override DeviceSettings CreateNewSettings()
        {
            return new M81CurrentMeasureSettings();
        }

        /// <summary>
        /// Validates this settings instance and returns the list of error messages.
        /// </summary>
        /// <returns>The list of error messages.</returns>
        protected override FluentValidation.Results.ValidationResult Validate()
        {
            // The validator is created lazily on the first validation and then reused for this
            // instance.
            if (this.settingsValidator == null)
            {
                this.settingsValidator = new M81CurrentMeasureSettingsValidator();
            }

            return this.settingsValidator.Validate(this);
        }
    }
    
    /// <summary>
    /// Simple simulator for the M81-CM.
    /// </summary>
    public sealed class M81CurrentMeasureSimulator : M81MeasureSimulatorBase
    {
        public M81CurrentMeasureSimulator()
            : base(new[] { 1e-9, 1e-8, 1e-7, 1e-6, 1e-5, 1e-4, 1e-3, 1e-2, 1e-1 }, true)
        {
            this.ModuleName = "CM1";
            this.Model = "CM-10";
            // This sets the scaling used by the simulator base.
            this.ScalingFactor = 1e-3;
            // The base made its first readings at its own scaling; they are made again at this one.
            this.MeasureMode = MeasureMode.Dc;
            // The simulated bias starts off at 0 V, so a simulated connection never begins with
            // the output live.
            this.OutputEnabled = false;
            this.VoltageAmplitude = 0;
        }

        public bool OutputEnabled { get; set; }

        public double VoltageAmplitude { get; set; }
    }
}
