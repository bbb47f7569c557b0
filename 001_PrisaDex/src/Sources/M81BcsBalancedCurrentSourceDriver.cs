/*
 * Controls the balanced current source module of an M81 instrument, either over SCPI text commands
 * or against a simulator, chosen on each call by IsSimulated. Most settings follow one pattern:
 * check the connection, then read or write the simulator when simulated, otherwise send a query or
 * command built from ModuleScpiAddress. Amplitude, offset and range values are also pushed to
 * three data channels. InstantiateDataChannels must create those channels before their setters
 * run, and the periodic query registrations keep them and LastAutoRangeEnabled up to date. Sweep
 * properties pass through to a lazily built sweep provider, voltage members throw
 * NotSupportedException, and ApplySettings replays stored settings group by group in a fixed
 * order.
 */
namespace PrisaDex.Sources
{
    using PrisaDex.MCSPlatform.Scripting.Scripting;
    using PrisaDex.MLInfrastructure;
    using PrisaDex.MLInfrastructure.Interfaces;
    using PrisaDex.MLInfrastructure.PrismExtensions;
    using PrisaDex.Sources.ViewModels;
    using PrisaDex.Sources.Views;
    using MCSPlatformCommon.Communicators;
    using MCSPlatformCommon.DataFeed;
    using MCSPlatformCommon.Drivers;
    using MCSPlatformCommon.Interfaces;
    using Prism.Ioc;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows.Controls;

    /// <summary>
    /// Provides access to the settings of the Model 81 BCS Balanced Current Source.
    /// </summary>
    [Scriptable]
    public sealed class M81BcsBalancedCurrentSourceDriver : M81SourceDriverBase, IM81Source, IM81BcsBalancedCurrentSourceDriver
    {
        #region Fields

        /// <summary>
        /// These channel names are the keys under which the three current channels are stored in
        /// DataChannels and published to the data feed engine.
        /// </summary>
        public const string CurrentAmplitudeDataChannelName = "CurrentAmplitude";
        public const string CurrentDcOffsetDataChannelName = "CurrentOffset";
        public const string CurrentRangeDataChannelName = "CurrentRange";

        /// <summary>
        /// CmfSource and CmfEnabled compare FirmwareVersion against this threshold: at or above it
        /// they send commands under the CMF header, below it under the CMR header. For example, a
        /// reported version of 2023010100 is below 2024060100, so the CMR commands are sent.
        /// </summary>
        public const int CmfFirmwareVersion = 2024060100;

        /// <summary>
        /// One shared message is used by every NotSupportedException thrown from MaxVoltage and the
        /// voltage members.
        /// </summary>
        private const string NotSupportedMessage = "This function is not supported on the M81 Balanced Current Source.";

        /// <summary>
        /// These frequency limits (in Hz) and the current limit (in A) are only reported through
        /// MinFrequency, MaxFrequency and MaxCurrent; no setter in this class compares values
        /// against them.
        /// </summary>
        private const double MinimumFrequency = 0.0001;
        private const double MaximumFrequency = 100000.0;
        private const double MaximumCurrent = 0.100;

        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// This factory is invoked once, on the first access to SweepApi, and its result is cached
        /// in sweepApi.
        /// </summary>
        private readonly Func<IM81SourceSweepApiProvider> sweepApiProviderFactory;
        private IM81SourceSweepApiProvider sweepApi;

        /// <summary>
        /// This backing field holds the most recent auto-range state obtained from the simulator,
        /// from an instrument query, or from the constant periodic query.
        /// </summary>
        private bool lastAutoRangeEnabled;

        #endregion Fields

        #region Construction and Destruction
        #pragma warning disable CS8618 // Non-nullable field must contain a value when exiting constructor
        /// <summary>
        /// The settings and simulator factories go to the base class. The sweep provider factory is
        /// only stored here and is not invoked until a sweep member is used. SourceMode is fixed to
        /// Current, which matches InstrumentSupportsSourceMode.
        /// </summary>
        public M81BcsBalancedCurrentSourceDriver(
            Func<M81BcsBalancedCurrentSourceSettings> settingsFactory,
            Func<M81SourceSettingsBase, M81BcsBalancedCurrentSourceSimulator> simulatorFactory,
            Func<IM81SourceSweepApiProvider> sweepApiProviderFactory,
            IDataFeedEngine dataFeedEngine,
            ILoggerFacade platformLogger)
            : base(settingsFactory, simulatorFactory, dataFeedEngine, platformLogger)
        {
            this.sweepApiProviderFactory = sweepApiProviderFactory;

            this.DriverName = "M81Bcs";
            this.Description = "PrisaDex M81 BCS-10 Balanced Current Source module";
            // The reported version is the version of the assembly that contains this driver type,
            // not a version read from the instrument.
            this.Version = System.Reflection.Assembly.GetAssembly(this.GetType()).GetName().Version.ToString();

            this.SourceTypeScpiParameter = "CURR";

            // AC mode is supported in this model
            this.IsAcSupported = true;
            this.SourceMode = SourceMode.Current;
            this.cancellationTokenSource = null;
        }
        #pragma warning restore CS8618 // Non-nullable field must contain a value when exiting constructor
        #endregion Construction and Destruction

        #region Properties

        public override string DriverName { get; }

        public override string FriendlyName => "M81 Balanced Current Source";

        /// <summary>
        /// Gets the simulator for this source driver.
        /// </summary>
        public new M81BcsBalancedCurrentSourceSimulator Simulator => (M81BcsBalancedCurrentSourceSimulator)base.Simulator;

        /// <summary>
        /// Gets or sets the current amplitude.
        /// </summary>
        [Scriptable]
        public double CurrentAmplitude
        {
            // In simulation, reads come from the simulator's Amplitude; otherwise they come from
            // the base Amplitude property.
            get => this.IsSimulated
                ? this.Simulator.Amplitude
                : this.Amplitude;

            set
            {
                // Both branches push the new value to the amplitude data channel, so the channel
                // reflects the write immediately rather than only after the next dynamic periodic
                // query.
                if (this.IsSimulated)
                {
                    this.Simulator.Amplitude = value;
                    this.CurrentAmplitudeDataChannel.UpdateCurrentValue(value);

                    return;
                }

                this.Amplitude = value;
                this.CurrentAmplitudeDataChannel.UpdateCurrentValue(value);
            }
        }

        /// <summary>
        /// Gets or sets the current DC offset.
        /// </summary>
        [Scriptable]
        public double CurrentDcOffset
        {
            // This property has no simulated branch: reads and writes go straight to the base
            // DcOffset property, and only the setter updates the offset data channel.
            get => this.DcOffset;
            set
            {
                this.DcOffset = value;
                this.CurrentDcOffsetDataChannel.UpdateCurrentValue(value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether auto-range is enabled.  If false, then the instrument will use manual range.
        /// </summary>
        [Scriptable]
        public bool AutoRangeEnabled
        {
            get
            {
                // Every read also stores its result in LastAutoRangeEnabled, which raises its own
                // change notification through SetProperty.
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    return this.LastAutoRangeEnabled = this.Simulator.SourceAutoRangeEnabled;
                }

                string data = this.Query(this.AutoRangeScpi + "?");
                return this.LastAutoRangeEnabled = ScpiUtilities.FromScpi(data);
            }

            set
            {
                this.ThrowIfNotConnected();

                // The setter raises a change for AutoRangeEnabled but does not write
                // LastAutoRangeEnabled; that cached value only changes on the next read or the
                // next periodic auto-range query.
                if (this.IsSimulated)
                {
                    this.Simulator.SourceAutoRangeEnabled = value;
                    RaisePropertyChanged(nameof(this.AutoRangeEnabled));
                    return;
                }

                string scpiData = ScpiUtilities.ToScpi(value);
                this.Write(this.AutoRangeScpi + " " + scpiData);
                RaisePropertyChanged(nameof(this.AutoRangeEnabled));
            }
        }

        /// <summary>
        /// This is the cached auto-range state, which can be read without a round trip to the
        /// instrument. It is refreshed by the AutoRangeEnabled getter and by the callback
        /// registered in RegisterConstantPeriodicQueries.
        /// </summary>
        public bool LastAutoRangeEnabled
        {
            get => lastAutoRangeEnabled;
            private set => this.SetProperty(ref lastAutoRangeEnabled, value);
        }

        /// <summary>
        /// Gets or sets the manual range.
        /// </summary>
        [Scriptable]
        public double CurrentRange
        {
            get
            {
                this.ThrowIfNotConnected();

                // Reading the range does not touch the range data channel; that channel is fed by
                // the setter and by the constant periodic range query.
                if (this.IsSimulated)
                {
                    return this.Simulator.CurrentRange;
                }

                return this.Query<double>(this.RangeScpi + "?");
            }

            set
            {
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    this.Simulator.CurrentRange = value;
                    this.CurrentRangeDataChannel.UpdateCurrentValue(value);
                    return;
                }

                // Invariant formatting keeps "." as the decimal separator under any culture, so a
                // value of 0.001 is sent as the module address followed by ":CURR:RANG 0.001".
                this.Write(FormattableString.Invariant($"{this.RangeScpi} {value}"));
                this.CurrentRangeDataChannel.UpdateCurrentValue(value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument is operating at the compliance limit indicated by <see cref="ComplianceLimit"/>.
        /// </summary>
        [Scriptable]
        public bool InCompliance => this.VoltageLimit;

        /// <summary>
        /// Gets or sets the compliance limit (a.k.a. the "voltage limit"), measured in Volts.
        /// </summary>
        /// <remarks>
        /// Setting the value is a no-op as compliance is fixed for this instrument, which is not configurable.
        /// </remarks>
        [Scriptable]
        public double ComplianceLimit
        {
            // The limit is always 20 V, and the empty setter discards any value, so setting it
            // never throws and never sends a command.
            get => 20;
            set { }
        }

        /// <summary>
        /// Gets or sets whether the instrument turns off output when in compliance.
        /// </summary>
        [Scriptable]
        public bool DisableOnCompliance
        {
            get
            {
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    return this.Simulator.DisableOnCompliance;
                }

                // The ":DOC" command under the module address is used for both the query and the
                // write, with booleans converted by ScpiUtilities.
                return ScpiUtilities.FromScpi(this.Query(this.ModuleScpiAddress + ":DOC?"));
            }

            set
            {
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    this.Simulator.DisableOnCompliance = value;
                    return;
                }

                string scpiData = ScpiUtilities.ToScpi(value);
                this.Write(this.ModuleScpiAddress + ":DOC " + scpiData);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument is set to be used for sourcing current.
        /// </summary>
        /// <remarks>The instrument always sources current.</remarks>
        [Scriptable]
        public bool IsCurrentSource => true;

        /// <summary>
        /// Gets a value indicating whether the instrument is set to be used for sourcing voltage.
        /// </summary>
        /// <remarks>The instrument always sources current.</remarks>
        [Scriptable]
        public bool IsVoltageSource => false;

        /// <summary>
        /// Gets the minimum AC frequency in Hz that is supported by the source.
        /// </summary>
        [Scriptable]
        public double MinFrequency => MinimumFrequency;

        /// <summary>
        /// Gets the maximum AC frequency in Hz that is supported by the source.
        /// </summary>
        [Scriptable]
        public double MaxFrequency => MaximumFrequency;

        /// <summary>
        /// The firmware version check runs before the simulated branch, so it also applies in
        /// simulation. ApplySettings writes this property before Coupling.
        /// </summary>
        [Scriptable]
        public bool CouplingAuto
        {
            get
            {
                this.ThrowIfNotConnected();
                this.ThrowIfVersionLess(2021022112, nameof(this.CouplingAuto));
                return this.IsSimulated
                    ? this.Simulator.CouplingAuto
                    : ScpiUtilities.FromScpi(this.Query(this.ModuleScpiAddress + ":COUP:AUTO?"));
            }

            set
            {
                this.ThrowIfNotConnected();
                this.ThrowIfVersionLess(2021022112, nameof(this.CouplingAuto));

                if (this.IsSimulated)
                {
                    this.Simulator.CouplingAuto = value;
                    return;
                }

                string scpiData = ScpiUtilities.ToScpi(value);
                this.Write(this.ModuleScpiAddress + ":COUP:AUTO " + scpiData);
            }
        }

        /// <summary>
        /// Coupling is converted to and from its SCPI text by ScpiUtilities. ApplySettings writes
        /// it only when the stored automatic coupling setting is off.
        /// </summary>
        [Scriptable]
        public CouplingType Coupling
        {
            get
            {
                this.ThrowIfNotConnected();

                return this.IsSimulated
                    ? this.Simulator.Coupling
                    : ScpiUtilities.FromScpi<CouplingType>(this.Query<string>(this.ModuleScpiAddress + ":COUP?"));
            }

            set
            {
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    this.Simulator.Coupling = value;
                    return;
                }

                string scpiData = ScpiUtilities.ToScpi(value);
                this.Write(this.ModuleScpiAddress + ":COUP " + scpiData);
            }
        }

        /// <summary>
        /// In simulation, the guard state is read and written through the simulator's GuardState.
        /// </summary>
        [Scriptable]
        public bool GuardsEnabled
        {
            get
            {
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    return this.Simulator.GuardState;
                }

                return ScpiUtilities.FromScpi(this.Query(this.ModuleScpiAddress + ":GUAR?"));
            }

            set
            {
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    this.Simulator.GuardState = value;
                    return;
                }

                string scpiData = ScpiUtilities.ToScpi(value);
                this.Write(this.ModuleScpiAddress + ":GUAR " + scpiData);
            }
        }

        /// <summary>
        /// This obsolete alias casts between CmrSources and CmfSources, so both enum types are read
        /// and written through CmfSource.
        /// </summary>
        [Scriptable, Obsolete("Use CmfSource instead.")]
        public CmrSources CmrSource
        {
            get => (CmrSources)this.CmfSource;
            set => this.CmfSource = (CmfSources)value;
        }

        [Scriptable]
        public CmfSources CmfSource
        {
            get
            {
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    return this.Simulator.CmfSource;
                }

                // The firmware check selects the query: ":CMF:NOD?" at or above CmfFirmwareVersion
                // and ":CMR:SOUR?" below it. Both replies are parsed as CmfSources.
                return ScpiUtilities.FromScpi<CmfSources>(this.FirmwareVersion >= CmfFirmwareVersion
                    ? this.Query(this.ModuleScpiAddress + ":CMF:NOD?")
                    : this.Query(this.ModuleScpiAddress + ":CMR:SOUR?"));
            }

            set
            {
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    this.Simulator.CmfSource = value;
                    return;
                }

                // Newer firmware receives the CmfSources value directly. For older firmware the
                // value is first cast to CmrSources, so its SCPI text comes from the CmrSources
                // conversion.
                if(this.FirmwareVersion >= CmfFirmwareVersion)
                {
                    this.Write(this.ModuleScpiAddress + ":CMF:NOD " + ScpiUtilities.ToScpi(value));
                    return;
                }

                string scpiData = ScpiUtilities.ToScpi((CmrSources)value);
                this.Write(this.ModuleScpiAddress + ":CMR:SOUR " + scpiData);
            }
        }

        /// <summary>
        /// This obsolete alias forwards both reads and writes to CmfEnabled.
        /// </summary>
        [Scriptable, Obsolete("Use CmfEnabled instead.")]
        public bool CmrEnabled
        {
            get => this.CmfEnabled;
            set => this.CmfEnabled = value;
        }

        [Scriptable]
        public bool CmfEnabled
        {
            get
            {
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    return this.Simulator.CmfState;
                }
                // Only the header differs between the two firmware ranges: ":CMF:STAT?" at or
                // above CmfFirmwareVersion and ":CMR:STAT?" below it. The setter uses the same
                // rule.
                string header = FirmwareVersion >= CmfFirmwareVersion? "CMF": "CMR";
                return ScpiUtilities.FromScpi(this.Query(this.ModuleScpiAddress + $":{header}:STAT?"));
            }

            set
            {
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    this.Simulator.CmfState = value;
                    return;
                }

                string header = FirmwareVersion >= CmfFirmwareVersion ? "CMF" : "CMR";
                string scpiData = ScpiUtilities.ToScpi(value);
                this.Write(this.ModuleScpiAddress + $":{header}:STAT " + scpiData);
            }
        }

        /// <summary>
        /// Each sweep property forwards to SweepApi, so every access first creates the provider if
        /// it does not yet exist and rebinds it to the current simulator.
        /// </summary>
        [Scriptable]
        public SweepType SweepType
        {
            get => this.SweepApi.SweepType;
            set => this.SweepApi.SweepType = value;
        }

        [Scriptable]
        public AmplitudeSweepMode AmplitudeSweepMode
        {
            get => this.SweepApi.AmplitudeSweepMode;
            set => this.SweepApi.AmplitudeSweepMode = value;
        }

        [Scriptable]
        public FrequencySweepMode FrequencySweepMode
        {
            get => this.SweepApi.FrequencySweepMode;
            set => this.SweepApi.FrequencySweepMode = value;
        }

        [Scriptable]
        public double SweepStart
        {
            get => this.SweepApi.SweepStart;
            set => this.SweepApi.SweepStart = value;
        }

        [Scriptable]
        public double SweepEnd
        {
            get => this.SweepApi.SweepEnd;
            set => this.SweepApi.SweepEnd = value;
        }

        [Scriptable]
        public double SweepStep
        {
            get => this.SweepApi.SweepStep;
            set => this.SweepApi.SweepStep = value;
        }

        [Scriptable]
        public SourceSweepSpacing SweepSpacing
        {
            get => this.SweepApi.SweepSpacing;
            set => this.SweepApi.SweepSpacing = value;
        }

        [Scriptable]
        public double SweepDwell
        {
            get => this.SweepApi.SweepDwell;
            set => this.SweepApi.SweepDwell = value;
        }

        [Scriptable]
        public double SweepTime
        {
            get => this.SweepApi.SweepTime;
            set => this.SweepApi.SweepTime = value;
        }

        [Scriptable]
        public int SweepPoints
        {
            get => this.SweepApi.SweepPoints;
            set => this.SweepApi.SweepPoints = value;
        }

        /// <summary>
        /// This is read-only sweep state reported by the provider.
        /// </summary>
        [Scriptable]
        public bool SweepActive => this.SweepApi.SweepActive;

        [Scriptable]
        public bool SweepRoundTrip
        {
            get => this.SweepApi.SweepRoundTrip;
            set => this.SweepApi.SweepRoundTrip = value;
        }

        [Scriptable]
        public bool SweepDown
        {
            get => this.SweepApi.SweepDown;
            set => this.SweepApi.SweepDown = value;
        }

        [Scriptable]
        public double UserBlankingDelay
        {
            get => this.SweepApi.UserBlankingDelay;
            set => this.SweepApi.UserBlankingDelay = value;
        }

        [Scriptable]
        public double InitialDelay
        {
            get => this.SweepApi.InitialDelay;
            set => this.SweepApi.InitialDelay = value;
        }

        /// <summary>
        /// MaxCurrent returns the MaximumCurrent constant, 0.1 A.
        /// </summary>
        [Scriptable]
        public double MaxCurrent => MaximumCurrent;

        /// <summary>
        /// MaxVoltage always throws, just like the voltage setters below, because this driver only
        /// sources current.
        /// </summary>
        [Scriptable]
        public double MaxVoltage => throw new NotSupportedException(NotSupportedMessage);

        /// <summary>
        /// Voltage offset is not supported with current source.
        /// </summary>
        [Scriptable]
        public double VoltageDcOffset
        {
            get => throw new NotSupportedException(NotSupportedMessage);
            set => throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Voltage amplitude is not supported with current source.
        /// </summary>
        [Scriptable]
        public double VoltageAmplitude
        {
            get => throw new NotSupportedException(NotSupportedMessage);
            set => throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// These three channels are created in InstantiateDataChannels. Until then they are null,
        /// and any setter that updates them would throw a NullReferenceException.
        /// </summary>
        public DataChannel CurrentAmplitudeDataChannel { get; private set; }

        public DataChannel CurrentDcOffsetDataChannel { get; private set; }

        public DataChannel CurrentRangeDataChannel { get; private set; }

        protected override string SourceUnits => "A";

        /// <summary>
        /// This tells the base class that the module supports an output limit but not a protection
        /// limit.
        /// </summary>
        protected override bool ModuleSupportsOutputLimit => true;

        protected override bool ModuleSupportsProtectionLimit => false;

        /// <summary>
        /// The provider built by the factory is cached and reused on later accesses. The "!" only
        /// silences nullable analysis, since the field is assigned just above whenever it is null.
        /// </summary>
        private IM81SourceSweepApi SweepApi
        {
            get
            {
                if (this.sweepApi == null)
                {
                    IM81SourceSweepApiProvider sweepApiProvider = this.sweepApiProviderFactory();
                    this.sweepApi = sweepApiProvider;
                }

                // Each connect makes a new Simulator, so the provider is bound to the current one
                // on every access.
                this.sweepApi.Initialize(this, this.Simulator);
                return this.sweepApi!;
            }
        }

        /// <summary>
        /// This is the range command path under the module address; queries append "?" and writes
        /// append a space and the value.
        /// </summary>
        private string RangeScpi => this.ModuleScpiAddress + ":CURR:RANG";

        /// <summary>
        /// The base Settings object is cast to this module's settings type, which throws
        /// InvalidCastException if Settings holds a different settings type.
        /// </summary>
        private M81BcsBalancedCurrentSourceSettings M81BcsSettings => (M81BcsBalancedCurrentSourceSettings)this.Settings;

        #endregion Properties

        #region Methods

        /// <summary>
        /// The DC form turns the output off, sets the shape to DC, sets the amplitude, and then
        /// turns the output on. The output ends up enabled even if it was off before the call.
        /// </summary>
        [Scriptable]
        public void Current(double currentInAmps)
        {
            this.OutputEnabled = false;

            this.Shape = SourceShape.Dc;
            this.CurrentAmplitude = currentInAmps;

            this.OutputEnabled = true;
        }

        [Scriptable]
        public void Current(double currentInAmps, double frequencyInHz, double dcOffsetInAmps, double phaseInDegrees)
        {
            // AC support is checked before anything is changed; IsAcSupported is set to true in
            // the constructor.
            this.ThrowIfAcNotSupported();

            this.OutputEnabled = false;

            // Only a DC shape is switched to Sine. Any non-DC shape set earlier is kept, while
            // amplitude, frequency, offset and phase are all replaced.
            if (this.Shape == SourceShape.Dc)
            {
                this.Shape = SourceShape.Sine;
            }

            this.CurrentAmplitude = currentInAmps;
            this.Frequency = frequencyInHz;
            this.CurrentDcOffset = dcOffsetInAmps;
            this.Phase = phaseInDegrees;

            this.OutputEnabled = true;
        }

        [Scriptable, Obsolete("Use ConfigureCmf instead.")]
        public void ConfigureCmr(CmrSources cmrSource, bool cmrState = true)
        {
            this.ConfigureCmf((CmfSources)cmrSource, cmrState);
        }

        /// <summary>
        /// The source is written before the enable state. With the default cmrState, the CMF state
        /// ends up true.
        /// </summary>
        [Scriptable]
        public void ConfigureCmf(CmfSources cmrSource, bool cmrState = true)
        {
            this.CmfSource = cmrSource;
            this.CmfEnabled = cmrState;
        }

        /// <summary>
        /// Sets a voltage.  This command is not supported by this instrument.
        /// </summary>
        /// <exception cref="NotSupportedException">The operation is not supported on this instrument.</exception>
        [Scriptable]
        public void Voltage(double voltageInVolts) => throw new NotSupportedException(NotSupportedMessage);

        /// <summary>
        /// Sets a voltage.  This command is not supported by this instrument.
        /// </summary>
        /// <exception cref="NotSupportedException">The operation is not supported on this instrument.</exception>
        [Scriptable]
        public void Voltage(double voltageInVolts, double frequencyInHz, double dcOffsetInVolts, double phaseInDegrees) => throw new NotSupportedException(NotSupportedMessage);

        /// <summary>
        /// Simulated sweeps run through the sweep provider, and they are cancelled through the
        /// token passed in, not through cancellationTokenSource.
        /// </summary>
        public void StartSimulatedSweep(DataAcquisitionApi api, CancellationToken cancellationToken)
        {
            this.SweepApi.StartSimulatedSweep(api, cancellationToken);
        }

        public void ResetSimulatedSweep()
        {
            this.SweepApi.ResetSimulatedSweep();
        }

        /// <summary>
        /// Each registration supplies a command path, a callback that parses a reply string, and a
        /// delegate that reads the property itself. For auto-range, that read also stores its
        /// result in LastAutoRangeEnabled through the getter.
        /// </summary>
        public override void RegisterConstantPeriodicQueries(IScpiQueryBuilder constantQueryBuilder)
        {
            base.RegisterConstantPeriodicQueries(constantQueryBuilder);

            constantQueryBuilder.RegisterQuery(
                this.AutoRangeScpi,
                s => this.LastAutoRangeEnabled = ScpiUtilities.FromScpi(s),
                () => _ = this.AutoRangeEnabled);

            constantQueryBuilder.RegisterQuery(
                this.RangeScpi,
                s => this.CurrentRangeDataChannel.UpdateCurrentValue(ScpiUtilities.ScpiConvert<double>(s)),
                () => this.CurrentRangeDataChannel.UpdateCurrentValue(this.CurrentRange));
        }

        public override void RegisterDynamicPeriodicQueries(IScpiQueryBuilder dynamicQueryBuilder)
        {
            base.RegisterDynamicPeriodicQueries(dynamicQueryBuilder);

            // The amplitude command is built from LastShape at the moment this method runs, so the
            // registered query keeps that shape's command until registration runs again.
            dynamicQueryBuilder.RegisterQuery(
                this.GetAmplitudeScpi(this.LastShape),
                s => this.CurrentAmplitudeDataChannel.UpdateCurrentValue(ScpiUtilities.ScpiConvert<double>(s)),
                () => this.CurrentAmplitudeDataChannel.UpdateCurrentValue(this.CurrentAmplitude));
        }

        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
        }

        public override void CancelLongRunningProcesses()
        {
            this.cancellationTokenSource?.Cancel();
        }

        protected override bool InstrumentSupportsSourceMode(SourceMode mode)
        {
            return mode == SourceMode.Current;
        }

        /// <summary>
        /// User preferences are resolved from the global container instead of being injected, and
        /// each call builds a new view and view model.
        /// </summary>
        protected override UserControl GetMonitorView(IMonitorPaneTemplate template)
        {
            var userPreferences = ContainerLocator.Container.Resolve<IUserPreferences>();
            return new M81BcsBalancedCurrentSourceDriverMonitor(
                new M81BcsBalancedCurrentSourceDriverMonitorViewModel(this, template, userPreferences));
        }

        /// <summary>
        /// The base settings are applied first. After that, each group is written only when its
        /// Apply flag is set, in this order: coupling, guards, CMF, range, disable-on-compliance,
        /// and output enable last, so the output is switched only after the other groups are
        /// configured.
        /// </summary>
        protected override void ApplySettings()
        {
            base.ApplySettings();

            // When automatic coupling is on, the stored Coupling value is not written.
            if (this.M81BcsSettings.ApplyCoupling)
            {
                this.CouplingAuto = this.M81BcsSettings.CouplingAuto;

                if (!this.M81BcsSettings.CouplingAuto)
                {
                    this.Coupling = this.M81BcsSettings.Coupling;
                }
            }

            if (this.M81BcsSettings.ApplyGuardsEnabled)
            {
                this.GuardsEnabled = this.M81BcsSettings.GuardsEnabled;
            }

            if (this.M81BcsSettings.ApplyCmfSource)
            {
                // Here the CMF state is written before the CMF source, which is the reverse of the
                // order used by ConfigureCmf.
                this.CmfEnabled = this.M81BcsSettings.CmfState;
                
                this.CmfSource = this.M81BcsSettings.CmfSource;
            }

            if (this.M81BcsSettings.ApplyCurrentRange)
            {
                // When the settings specify auto-range, only the auto-range flag is written.
                // Otherwise only the stored manual range is written, and AutoRangeEnabled is left
                // untouched.
                if (this.M81BcsSettings.AutoRangeEnabled)
                {
                    this.AutoRangeEnabled = this.M81BcsSettings.AutoRangeEnabled;
                }
                else
                {
                    this.CurrentRange = this.M81BcsSettings.CurrentRange;
                }
            }

            if (this.M81BcsSettings.ApplyDisableOnCompliance)
            {
                this.DisableOnCompliance = this.M81BcsSettings.DisableOnCompliance;
            }

            if (this.M81BcsSettings.ApplyOutputEnabled)
            {
                this.OutputEnabled = this.M81BcsSettings.OutputEnabled;
            }
        }

        /// <summary>
        /// After the base update runs, LastDcOffset is copied into the offset data channel.
        /// </summary>
        protected override void DcOffsetPeriodicUpdate()
        {
            base.DcOffsetPeriodicUpdate();
            this.CurrentDcOffsetDataChannel.UpdateCurrentValue(this.LastDcOffset);
        }

        /// <summary>
        /// The base channels are created first. Of the three current channels, only the amplitude
        /// channel is marked as default. At the end, every channel in DataChannels, including the
        /// base ones, is handed to the data feed engine in a single AddRange call.
        /// </summary>
        protected override void InstantiateDataChannels()
        {
            base.InstantiateDataChannels();

            this.CurrentAmplitudeDataChannel = new DataChannel(this.Name,
                CurrentAmplitudeDataChannelName,
                "Source: Current amplitude",
                PrisaDex.MLInfrastructure.Types.DataType.Float,
                1000)
            {
                IsDefault = true
            };

            this.DataChannels.Add(this.CurrentAmplitudeDataChannel.ChannelName, this.CurrentAmplitudeDataChannel);

            this.CurrentDcOffsetDataChannel = new DataChannel(this.Name,
                CurrentDcOffsetDataChannelName,
                "Source: Current DC offset",
                PrisaDex.MLInfrastructure.Types.DataType.Float,
                1000);

            this.DataChannels.Add(this.CurrentDcOffsetDataChannel.ChannelName, this.CurrentDcOffsetDataChannel);

            this.CurrentRangeDataChannel = new DataChannel(this.Name,
                CurrentRangeDataChannelName,
                "Source: Current range",
                PrisaDex.MLInfrastructure.Types.DataType.Float,
                1000);

            this.DataChannels.Add(this.CurrentRangeDataChannel.ChannelName, this.CurrentRangeDataChannel);

            this.DataFeedEngine.AddRange(this.DataChannels.Values);
        }
        #endregion Methods
    }
}
