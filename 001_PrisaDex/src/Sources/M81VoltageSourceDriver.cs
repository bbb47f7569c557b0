using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Controls;
using FluentValidation;
using PrisaDex.MCSPlatform.Scripting.Scripting;
using PrisaDex.Sources.ViewModels;
using PrisaDex.Sources.Views;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Regions;

namespace PrisaDex.Sources
{
    /// <summary>
    /// PrisaDex M81 VS Voltage Source Module driver
    /// </summary>
    [Scriptable]
    public class M81VoltageSourceDriver : M81VoltageSourceDriverBase, IM81Source, IM81VoltageSourceDriver
    {
        #region Constants and Fields

        /// <summary>
        /// Name under which the AC range channel is registered in DataChannels; changing it renames
        /// the channel seen by data feed consumers.
        /// </summary>
        public const string AcVoltageRangeDataChannelName = "AcVoltageRange";

        /// <summary>
        /// Name under which the DC range channel is registered in DataChannels; it must stay
        /// distinct from the AC name or the dictionary Add throws.
        /// </summary>
        public const string DcVoltageRangeDataChannelName = "DcVoltageRange";

        private const string NotSupportedMessage = "This function is not supported on the M81 Voltage Source.";

        /// <summary>
        /// Only ever assigned null in the constructor, so CancelLongRunningProcesses goes through
        /// the null-conditional call and has nothing to cancel.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;

        private readonly Func<IM81SourceSweepApiProvider> sweepApiProviderFactory;

        private IM81SourceSweepApiProvider sweepApi;

        private bool lastAutoRangeEnabled;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for M81VoltageSourceDriver
        /// </summary>
        /// <param name="settingsFactory">Factory method for the driver settings</param>
        /// <param name="simulatorFactory">Factory method for M81VsSimulator</param>
        /// <param name="dataFeedEngine">Data Feed Service</param>
        /// <param name="platformLogger">Platform logging service</param>
        public M81VoltageSourceDriver(Func<M81VoltageSourceSettings> settingsFactory,
            Func<M81SourceSettingsBase, M81VoltageSourceSimulator> simulatorFactory,
            Func<IM81SourceSweepApiProvider> sweepApiProviderFactory,
            IDataFeedEngine dataFeedEngine,
            ILoggerFacade platformLogger)
            : base(settingsFactory, simulatorFactory, dataFeedEngine, platformLogger)
        {
            // The factory is stored rather than invoked so the sweep API is built lazily, through
            // the SweepApi property, which binds it to the Simulator of each access.
            this.sweepApiProviderFactory = sweepApiProviderFactory;

            this.DriverName = "M81Vs";
            this.Description = "PrisaDex M81 VS Voltage Source Module";
            // Reports the version of the assembly that holds the runtime type, so a derived driver
            // in another assembly reports its own version.
            this.Version = Assembly.GetAssembly(this.GetType()).GetName().Version.ToString();
            this.cancellationTokenSource = null;
        }

        #endregion
        #region Properties

        /// <summary>
        /// What type of instrument the remote driver is (must be unique for each module)
        /// </summary>
        public override string DriverName { get; }

        /// <summary>
        /// Human readable name for instruments of this type
        /// </summary>
        public override string FriendlyName => "M81 VS Voltage Source";

        #region IM81SourceSweepApi
        /// <summary>
        /// Every sweep member below forwards to SweepApi, so the first access of any of them
        /// creates the sweep provider and each access binds it to the current simulator.
        /// </summary>
        [Scriptable]
        public SweepType SweepType { get => SweepApi.SweepType; set => SweepApi.SweepType = value; }

        [Scriptable]
        public AmplitudeSweepMode AmplitudeSweepMode { get => SweepApi.AmplitudeSweepMode; set => SweepApi.AmplitudeSweepMode = value; }

        [Scriptable]
        public FrequencySweepMode FrequencySweepMode { get => SweepApi.FrequencySweepMode; set => SweepApi.FrequencySweepMode = value; }

        [Scriptable]
        public double SweepStart { get => SweepApi.SweepStart; set => SweepApi.SweepStart = value; }

        [Scriptable]
        public double SweepEnd { get => SweepApi.SweepEnd; set => SweepApi.SweepEnd = value; }

        [Scriptable]
        public double SweepStep { get => SweepApi.SweepStep; set => SweepApi.SweepStep = value; }

        [Scriptable]
        public SourceSweepSpacing SweepSpacing { get => SweepApi.SweepSpacing; set => SweepApi.SweepSpacing = value; }

        [Scriptable]
        public double SweepDwell { get => SweepApi.SweepDwell; set => SweepApi.SweepDwell = value; }

        [Scriptable]
        public double SweepTime { get => SweepApi.SweepTime; set => SweepApi.SweepTime = value; }

        [Scriptable]
        public int SweepPoints { get => SweepApi.SweepPoints; set => SweepApi.SweepPoints = value; }

        /// <summary>
        /// Read-only, because sweep activity is reported by the sweep API and cannot be set from a
        /// script.
        /// </summary>
        [Scriptable]
        public bool SweepActive => SweepApi.SweepActive;

        [Scriptable]
        public bool SweepRoundTrip { get => SweepApi.SweepRoundTrip; set => SweepApi.SweepRoundTrip = value; }

        [Scriptable]
        public bool SweepDown { get => SweepApi.SweepDown; set => SweepApi.SweepDown = value; }

        [Scriptable]
        public double UserBlankingDelay { get => SweepApi.UserBlankingDelay; set => SweepApi.UserBlankingDelay = value; }

        [Scriptable]
        public double InitialDelay { get => SweepApi.InitialDelay; set => SweepApi.InitialDelay = value; }

        #endregion IM81SourceSweepApi

        /// <summary>
        /// Property for MaxVoltage in volts for current source mode
        /// </summary>
        [Scriptable]
        public double MaxVoltage => 10.0;

        /// <summary>
        /// Property for MaxCurrent
        /// </summary>
        public double MaxCurrent => throw NotSupportedException;

        /// <summary>
        /// Property for CurrentCompliance
        /// </summary>
        [Obsolete]
        [Scriptable]
        public double CurrentCompliance
        {
            // Reads the positive protection limit only; the negative limit is not consulted here.
            get
            {
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    return this.Simulator.ProtectionLimitHigh;
                }

                return this.Query<double>(this.ModuleScpiAddress + ":CURR:PROT?");
            }

            set
            {
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    this.Simulator.ProtectionLimitHigh = value;
                }
                else
                {
                    // The value is formatted with the invariant culture, so the command text always
                    // uses a period as the decimal separator.
                    this.Write(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                    "{0}:CURR:PROT {1}",
                                    this.ModuleScpiAddress,
                                    value));
                }
            }
        }

        /// <summary>
        /// Property for CurrentComplianceStatus
        /// </summary>
        [Obsolete("Use ProtectionLimitTripped instead")]
        [Scriptable]
        public bool CurrentComplianceStatus => this.ProtectionLimitTripped;

        /// <summary>
        /// Property for auto range enabled
        /// </summary>
        [Scriptable]
        public bool AutoRangeEnabled
        {
            get
            {
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    // The assignment also refreshes LastAutoRangeEnabled, so each read keeps the
                    // cached value and its change notification in step.
                    return this.LastAutoRangeEnabled = this.Simulator.SourceAutoRangeEnabled;
                }

                var response = this.Query(this.AutoRangeScpi + "?");
                // Caches the parsed response as well, so bindings to LastAutoRangeEnabled see a
                // change without needing a second query.
                return this.LastAutoRangeEnabled = ScpiUtilities.FromScpi(response);
            }

            set
            {
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    // The simulator stores the flag directly; LastAutoRangeEnabled is not touched
                    // here and only changes on the next read or periodic query.
                    this.Simulator.SourceAutoRangeEnabled = value;
                    this.RaisePropertyChanged(nameof(this.AutoRangeEnabled));
                    return;
                }

                var scpi = ScpiUtilities.ToScpi(value);
                this.Write(this.AutoRangeScpi + " " + scpi);
                // Notification is raised after the write; LastAutoRangeEnabled still holds the old
                // state until it is next refreshed.
                this.RaisePropertyChanged(nameof(this.AutoRangeEnabled));
            }
        }

        /// <summary>
        /// Cached auto-range state for binding; it is filled by the AutoRangeEnabled getter and by
        /// the periodic query, never by direct assignment from outside.
        /// </summary>
        public bool LastAutoRangeEnabled
        {
            get => this.lastAutoRangeEnabled;
            private set
            {
                // SetProperty raises a change notification only when the value actually differs,
                // so repeated periodic refreshes with the same state stay quiet.
                this.SetProperty(ref this.lastAutoRangeEnabled, value);
            }
        }

        [Scriptable]
        public double AcVoltageRange
        {
            get
            {
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    // The simulator getter can replace the stored range with one derived from
                    // Amplitude while auto-range is on.
                    return this.Simulator.AcVoltageRange;
                }

                return this.Query<double>(this.AcVoltageRangeScpi + "?");
            }

            set
            {
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    // Setting a range on the simulator turns auto-range off, the same way a manual
                    // range does on the instrument.
                    this.Simulator.AcVoltageRange = value;
                    // The channel receives the requested value, not the snapped range the
                    // simulator stores; for example 0.05 is published while the simulator holds
                    // 0.1.
                    this.AcVoltageRangeDataChannel.UpdateCurrentValue(value);
                }
                else
                {
                    // The channel is updated before any read-back, so it shows the requested value
                    // until the periodic query reports the range the instrument actually chose.
                    this.Write(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1}", this.AcVoltageRangeScpi, value));
                    this.AcVoltageRangeDataChannel.UpdateCurrentValue(value);
                }
            }
        }

        [Scriptable]
        public double DcVoltageRange
        {
            get
            {
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    return this.Simulator.DcVoltageRange;
                }

                return this.Query<double>(this.DcVoltageRangeScpi + "?");
            }

            set
            {
                this.ThrowIfNotConnected();

                if (this.IsSimulated)
                {
                    // Same snapping as AC: the simulator keeps the next valid range at or above
                    // the value, while the channel receives the raw value.
                    this.Simulator.DcVoltageRange = value;
                    this.DcVoltageRangeDataChannel.UpdateCurrentValue(value);
                }
                else
                {
                    this.Write(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1}", this.DcVoltageRangeScpi, value));
                    this.DcVoltageRangeDataChannel.UpdateCurrentValue(value);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the source is in compliance
        /// </summary>
        [Scriptable]
        public bool InCompliance => this.ProtectionLimitTripped;

        /// <summary>
        /// When this module implements a single ComplianceLimit, we need to take the absolute value of the
        /// given limit and set the positive and negative protection limits.
        /// </summary>
        [Scriptable]
        public double ComplianceLimit
        {
            get => this.ProtectionLimitHigh;
            set
            {
                // The absolute value makes the limits symmetric whatever sign is given; for
                // example -0.5 becomes a high limit of 0.5 and a low limit of -0.5.
                var limit = Math.Abs(value);
                this.ProtectionLimitHigh = limit;
                this.ProtectionLimitLow = -limit;
            }
        }

        /// <summary>
        /// Since this instrument doesn't implement actual Compliance or protection limits,
        /// we need this property to ignore disabling on compliance.
        /// This is consistent with prior behavior of the voltage source.
        /// </summary>
        [Scriptable]
        public bool DisableOnCompliance
        {
            // Always reports false, and writes are accepted and discarded, so scripts that set
            // this flag keep running without error.
            get => false;
            set { }
        }

        /// <summary>
        /// Gets the DataChannel for AC Voltage Range
        /// </summary>
        public DataChannel AcVoltageRangeDataChannel { get; private set; }

        /// <summary>
        /// Gets the DataChannel for DC Voltage Range
        /// </summary>
        public DataChannel DcVoltageRangeDataChannel { get; private set; }

        /// <summary>
        /// Factory method for creating new NotSupportedException.
        /// This is used when throwing because Current is not supported for this module.
        /// </summary>
        protected override NotSupportedException NotSupportedException => new NotSupportedException(NotSupportedMessage);
        /// <summary>
        /// Friendly name for the sources units
        /// </summary>
        protected override string SourceUnits => "V";

        /// <summary>
        /// Both capability flags are on, so the base class handles output and protection limits for
        /// this module.
        /// </summary>
        protected override bool ModuleSupportsOutputLimit => true;
        protected override bool ModuleSupportsProtectionLimit => true;

        private IM81SourceSweepApi SweepApi
        {
            get {
                // Lazy creation without locking; each connect makes a new Simulator, so the
                // provider is initialized again on every access with the Simulator of that moment.
                if (this.sweepApi == null)
                {
                    var provider = this.sweepApiProviderFactory.Invoke();
                    this.sweepApi = provider;
                }
                this.sweepApi.Initialize(this, this.Simulator);
                return this.sweepApi;
            }
        }

        /// <summary>
        /// Returns the driver Settings partitioned to this Module type
        /// </summary>
        private M81VoltageSourceSettings M81VsSettings => (M81VoltageSourceSettings)this.Settings;

        /// <summary>
        /// The AC range has no suffix while the DC range adds :DC; swapping the two would read and
        /// write the other range.
        /// </summary>
        private string AcVoltageRangeScpi => this.ModuleScpiAddress + ":VOLT:RANG";

        private string DcVoltageRangeScpi => this.ModuleScpiAddress + ":VOLT:RANG:DC";

        #endregion
        #region Public Methods and Operators

        /// <summary>
        /// Adds the module's user control interface
        /// </summary>
        /// <param name="templateService">Functions for adding and retrieving the module's monitor pane</param>
        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            var templateId = templateService.AddTemplate(this);
            var template = templateService.GetTemplate(templateId);

            // Data channels must exist before the view model is constructed, since the monitor
            // binds to AcVoltageRangeDataChannel and DcVoltageRangeDataChannel.
            this.InstantiateDataChannels();

            var userPreferences = ContainerLocator.Container.Resolve<IUserPreferences>();

            var monitor = new M81VoltageSourceDriverMonitor(new M81VoltageSourceDriverMonitorViewModel(this, template, userPreferences));

            var settings = this.M81VsSettings;
            // The header pairs the settings signature with the user-assigned instance name so that
            // several modules can be told apart in the monitor.
            template.Header = $"{settings.InstrumentSignature} (\"{this.Name}\")";
            template.EmbeddedView = monitor;
            template.ValueVisible = true;
            template.StatusVisible = true;
            template.ConnectionSwitchEnabled = true;
        }

        /// <summary>
        /// Adds the module's buttons to the utility pane
        /// </summary>
        /// <param name="templateService">Functions for adding and retreiving module's utilities pane</param>
        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
        }

        /// <summary>
        /// Cancels any remote driver module processes that might be running long.
        /// </summary>
        public override void CancelLongRunningProcesses()
        {
            // The null-conditional operator is required because the token source is null from
            // construction onward.
            this.cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Simulates the behavior of a sweep by updating data channels as needed
        /// </summary>
        /// <param name="api">The data acquisition api</param>
        /// <param name="cancellationToken">A cancellation token</param>
        public void StartSimulatedSweep(DataAcquisitionApi api, CancellationToken cancellationToken)
        {
            SweepApi.StartSimulatedSweep(api, cancellationToken);
        }

        /// <summary>
        /// This is used to reset a sweep whenever we exit fast sweep
        /// </summary>
        public void ResetSimulatedSweep()
        {
            SweepApi.ResetSimulatedSweep();
        }

        /// <summary>
        /// Regesters queries to be repeated constantly and queried for if it does not come back.
        /// </summary>
        /// <param name="constantQueryBuilder">Builds constant queries, repeated to check the status of the instrument</param>
        public override void RegisterConstantPeriodicQueries(IScpiQueryBuilder constantQueryBuilder)
        {
            // Base queries are registered first; the three below add auto-range and both voltage
            // ranges on top of them.
            base.RegisterConstantPeriodicQueries(constantQueryBuilder);

            // The first callback parses the periodic response; the second forces a direct read,
            // which also refreshes the cache, when no response arrives.
            constantQueryBuilder.RegisterQuery(this.AutoRangeScpi,
                s => this.LastAutoRangeEnabled = s.FromScpi(),
                () => _ = this.AutoRangeEnabled);

            // The fallback reads AcVoltageRange, which throws if the driver is not connected, so
            // the channel is left unchanged in that case.
            constantQueryBuilder.RegisterQuery(this.AcVoltageRangeScpi,
                s=> this.AcVoltageRangeDataChannel.UpdateCurrentValue(s.ScpiConvert<double>()),
                ()=> this.AcVoltageRangeDataChannel.UpdateCurrentValue(this.AcVoltageRange));

            constantQueryBuilder.RegisterQuery(this.DcVoltageRangeScpi,
                s => this.DcVoltageRangeDataChannel.UpdateCurrentValue(s.ScpiConvert<double>()),
                () => this.DcVoltageRangeDataChannel.UpdateCurrentValue(this.DcVoltageRange));

        }

        /// <summary>
        /// Identifies if the given source mode is supported by the instrument.
        /// For the M81 VS, we only support voltage.
        /// </summary>
        /// <param name="mode">The source mode to analyze.</param>
        /// <returns>True, if the source mode is supported.</returns>
        protected override bool InstrumentSupportsSourceMode(SourceMode mode)
        {
            // Any mode other than Voltage, current mode included, is reported as unsupported.
            return mode == SourceMode.Voltage;
        }

        /// <summary>
        /// Applies the settings properties to the module's front panel
        /// </summary>
        protected override void ApplySettings()
        {
            // Base settings go first so output shape and limits are in place before the ranges are
            // changed.
            base.ApplySettings();

            if (this.M81VsSettings.ApplyDcVoltageRange)
            {
                // Auto-range takes priority; the stored DC range is applied only when auto-range
                // is off, because a manual range write would turn auto-range back off.
                if(this.M81VsSettings.AutoRangeEnabled)
                {
                    // Only ever writes true, since this branch is entered only when the setting is
                    // true; a false setting never turns auto-range off here.
                    this.AutoRangeEnabled = this.M81VsSettings.AutoRangeEnabled;
                }
                else
                {
                    this.DcVoltageRange = this.M81VsSettings.DcVoltageRange;
                }
            }

            // The AC range is skipped whenever auto-range is on, even if ApplyDcVoltageRange was
            // false and auto-range was never applied.
            if (this.M81VsSettings.ApplyAcVoltageRange && !this.M81VsSettings.AutoRangeEnabled)
                this.AcVoltageRange = this.M81VsSettings.AcVoltageRange;

            // Output is enabled last so it switches on only after the ranges are set.
            if (this.M81VsSettings.ApplyOutputEnabled)
                this.OutputEnabled = this.M81VsSettings.OutputEnabled;
        }

        /// <summary>
        /// Creates and partitions the instrument's monitor user control
        /// </summary>
        /// <param name="template">Module's monitor pane template</param>
        /// <returns>A UserControl containing the module's monitor interface</returns>
        protected override UserControl GetMonitorView(IMonitorPaneTemplate template)
        {
            // This builds a separate monitor view for each call; AddToMonitorPane creates its own
            // and does not go through this method.
            var userPreferences = ContainerLocator.Container.Resolve<IUserPreferences>();
            return new M81VoltageSourceDriverMonitor(new M81VoltageSourceDriverMonitorViewModel(this, template, userPreferences));
        }

        /// <summary>
        /// Create and register new DataChannels
        /// </summary>
        protected override void InstantiateDataChannels()
        {
            // Base channels are created first so the DataChannels dictionary exists before the two
            // range channels are added.
            base.InstantiateDataChannels();

            // Published as 32-bit float; the 1000 passed here is forwarded to the channel
            // constructor as it stands.
            this.AcVoltageRangeDataChannel = new DataChannel(this.Name, AcVoltageRangeDataChannelName, "Source: AC voltage range", PrisaDex.MLInfrastructure.Types.DataType.Float, 1000);
            this.DataChannels.Add(this.AcVoltageRangeDataChannel.ChannelName, this.AcVoltageRangeDataChannel);

            this.DcVoltageRangeDataChannel = new DataChannel(this.Name, DcVoltageRangeDataChannelName, "Source: DC voltage range", PrisaDex.MLInfrastructure.Types.DataType.Float, 1000);
            this.DataChannels.Add(this.DcVoltageRangeDataChannel.ChannelName, this.DcVoltageRangeDataChannel);

            // Every channel is handed to the feed engine, base channels included, so calling this
            // more than once would pass them again and the dictionary Add would throw on the
            // duplicate names.
            this.DataFeedEngine.AddRange(this.DataChannels.Values);
        }

        /// <summary>
        /// Explicit interface implementation that exposes the protected base Query through
        /// IM81ModuleBase only.
        /// </summary>
        T IM81ModuleBase.Query<T>(string fmt, params object[] args)
        {
            return base.Query<T>(fmt, args);
        }
        #endregion
    }

    /// <summary>
    /// Class to store settings about the PrisaDex M81 Voltage Source Module
    /// </summary>
    [DataContract(Namespace = "")]
    public class M81VoltageSourceSettings : M81SourceSettingsBase
    {
        #region Constants and Fields

        /// <summary>
        /// This is the Help Admin Guide link for the help webpage.
        /// </summary>
        public const string HelpContextString = "M81VSDriverSettings.html";

        /// <summary>
        /// This is the unique driver name for the M81 VS Voltage Source Module.
        /// </summary>
        public const string DriverName = "M81Vs";

        /// <summary>
        /// M81 VS Voltage Source Settings Validator
        /// </summary>
        private Validators.M81VoltageSourceSettingsValidator validator;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for M81VoltageSourceSettings
        /// </summary>
        public M81VoltageSourceSettings()
        {
            // The settings name must equal the driver's DriverName, "M81Vs", so that settings and
            // driver are matched.
            this.Name = M81VoltageSourceSettings.DriverName;
            this.CommunicationLoggerName = "NotUsed";
            this.InstrumentSignature = "M81 VS Voltage Source";
            this.InitializeCommunicationInterfaces();

            this.Shape = SourceShape.Sine;
            this.Frequency = 1000.0;
            this.Amplitude = 0.0;
            this.DcOffset = 0.0;
            // Both ranges default to the smallest valid range of 0.01 V, which lies inside the
            // 0.01 to 10 window checked on deserialization.
            this.AcVoltageRange = 0.01;
            this.DcVoltageRange = 0.01;
            this.SyncEnabled = false;
            this.SyncPhaseShift = 0.0;
            this.OutputLimitHigh = 10.0;
            this.OutputLimitLow = -10.0;
            // Default protection limits of ±0.1 match the simulator's DefaultCurrentCompliance.
            this.ProtectionLimitHigh = 0.1;
            this.ProtectionLimitLow = -0.1;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the AC voltage range
        /// </summary>
        [DataMember]
        public double AcVoltageRange { get; set; }

        /// <summary>
        /// Gets or sets the flag indicating whether the AC voltage range will be applied when driver connects
        /// </summary>
        [DataMember]
        public bool ApplyAcVoltageRange { get; set; }

        /// <summary>
        /// Gets or sets the DC voltage range
        /// </summary>
        [DataMember]
        public double DcVoltageRange { get; set; }

        /// <summary>
        /// Gets or sets the flag indicating whether the DC voltage range will be applied when driver connects
        /// </summary>
        [DataMember]
        public bool ApplyDcVoltageRange { get; set; }

        /// <summary>
        /// Gets the help page link for the M81 VS Voltage Source Module settings.
        /// </summary>
        public override string HelpContext => HelpContextString;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Deep copies the contents of M81VoltageSourceSettings
        /// </summary>
        /// <returns>A deep copy of the M81VoltageSourceSettings instance</returns>
        public override DeviceSettings Copy()
        {
            // Base Copy builds the derived instance, so only the fields added in this class are
            // copied here.
            var returnValue = (M81VoltageSourceSettings)base.Copy();

            returnValue.AcVoltageRange = this.AcVoltageRange;
            returnValue.ApplyAcVoltageRange = this.ApplyAcVoltageRange;
            returnValue.DcVoltageRange = this.DcVoltageRange;
            returnValue.ApplyDcVoltageRange = this.ApplyDcVoltageRange;

            return returnValue;
        }

        /// <summary>
        /// Tests equality of M81VoltageSourceSettings instances
        /// </summary>
        /// <param name="other">M81VoltageSourceSettings instance to compare with this instance</param>
        /// <returns>True if the two objects have the same contents</returns>
        public override bool Equals(object other)
        {
            // Use the base class equals first, then use non-type overridden properties for quick equality check.
            var otherSettings = other as M81VoltageSourceSettings;

            if (otherSettings == null)
            {
                return false;
            }

            // Ranges are compared with MathHelper.AreEqual rather than ==, so small floating-point
            // differences do not count as a settings change.
            return base.Equals(other)
                   && MLInfrastructure.MathHelper.AreEqual(this.AcVoltageRange, otherSettings.AcVoltageRange)
                   && this.ApplyAcVoltageRange == otherSettings.ApplyAcVoltageRange
                   && MLInfrastructure.MathHelper.AreEqual(this.DcVoltageRange, otherSettings.DcVoltageRange)
                   && this.ApplyDcVoltageRange == otherSettings.ApplyDcVoltageRange;
        }

        /// <inheritdoc/>
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Pop up a properties dialog for M81VoltageSourceSettings
        /// </summary>
        /// <param name="regionManager">Region manager for showing the View</param>
        /// <param name="deviceSettings">settings instance containing the default values</param>
        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            this.ShowPropertiesHelper(regionManager, nameof(Views.M81VoltageSourceSettingsView), deviceSettings);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates a new M81VoltageSourceSettings instance, initialized to the default values.
        /// </summary>
        /// <returns>A M81VoltageSourceSettings instance with default settings.</returns>
        protected override DeviceSettings CreateNewSettings() => new M81VoltageSourceSettings();

        /// <summary>
        /// Validate the settings using the Fluent Validation package
        /// </summary>
        /// <returns>Validation class containing pass fail and error messages.</returns>
        protected override FluentValidation.Results.ValidationResult Validate()
        {
            // The validator is created on the first call and then reused.
            if (this.validator == null)
            {
                this.validator = new Validators.M81VoltageSourceSettingsValidator();
            }

            return this.validator.Validate(this);
        }

        /// <summary>
        /// This method gets called when object is read from config file
        /// and before being deserialized
        /// Use this method to set default values or other strategies for new fields.
        /// </summary>
        /// <param name="c">Streaming context</param>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            // Configuration files saved without an interface fall back to "Hosted".
            if (this.CurrentInterface == null)
            {
                this.CurrentInterface = "Hosted";
            }

            // (Invalid Device Settings)
            if (this.DcVoltageRange < 0.01 || this.DcVoltageRange > 10)
            {
                // An out-of-range stored value resets to 10, the largest range, not to the 0.01
                // constructor default; for example 20 becomes 10 and 0.001 becomes 10.
                this.DcVoltageRange = 10;
            }

            if (this.AcVoltageRange < 0.01 || this.AcVoltageRange > 10)
            {
                this.AcVoltageRange = 10;
            }
        }

        #endregion
    }
}
