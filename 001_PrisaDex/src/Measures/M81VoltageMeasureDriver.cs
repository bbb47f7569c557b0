/*
 * Drives the voltage measure module of an M81 either over SCPI or through a simulator. Each
 * instrument property first runs the connection check, then uses the simulator when simulated, or
 * otherwise sends a query or command built from ModuleScpiAddress. Reads of auto range, coupling
 * and input configuration also store the answer in a matching Last* property that raises change
 * notification. Periodic queries registered in RegisterConstantPeriodicQueries keep those Last*
 * values and the Range data channel current. ApplySettings pushes stored settings to the device,
 * and InstantiateDataChannels adds the Range channel before handing all channels to the data feed
 * engine.
 */
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;

using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;

using PrisaDex.Measures.Views;
using PrisaDex.Measures.ViewModels;

using MCSPlatformCommon.Interfaces;
using Prism.Ioc;
using System.Windows.Controls;

namespace PrisaDex.Measures
{
    [Scriptable]
    public class M81VoltageMeasureDriver : M81MeasureDriverBase, IM81VoltageMeasureDriver, IMeter
    {
        private readonly ILoggerFacade logger;

        /// <summary>
        /// Key under which the range channel is stored in DataChannels, and also its channel name.
        /// </summary>
        public const string RangeDataChannelName = "Range";

        public M81VoltageMeasureDriver(
            System.Func<M81VoltageMeasureSettings> settingsFactory,
            System.Func<M81MeasureSettingsBase, M81VoltageMeasureSimulator> simulatorFactory,
            IDataFeedEngine dataFeedEngine,
            ILoggerFacade platformLogger)
            : base(settingsFactory, simulatorFactory, DataType.Voltage, dataFeedEngine, platformLogger)
        {
            logger = platformLogger;
            DriverName = M81VoltageMeasureSettings.DriverName;
            Description = "PrisaDex M81 VM-10 Voltage Measure module";
            MeasureFunction = MeasureFunction.Voltage;
        }

        public override string DriverName { get; }

        public override string FriendlyName => "M81 VM-10 Voltage Measure";

        public M81VoltageMeasureSimulator Simulator
        {
            get { return (M81VoltageMeasureSimulator)base.Simulator; }
        }

        /// <summary>
        /// Unlike the other instrument properties, Range has no Last* cache. A set pushes the new
        /// value to RangeDataChannel in both simulated and real modes, while a get returns the
        /// simulator value or the parsed answer without touching the channel.
        /// </summary>
        [Scriptable]
        public override double Range
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.Range;
                }

                return Query<double>(RangeScpi + "?");
            }
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.Range = value;
                    RangeDataChannel.UpdateCurrentValue(value);
                    return;
                }

                // Invariant formatting keeps a '.' decimal separator whatever the current culture,
                // so 0.1 is sent as 0.1 after the range path and never as 0,1.
                Write(System.FormattableString.Invariant($"{RangeScpi} {value}"));
                RangeDataChannel.UpdateCurrentValue(value);
            }
        }

        [Scriptable]
        public bool AutoRangeEnabled
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    // The assignment inside the return also refreshes LastAutoRangeEnabled, so
                    // every read updates the cached value that bindings see.
                    return LastAutoRangeEnabled = Simulator.AutoRangeEnabled;
                }

                var stringValue = Query(AutoRangeEnabledScpi + "?");
                return LastAutoRangeEnabled = stringValue.FromScpi();
            }
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.AutoRangeEnabled = value;
                    // Only AutoRangeEnabled itself is notified here; LastAutoRangeEnabled keeps
                    // its old value until the next read or poll.
                    RaisePropertyChanged(nameof(AutoRangeEnabled));
                    return;
                }

                var valueString = value.ToScpi();
                Write(AutoRangeEnabledScpi + " " + valueString);
                RaisePropertyChanged(nameof(AutoRangeEnabled));
            }
        }

        /// <summary>
        /// Last value read from the device or simulator. It changes only through reads, polls or
        /// the swap in RegisterConstantPeriodicQueries.
        /// </summary>
        private bool lastAutoRangeEnabled;
        public bool LastAutoRangeEnabled
        {
            get { return lastAutoRangeEnabled; }
            private set
            {
                SetProperty(ref lastAutoRangeEnabled, value);
            }
        }

        [Scriptable]
        public CouplingType Coupling
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return LastCoupling = Simulator.Coupling;
                }

                var stringValue = Query<string>(CouplingScpi + "?");
                return LastCoupling = stringValue.FromScpi<CouplingType>();
            }
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.Coupling = value;
                    RaisePropertyChanged(nameof(Coupling));
                    return;
                }

                var valueString = value.ToScpi();
                Write(CouplingScpi + " " + valueString);
                RaisePropertyChanged(nameof(Coupling));
            }
        }

        private CouplingType lastCoupling;
        public CouplingType LastCoupling
        {
            get { return lastCoupling; }
            private set
            {
                SetProperty(ref lastCoupling, value);
            }
        }

        [Scriptable]
        public MeasurementInputConfiguration InputConfiguration
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return LastInputConfiguration = Simulator.InputConfiguration;
                }

                var stringValue = Query<string>(InputConfigurationScpi + "?");
                return LastInputConfiguration = stringValue.FromScpi<MeasurementInputConfiguration>();
            }
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.InputConfiguration = value;
                    RaisePropertyChanged(nameof(InputConfiguration));
                    return;
                }

                var valueString = value.ToScpi();
                Write(InputConfigurationScpi + " " + valueString);
                RaisePropertyChanged(nameof(InputConfiguration));
            }
        }

        private MeasurementInputConfiguration lastInputConfiguration;
        public MeasurementInputConfiguration LastInputConfiguration
        {
            get { return lastInputConfiguration; }
            private set
            {
                SetProperty(ref lastInputConfiguration, value);
            }
        }

        [Scriptable]
        public void Configure(MCSPlatformCommon.Drivers.MeasureMode mode, double range, double resolution)
        {
            MeasureMode = mode;
            Range = range;
        }

        [Scriptable]
        public override bool SupportsVoltageMeasurements => true;

        [Scriptable]
        public override bool SupportsCurrentMeasurements => false;

        [Scriptable]
        public override bool SupportsResistanceMeasurements => true;

        public DataChannel RangeDataChannel { get; private set; }

        private string InputConfigurationScpi
        {
            get { return ModuleScpiAddress + ":CONF"; }
        }

        private string CouplingScpi
        {
            get { return ModuleScpiAddress + ":COUP"; }
        }

        private string AutoRangeEnabledScpi
        {
            get { return $"{ModuleScpiAddress}:VOLT:RANG:AUTO"; }
        }

        private string RangeScpi
        {
            get { return ModuleScpiAddress + ":VOLT:RANG"; }
        }

        /// <summary>
        /// Typed view of the attached settings; settings of any other type make the cast throw.
        /// </summary>
        private M81VoltageMeasureSettings M81Settings
        {
            get { return (M81VoltageMeasureSettings)Settings; }
        }

        public override void RegisterConstantPeriodicQueries(IScpiQueryBuilder constantQueryBuilder)
        {
            base.RegisterConstantPeriodicQueries(constantQueryBuilder);

            // Each registration pairs a path with a delegate that parses a reply string into the
            // Last* cache. It also takes a second delegate that reads the full property, which
            // queries the device or the simulator and caches the result itself.
            constantQueryBuilder.RegisterQuery(
                InputConfigurationScpi,
                s => { LastInputConfiguration = s.FromScpi<MeasurementInputConfiguration>(); },
                () => { _ = InputConfiguration; }
            );

            constantQueryBuilder.RegisterQuery(
                CouplingScpi,
                s => { LastCoupling = s.FromScpi<CouplingType>(); },
                () => { _ = Coupling; }
            );

            constantQueryBuilder.RegisterQuery(
                AutoRangeEnabledScpi,
                s => { LastAutoRangeEnabled = s.FromScpi(); },
                () => { _ = AutoRangeEnabled; }
            );

            // Ensure following commands are set on next poll
            LastInputConfiguration = LastInputConfiguration == MeasurementInputConfiguration.A ?
                    MeasurementInputConfiguration.Ab :
                    MeasurementInputConfiguration.A;
            // With the line above and the one below, each cached value is swapped for a different
            // one, so a poll that writes back the earlier value counts as a change. For example, a
            // cached Dc becomes Ac, and a polled DC reply then changes it back and raises
            // notification.
            LastCoupling = LastCoupling == CouplingType.Ac ?
                    CouplingType.Dc :
                    CouplingType.Ac;
            LastAutoRangeEnabled = !LastAutoRangeEnabled;

            // Range replies are converted to double and pushed straight to RangeDataChannel rather
            // than cached. The second delegate reads Range, which uses the simulator when
            // simulated.
            constantQueryBuilder.RegisterQuery(
                RangeScpi,
                s => { RangeDataChannel.UpdateCurrentValue(s.ScpiConvert<double>()); },
                () => { RangeDataChannel.UpdateCurrentValue(Range); }
            );
        }

        protected override UserControl GetMonitorView(IMonitorPaneTemplate template)
        {
            // Preferences come from the global ContainerLocator rather than from the constructor,
            // and a new view model and monitor are built on each call.
            var prefs = Prism.Ioc.ContainerLocator.Container.Resolve<IUserPreferences>();
            var viewModel = new M81VoltageMeasureMonitorPaneViewModel(this, template, prefs);

            return new M81MeasureMonitor(viewModel);
        }

        protected override void ApplySettings()
        {
            base.ApplySettings();
            // When auto range is requested, only auto range is written and the stored Range is not
            // sent; otherwise the fixed Range is written. Coupling and input configuration each
            // follow their own Apply flag, after the base settings have been applied.
            if (M81Settings.ApplyRange)
            {
                if (M81Settings.AutoRangeEnabled)
                {
                    AutoRangeEnabled = M81Settings.AutoRangeEnabled;
                }
                else
                {
                    Range = M81Settings.Range;
                }
            }

            if (M81Settings.ApplyCoupling)
            {
                Coupling = M81Settings.Coupling;
            }

            if (M81Settings.ApplyInputConfiguration)
            {
                InputConfiguration = M81Settings.InputConfiguration;
            }
        }

        protected override void InstantiateDataChannels()
        {
            base.InstantiateDataChannels();

            RangeDataChannel = new DataChannel(Name, RangeDataChannelName, "Measure: Range", DataType.Voltage, 1.0 / 0.001);
            // The channel is added before SetDefaultDataChannel and before the data feed
            // registration, so both of them include it.
            DataChannels.Add(RangeDataChannel.ChannelName, RangeDataChannel);
            SetDefaultDataChannel();

            DataFeedEngine.AddRange(DataChannels.Values);

            logger.Log($"M81 VM driver data channels instantiated.", Category.Debug);
        }

        /// <summary>
        /// Explicit IM81ModuleBase implementation that forwards the format and arguments to the
        /// driver's own Query&lt;T&gt;.
        /// </summary>
        T IM81ModuleBase.Query<T>(string fmt, object[] args)
        {
            return Query<T>(fmt, args);
        }
    }
}
