/*
 * Defines two M81 measure drivers, the SMU's settings type and a factory that builds the SMU
 * driver. The BNC adapter driver measures voltage over a fixed 10 V range, ignores range and
 * auto-range writes, and registers its data channels with the data feed engine. The SMU driver
 * reads and writes the module over SCPI commands prefixed by the module address, or uses a
 * simulator when IsSimulated is set. Each property checks the connection first. The Last*
 * properties cache the latest readings, and the periodic query callbacks keep them current.
 * Setting Connected to true builds the simulator and data channels, applies the stored settings
 * and then runs OnConnectedComplete; if applying settings fails, the driver disconnects again.
 */
using System.Windows.Controls;
using PrisaDex.Measures.ViewModels;
using PrisaDex.Measures.Views;
using PrisaDex.Sources;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Exceptions;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex.Measures
{
    /// <summary>
    /// A driver that is capable of measuring voltage using the M81 BNC Adapter.
    /// </summary>
    [Scriptable]
    public sealed class M81BncAdapterVoltageMeasureDriver : M81MeasureDriverBase, IMeter
    {
        /// <summary>
        /// Used only for the debug message written after the data channels are created.
        /// </summary>
        private readonly ILoggerFacade logger;

        /// <inheritdoc />
        public override string DriverName { get; }

        /// <inheritdoc />
        public override string FriendlyName => "M81 BNC Voltage Measure";

        /// <summary>
        /// Initializes an instance of <see cref="M81BncAdapterMeasureSettings"/>
        /// </summary>
        /// <param name="settingsFactory">Factory that provides an instance of the settings for this driver.</param>
        /// <param name="simulatorFactory">Factory that provides an instance of the driver simulator.</param>
        /// <param name="dataFeedEngine">The data feed engine through which to communicate.</param>
        /// <param name="platformLogger">The platform logger.</param>
        public M81BncAdapterVoltageMeasureDriver(Func<M81BncAdapterMeasureSettings> settingsFactory, Func<M81MeasureSettingsBase, M81VoltageMeasureSimulator> simulatorFactory,
            IDataFeedEngine dataFeedEngine, ILoggerFacade platformLogger)
            : base(settingsFactory, simulatorFactory, DataType.Voltage, dataFeedEngine, platformLogger)
        {
            logger = platformLogger;

            // Uses the same DriverName constant as the settings type, so the driver and its
            // settings are identified by one name.
            DriverName = M81BncAdapterMeasureSettings.DriverName;
            Description = "PrisaDex M81 BNC Adapter Voltage Measure";
            // Pins the measure function to voltage; the base constructor also received
            // DataType.Voltage as the data type for this driver's readings.
            MeasureFunction = MeasureFunction.Voltage;
        }

        /// <inheritdoc />
        /// <remarks>
        /// This driver is only capable of measuring voltage, and therefore does not use the range parameter.
        /// </remarks>
        [Scriptable]
        public override double Range
        {
            // Always reports 10.0 whatever was set before, so callers that read the range back get
            // a constant.
            get => 10.0;
            // Writes are silently discarded rather than rejected, so scripts that set a range
            // still run against this driver.
            set { }
        }

        /// <summary>
        /// The range is fixed, so auto-range is always off and writes are discarded.
        /// </summary>
        [Scriptable]
        public bool AutoRangeEnabled
        {
            // Reads false in every state, connected or not, and never touches the module.
            get => false;
            set { }
        }

        /// <inheritdoc />
        [Scriptable]
        public override bool SupportsVoltageMeasurements => true;

        /// <inheritdoc />
        [Scriptable]
        public override bool SupportsCurrentMeasurements => false;

        /// <inheritdoc/>
        [Scriptable]
        public override bool SupportsResistanceMeasurements => true;

        [Scriptable]
        public void Configure(MeasureMode mode, double range, double resolution)
        { }

        /// <inheritdoc />
        protected override void OnConnectedComplete()
        {
            // The base work runs first, so LastMeasureMode is announced only after the base
            // connection steps have finished.
            base.OnConnectedComplete();
            RaisePropertyChanged(nameof(LastMeasureMode));
        }

        /// <inheritdoc />
        protected override UserControl GetMonitorView(IMonitorPaneTemplate template)
        {
            // Resolves from the global container because the view model needs IUserPreferences,
            // which the constructor does not receive.
            var container = ContainerLocator.Container;

            return new M81BncAdapterMeasureMonitor(new M81MeasureMonitorPaneViewModelBase(this, template,
                container.Resolve<IUserPreferences>()));
        }

        /// <inheritdoc />
        protected override void InstantiateDataChannels()
        {
            base.InstantiateDataChannels();

            // Registers every channel in DataChannels with the engine, including those the base
            // just created, not only ones added here.
            DataFeedEngine.AddRange(DataChannels.Values);
            logger.Log("M81 BCS Measure driver data channels instantiated.", MLInfrastructure.Enums.Category.Debug);
        }
    }

    /// <summary>
    /// Factory used by IOC containers to create instances of <see cref="M81SmuMeasureDriver"/>.
    /// </summary>
    public class M81SmuMeasureDriverFactory : IM81SmuMeasureDriverFactory
    {
        /// <inheritdoc />
        public IM81SmuMeasureDriver Create(
            Func<M81SourceMeasureUnitSettings> settingsFactory,
            Func<M81SourceSettingsBase, M81SourceMeasureUnitSimulator> simulatorFactory,
            IDataFeedEngine dataFeedEngine, ILoggerFacade platformLogger)
        {
            // Returns a new, unshared driver on every call; the factory keeps no state between
            // calls.
            return new M81SmuMeasureDriver(settingsFactory, simulatorFactory, dataFeedEngine, platformLogger);
        }
    }

    /// <summary>
    /// Measure driver parameters for the M81 SMU.
    /// </summary>
    public class M81SmuMeasureSettings : M81MeasureSettingsBase
    {
        /// <summary>
        /// Copying or cloning in the base settings type presumably starts from this new instance,
        /// so it must return this concrete type and not the base.
        /// </summary>
        protected override DeviceSettings CreateNewSettings()
        {
            return new M81SmuMeasureSettings();
        }
    }

    /// <summary>
    /// This class represents the M81 SMU unit.
    /// </summary>
    /// <seealso cref="M81MeasureDriverBase" />
    public sealed class M81SmuMeasureDriver : M81MeasureDriverBase, IM81SmuMeasureDriver, IM81CurrentMeasureDriver, IMeter
    {
        /// <summary>
        /// Called on each read of M81SourceMeasureUnitSettings, so every settings access in this
        /// class goes through this delegate.
        /// </summary>
        private readonly Func<M81SourceMeasureUnitSettings> settingsFactory;
        /// <summary>
        /// Used only when Connected is set to true in simulated mode. The base constructor gets
        /// null for its simulator factory, so this delegate is the only source of the simulator.
        /// </summary>
        private readonly Func<M81SourceMeasureUnitSettings, M81SourceMeasureUnitSimulator> simulatorFactory;

        /// <summary>
        /// Used as the ChannelName, and therefore the DataChannels dictionary key, of the range
        /// channels made in InstantiateDataChannels.
        /// </summary>
        public const string VoltageMeasureRangeDataChannelName = "VoltageMeasureRange";
        public const string CurrentMeasureRangeDataChannelName = "CurrentMeasureRange";
        /// <summary>
        /// Backing field for LastMeasureAutoRangeEnabled, filled from the auto-range getter and
        /// from the dynamic periodic query.
        /// </summary>
        private bool lastMeasureAutoRangeEnabled;
        /// <summary>
        /// The Connected property reads and writes this field; Disconnect only clears it.
        /// </summary>
        private bool connected;
        private MeasureFunction lastMeasureFunction;

        /// <summary>
        /// Gets the range data channel.
        /// </summary>
        /// <value>The range data channel.</value>
        public DataChannel VoltageMeasureRangeDataChannel { get; private set; }
        
        /// <inheritdoc />
        public override int ModuleNumber
        {
            get
            {
                // The cast assumes the current interface settings are the hosted kind; any other
                // type makes the cast throw InvalidCastException.
                var settings = (M81HostedSettings)M81SourceMeasureUnitSettings.CurrentInterfaceSettings;
                // Takes the last space-separated word as the module number. For example, "Slot 2"
                // gives "2", which parses to 2. An empty name gives "", which fails the parse
                // below.
                var name = settings.SelectedChannelName.Split(new[]{' '}).LastOrDefault();

                if (settings.IsReferencedByModuleName)
                {
                    throw new NotImplementedException("Resolving channels by name not implemented.");
                }

                if (int.TryParse(name, out var moduleAddress))
                {
                    return moduleAddress;
                }

                // A non-numeric last word, such as "Slot A", ends here with the word in the
                // message.
                throw new OperationFailedException("Invalid channel selection: " + name);
            }
        }

        /// <inheritdoc />
        public override string FriendlyName => "M81 Source Measure Unit";

        /// <inheritdoc />
        public M81SourceMeasureUnitSimulator Simulator { get; set; }

        /// <inheritdoc />
        public override MeasureFunction MeasureFunction
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    // Simulated reads also update the cached LastMeasureFunction. Hardware reads
                    // return the parsed reply and leave the cache to the setter and the periodic
                    // query.
                    return LastMeasureFunction = Simulator.MeasureFunction;
                }
                // Appending "?" to the command path makes it a SCPI query;
                // ParseMeasureFunctionResponse maps the reply and returns Unknown for anything it
                // does not recognise.
                var response = Query(MeasureFunctionScpi + "?");
                return ParseMeasureFunctionResponse(response);
            }
            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.MeasureFunction = value;
                }
                else
                {
                    // Sends the enum's description upper-cased after a space, such as ":FUNC "
                    // followed by that text, so the description must match the instrument's
                    // keyword.
                    Write(MeasureFunctionScpi + ' ' + value.GetDescription().ToUpperInvariant());
                }

                RaisePropertyChanged(nameof(MeasureFunction));
                // The cache is updated after the change notification and only when the write did
                // not throw. Range and Configure read this cache to pick voltage or current.
                LastMeasureFunction = value;
            }
        }

        /// <summary>
        /// Cached measure function that decides whether range calls and periodic range queries
        /// target voltage or current; anything other than Current is treated as voltage.
        /// </summary>
        public MeasureFunction LastMeasureFunction
        {
            get => lastMeasureFunction;
            set
            {
                lastMeasureFunction = value;
                RaisePropertyChanged(nameof(LastMeasureFunction));
            }
        }
        /// <inheritdoc />
        public override bool Connected
	    {
            get => connected;
		    set
		    {
		        // Repeating the current state is a no-op, so no settings are reapplied and no
		        // callbacks run twice.
		        if (Connected == value)
		        {
		            return;
		        }

                if (value)
		        {
		            // The flag is raised before ApplySettings, because every property it sets
		            // calls ThrowIfNotConnected.
		            connected = true;
                    RaisePropertyChanged(nameof(Connected));
                    if (IsSimulated)
                    {
                        // The simulator must exist before ApplySettings, since each property
                        // routes to it when IsSimulated is set. The base sees only the
                        // voltage-measure part through SimulatorBase.
                        Simulator = simulatorFactory(M81SourceMeasureUnitSettings);
                        SimulatorBase = Simulator.VoltageMeasureSimulator;
                    }
                    // The monitor pane makes the data channels; a device connected without one gets them here.
                    if (DataChannels.Count == 0) InstantiateDataChannels();
                    try
                    {
                        ApplySettings();
                    }
                    catch
                    {
                        // A setting that fails leaves the module disconnected again.
                        Connected = false;
                        throw;
                    }
                    OnConnectedComplete();
		        }
                else
                {
                    // Callbacks run while the driver still reports connected, and before
                    // Disconnect clears the flag.
                    ExecuteDisconnectCallbacks();
                    Disconnect();
                    RaisePropertyChanged(nameof(Connected));
                    SetDataChannelsInactive();
                    // Both references are cleared together, so neither the base nor this class
                    // keeps a stale simulator for the next connect.
                    SimulatorBase = null;
                    Simulator = null;
                }
		    }
	    }

        #region Bandwidth options

        /// <inheritdoc />
        /// <exception cref="NotSupportedException">FilterEnabled</exception>
        [Scriptable]
        public override bool FilterEnabled
        {
            // Reads as off so that status displays work, while any attempt to turn filtering on
            // throws.
            get => false;
            set => throw new NotSupportedException();
        }

        /// <inheritdoc />
        /// <exception cref="NotSupportedException">LowpassCornerFrequency</exception>
        [Scriptable]
        public override FilterCornerFrequency LowpassCornerFrequency
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <inheritdoc />
        /// <exception cref="NotSupportedException">LowpassRolloff</exception>
        [Scriptable]
        public override FilterRolloff LowpassRolloff
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <inheritdoc />
        /// <exception cref="NotSupportedException">HighpassCornerFrequency</exception>
        [Scriptable]
        public override FilterCornerFrequency HighpassCornerFrequency
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        
        /// <inheritdoc />
        /// <exception cref="NotSupportedException">HighpassRolloff</exception>
        [Scriptable]
        public override FilterRolloff HighpassRolloff
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <inheritdoc />
        /// <exception cref="NotSupportedException">FilterOptimization</exception>
        [Scriptable]
        public override FilterOptimization FilterOptimization
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        #endregion

        #region Measurement options
        
        /// <inheritdoc/>
        double IMeter.Range
        {
            // Routes through the measure-function dispatch below, so IMeter callers get the
            // current range when the cache says Current and the voltage range otherwise.
            get => ((IM81MeasureDriverBase) this).Range;
            set => ((IM81MeasureDriverBase)this).Range = value;
        }

        /// <inheritdoc />
        double IM81MeasureDriverBase.Range
        {
            // Unknown falls through to the voltage range, as does Voltage; only a cached Current
            // selects the current range.
            get => LastMeasureFunction == MeasureFunction.Current ? CurrentMeasureRange : Range;
            set
            {
                if (LastMeasureFunction == MeasureFunction.Current)
                {
                    CurrentMeasureRange = value;
                }
                else
                {
                    Range = value;
                }
            }
        }

        /// <inheritdoc />
        public override double Range
        {
            get
            {
                ThrowIfNotConnected();
                // Hardware replies are converted with ScpiConvert; in simulated mode the
                // voltage-measure simulator's stored range is returned.
                return IsSimulated
                    ? Simulator.VoltageMeasureSimulator.Range
                    : Query(VoltageMeasureRangeScpi + "?").ScpiConvert<double>();
            }
            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.VoltageMeasureSimulator.Range = value;
                    // The channel is updated only after the write succeeds. It must already exist,
                    // so InstantiateDataChannels has to run before any range is set.
                    VoltageMeasureRangeDataChannel.UpdateCurrentValue(value);
                }
                else
                {
                    // Uses the invariant culture, so 0.5 is sent as "0.5" and not "0,5" on systems
                    // with comma decimal separators.
                    Write($"{VoltageMeasureRangeScpi} {value.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                    VoltageMeasureRangeDataChannel.UpdateCurrentValue(value);
                }
            }
        }

        public bool MeasureAutoRangeEnabled
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    // Each read refreshes LastMeasureAutoRangeEnabled as a side effect, which the
                    // periodic fallback depends on.
                    return LastMeasureAutoRangeEnabled = Simulator.MeasureAutoRangeEnabled;
                }

                var response = Query(VoltageMeasureAutoRangeEnabledScpi + "?");
                return LastMeasureAutoRangeEnabled = response.FromScpi();
            }
            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    // The setter does not update LastMeasureAutoRangeEnabled; the cache changes
                    // only on the next read or periodic query.
                    Simulator.MeasureAutoRangeEnabled = value;
                    RaisePropertyChanged(nameof(MeasureAutoRangeEnabled));
                }
                else
                {
                    // The bool is converted with ToScpi before it is sent; the getter decodes the
                    // reply with the matching FromScpi.
                    var scpiBoolValue = value.ToScpi();
                    Write(VoltageMeasureAutoRangeEnabledScpi + ' ' + scpiBoolValue);
                    RaisePropertyChanged(nameof(MeasureAutoRangeEnabled));
                }
            }
        }

        public bool LastMeasureAutoRangeEnabled
        {
            get => lastMeasureAutoRangeEnabled;
            private set
            {
                // SetProperty notifies only when the value changes. The line below also raises the
                // interface's LastAutoRangeEnabled name on every set, so bindings to either name
                // refresh.
                SetProperty(ref lastMeasureAutoRangeEnabled, value);
                RaisePropertyChanged(nameof(IM81VoltageMeasureDriver.LastAutoRangeEnabled));
            }
        }
        
        /// <inheritdoc />
        /// <exception cref="NotSupportedException">Get: MeasurementType</exception>
        /// <exception cref="NotSupportedException">Set: MeasurementType</exception>
        public CouplingType Coupling
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <inheritdoc />
        /// <exception cref="NotSupportedException">LastMeasurementType</exception>
        public CouplingType LastCoupling => throw new NotSupportedException();

        /// <summary>
        /// The voltage and current interfaces both forward to MeasureAutoRangeEnabled, so they
        /// share the single auto-range command built from VoltageMeasureAutoRangeEnabledScpi.
        /// </summary>
        bool IM81VoltageMeasureDriver.AutoRangeEnabled
        {
            get => MeasureAutoRangeEnabled;
            set
            {
                MeasureAutoRangeEnabled = value;
                RaisePropertyChanged(nameof(IM81VoltageMeasureDriver.AutoRangeEnabled));
            }
        }

        /// <summary>
        /// Returns the cache without querying, so it holds whatever the last read or periodic query
        /// stored.
        /// </summary>
        bool IM81VoltageMeasureDriver.LastAutoRangeEnabled => LastMeasureAutoRangeEnabled;
        

        bool IM81CurrentMeasureDriver.AutoRangeEnabled
        {
            get => MeasureAutoRangeEnabled;
            set
            {
                MeasureAutoRangeEnabled = value;
                RaisePropertyChanged(nameof(IM81CurrentMeasureDriver.AutoRangeEnabled));
            }
        }

        /// <inheritdoc />
        /// <exception cref="NotSupportedException">Set: OutputEnabled is not supported.</exception>
        public bool OutputEnabled
        {
            get => false;
            // Reading gives false, but setting throws with a message naming the property, for
            // example "Setting the OutputEnabled is not supported by this driver".
            set => throw GetSetNotSupportedException(nameof(OutputEnabled));
        }

        /// <inheritdoc />
        /// <exception cref="NotSupportedException">Get: InputConfiguration is not supported.</exception>
        /// <exception cref="NotSupportedException">Set: InputConfiguration is not supported.</exception>
        public MeasurementInputConfiguration InputConfiguration
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Exposes the voltage range channel under the name the interface expects; it is null until
        /// InstantiateDataChannels runs.
        /// </summary>
        public DataChannel RangeDataChannel => VoltageMeasureRangeDataChannel;

        /// <inheritdoc />
        /// <exception cref="NotSupportedException">LastInputConfiguration</exception>
        public MeasurementInputConfiguration LastInputConfiguration => throw new NotSupportedException();
        
        /// <inheritdoc />
        public override bool SupportsVoltageMeasurements => true;
        
        /// <inheritdoc />
        public override bool SupportsCurrentMeasurements => true;

        /// <inheritdoc/>
        public override bool SupportsResistanceMeasurements => true;
        #endregion

        #region Source options
        /// <inheritdoc />
        public double MaxVoltage => 0;

        /// <inheritdoc />
        /// <exception cref="NotSupportedException">Setting the VoltageAmplitude is not supported by this driver</exception>
        public double VoltageAmplitude
        {
            get => 0;
            // Reads as zero amplitude; setting throws with a message naming VoltageAmplitude.
            set => throw GetSetNotSupportedException(nameof(VoltageAmplitude));
        }

        /// <summary>
        /// Range of the current measurement, sent with the same invariant-culture formatting as the
        /// voltage range and mirrored into CurrentMeasureRangeDataChannel.
        /// </summary>
        public double CurrentMeasureRange
        {
            get
            {
                ThrowIfNotConnected();
                return IsSimulated
                    ? Simulator.CurrentMeasureSimulator.Range
                    : Query($"{CurrentMeasureRangeScpi}?").ScpiConvert<double>();
            }
            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    // In the simulator, auto-ranging is switched off before a fixed range is
                    // stored, so the stored value is used as given.
                    Simulator.MeasureAutoRangeEnabled = false;
                    Simulator.CurrentMeasureSimulator.Range = value;
                    CurrentMeasureRangeDataChannel.UpdateCurrentValue(value);
                }
                else
                {
                    Write($"{CurrentMeasureRangeScpi} {value.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                    CurrentMeasureRangeDataChannel.UpdateCurrentValue(value);
                }
            }
        }

        /// <summary>
        /// Created in InstantiateDataChannels and null until then; both range setters and the
        /// dynamic periodic query write to it.
        /// </summary>
        public DataChannel CurrentMeasureRangeDataChannel { get; private set; }


        #endregion Source Options

        /// <inheritdoc />
        public VoltageSenseMode VoltageMeasureSenseMode
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.VoltageMeasureSenseMode;
                }
                var response = Query(VoltageSenseModeScpi + "?");
                // Only a reply starting with "REM" means remote; any other reply, including an
                // empty one, reads as Local.
                return response.StartsWith("REM") ? VoltageSenseMode.Remote : VoltageSenseMode.Local;
            }
            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.VoltageMeasureSenseMode = value;
                }
                else
                {
                    // Remote is sent as "REM" and every other value as "LOC", which matches the
                    // prefix test in the getter.
                    var scpiValue = value == VoltageSenseMode.Remote ? "REM" : "LOC";
                    Write(VoltageSenseModeScpi + ' ' + scpiValue);
                }
            }
        }

        /// <summary>
        /// These paths are rebuilt on each use from ModuleScpiAddress, so they follow the module
        /// address at the time of the call.
        /// </summary>
        private string MeasureFunctionScpi => ModuleScpiAddress + ":FUNC";
        private string CurrentMeasureRangeScpi => ModuleScpiAddress + ":CURR:RANG";
        private string VoltageMeasureAutoRangeEnabledScpi => ModuleScpiAddress + ":VOLT:RANG:AUTO";
        private string VoltageMeasureRangeScpi => ModuleScpiAddress + ":VOLT:RANG";
        private string VoltageSenseModeScpi => ModuleScpiAddress + ":VOLT:SMOD";

        /// <summary>
        /// Gets the M81 source measure unit settings.
        /// </summary>
        /// <value>The measure unit settings.</value>
        private M81SourceMeasureUnitSettings M81SourceMeasureUnitSettings => settingsFactory();

        /// <summary>
        /// Initializes an instance of <see cref="M81SmuMeasureDriver"/>
        /// </summary>
        /// <param name="settingsFactory">Factory that provides an instance of the settings for this driver.</param>
        /// <param name="simulatorFactory">Factory that provides an instance of the driver simulator.</param>
        /// <param name="dataFeedEngine">The data feed engine through which to communicate.</param>
        /// <param name="platformLogger">The platform logger.</param>
        public M81SmuMeasureDriver(Func<M81SourceMeasureUnitSettings> settingsFactory,
            Func<M81SourceMeasureUnitSettings, M81SourceMeasureUnitSimulator> simulatorFactory,
            IDataFeedEngine dataFeedEngine, ILoggerFacade platformLogger)
            : base(() => settingsFactory().GeneralMeasureSettings, null, DataType.Double, dataFeedEngine,
                platformLogger)
        {
            // Kept so that connect and ApplySettings read the full SMU settings. The base received
            // only GeneralMeasureSettings through the lambda above.
            this.settingsFactory = settingsFactory;
            this.simulatorFactory = simulatorFactory;
            DriverName = "M81Smu";
            Description = "PrisaDex M81 Source Measure Unit module";
            // Reports the version of the assembly that contains the runtime type of this driver.
            Version = Assembly.GetAssembly(GetType()).GetName().Version.ToString();
        }

        /// <inheritdoc />
        public override string DriverName { get; }
        
        #region Methods
         void IMeter.Configure(MeasureMode mode, double range, double resolution)
         {
             // The mode is set first; the range then goes to whichever function
             // LastMeasureFunction names. The resolution argument is not used.
             MeasureMode = mode;

             if (LastMeasureFunction == MeasureFunction.Current)
             {
                 CurrentMeasureRange = range;
             }
             else
             {
                 Range = range;
             }
         }

         /// <summary>
         /// Delegates to the IMeter implementation, so both interfaces behave the same way.
         /// </summary>
         void IM81CurrentMeasureDriver.Configure(MeasureMode mode, double range, double resolution)
         {
             ((IMeter)this).Configure(mode, range, resolution);
         }

        public void Voltage(double voltageInVolts)
        {
        }

        /// <inheritdoc />
        public override void RegisterConstantPeriodicQueries(IScpiQueryBuilder constantQueryBuilder)
        {
            base.RegisterConstantPeriodicQueries(constantQueryBuilder);
            // Every reply is parsed into LastMeasureFunction. The second callback reads
            // MeasureFunction and discards the value; only the read's side effect matters, because
            // in simulated mode that read stores the cache.
            constantQueryBuilder.RegisterQuery(MeasureFunctionScpi,
                (s) => { LastMeasureFunction = ParseMeasureFunctionResponse(s); }, () => { var _ = MeasureFunction; });
        }

        /// <inheritdoc />
        public override void RegisterDynamicPeriodicQueries(IScpiQueryBuilder dynamicQueryBuilder)
        {
            base.RegisterDynamicPeriodicQueries(dynamicQueryBuilder);
            // The measure function is checked once, when the queries are registered. If it changes
            // later, the range query stays on the old function until the queries are registered
            // again.
            if (LastMeasureFunction == MeasureFunction.Current)
            {
                dynamicQueryBuilder.RegisterQuery(CurrentMeasureRangeScpi,
                    (s) => { CurrentMeasureRangeDataChannel.UpdateCurrentValue(s.ScpiConvert<double>()); },
                    () => { CurrentMeasureRangeDataChannel.UpdateCurrentValue(CurrentMeasureRange); });
            }
            else
            {
                dynamicQueryBuilder.RegisterQuery(VoltageMeasureRangeScpi,
                    (s) => { VoltageMeasureRangeDataChannel.UpdateCurrentValue(s.ScpiConvert<double>()); },
                    () => { VoltageMeasureRangeDataChannel.UpdateCurrentValue(Range); });
            }

            // Registered for both functions, because voltage and current share the single
            // auto-range command.
            dynamicQueryBuilder.RegisterQuery(VoltageMeasureAutoRangeEnabledScpi,
                (s) => { LastMeasureAutoRangeEnabled = s.FromScpi(); }, () => { var _ = MeasureAutoRangeEnabled; });
        }

        /// <inheritdoc />
        public override void Disconnect()
        {
            // Clears only the flag. Change notification, channel deactivation and simulator
            // release happen in the Connected setter's disconnect branch.
            connected = false;
        }

        /// <inheritdoc />
        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            // No pane is built from the template; the driver only creates its data channels. Those
            // channels must exist before the Connected setter checks DataChannels.Count.
            InstantiateDataChannels();
        }

        /// <summary>
        /// The SMU's measure readings are shown in the SMU source driver's monitor pane, so this
        /// driver has no view of its own.
        /// </summary>
        protected override UserControl GetMonitorView(IMonitorPaneTemplate template) => null;

        /// <summary>
        /// Applies the settings.
        /// </summary>
        protected override void ApplySettings()
        {
            // Voltage range settings: auto-range, when enabled in the settings, replaces the fixed
            // range, so only one of the two is sent.
            void ApplyMeasureVoltageSettings()
            {
                if (M81SourceMeasureUnitSettings.ApplyVoltageMeasureRange)
                {
                    if (M81SourceMeasureUnitSettings.VoltageMeasureAutoRangeEnabled)
                    {
                        // The value here is always true, since this branch runs only when the
                        // setting is enabled.
                        MeasureAutoRangeEnabled = M81SourceMeasureUnitSettings.VoltageMeasureAutoRangeEnabled;
                    }
                    else
                    {
                        Range = M81SourceMeasureUnitSettings.VoltageMeasureRange;
                    }
                }

                // The sense mode is applied independently of the range flags and only for voltage
                // measurement.
                if (M81SourceMeasureUnitSettings.ApplyVoltageMeasureSenseMode)
                {
                    VoltageMeasureSenseMode = M81SourceMeasureUnitSettings.VoltageMeasureSenseMode;
                }
            }

            // Current range settings follow the same rule: auto-range when enabled, otherwise the
            // fixed current range.
            void ApplyMeasureCurrentSettings()
            {
                if (M81SourceMeasureUnitSettings.ApplyCurrentMeasureRange)
                {
                    if (M81SourceMeasureUnitSettings.CurrentMeasureAutoRangeEnabled)
                    {
                        MeasureAutoRangeEnabled = M81SourceMeasureUnitSettings.CurrentMeasureAutoRangeEnabled;
                    }
                    else
                    {
                        CurrentMeasureRange = M81SourceMeasureUnitSettings.CurrentMeasureRange;
                    }
                }
            }

            // Applied first, so LastMeasureFunction already holds the new function before any
            // range or mode setting runs.
            MeasureFunction = M81SourceMeasureUnitSettings.MeasureFunction;

            if (M81SourceMeasureUnitSettings.GeneralMeasureSettings.ApplyAveragingTime)
            {
                // Each general setting is sent only when its Apply flag is set; otherwise the
                // module keeps its present value.
                AveragingTime = M81SourceMeasureUnitSettings.GeneralMeasureSettings.AveragingTime;
            }

            if (M81SourceMeasureUnitSettings.GeneralMeasureSettings.ApplyMode)
            {
                MeasureMode = M81SourceMeasureUnitSettings.GeneralMeasureSettings.Mode;
            }

            // The display mode is sent only when its flag is set and the firmware is at least
            // FirmwareVersion16.
            if (M81SourceMeasureUnitSettings.GeneralMeasureSettings.ApplyPreferredDisplayMode &&
                this.FirmwareVersion >= FirmwareVersion16)
            {
                // When ApplyMode is set, MeasureMode was written just above, so both branches
                // describe the mode that is now active.
                var mode = M81SourceMeasureUnitSettings.GeneralMeasureSettings.ApplyMode
                    ? M81SourceMeasureUnitSettings.GeneralMeasureSettings.Mode
                    : MeasureMode;

                M81MeasureDisplayMode displayMode;
                switch (mode)
                {
                    case MeasureMode.Dc:
                        displayMode = M81SourceMeasureUnitSettings.GeneralMeasureSettings.PreferredDisplayMode ==
                                      M81MeasureDisplayMode.DC
                            ? M81MeasureDisplayMode.DC
                            : M81MeasureDisplayMode.DC;
                        break;
                    case MeasureMode.Ac:
                        displayMode = M81SourceMeasureUnitSettings.GeneralMeasureSettings.PreferredDisplayMode ==
                                      M81MeasureDisplayMode.TotalRMS
                            ? M81MeasureDisplayMode.TotalRMS
                            : M81MeasureDisplayMode.TotalRMS;
                        break;
                    case MeasureMode.Lia:
                        displayMode = M81SourceMeasureUnitSettings.GeneralMeasureSettings.PreferredDisplayMode ==
                                      M81MeasureDisplayMode.Rectangular
                            ? M81MeasureDisplayMode.Rectangular
                            : M81MeasureDisplayMode.Rectangular;
                        break;
                    default:
                        // Any measure mode other than Dc, Ac or Lia stops ApplySettings here. When
                        // connecting, this rolls the driver back to disconnected.
                        throw new ArgumentOutOfRangeException(
                            "Unrecognized M81 measure module measurement mode: " + mode.GetDescription() + ".");
                }

                DisplayMode = displayMode;
                // The cache is written together with the device value, so readers of
                // LastDisplayMode see it without waiting for a query.
                LastDisplayMode = displayMode;
            }

            if (M81SourceMeasureUnitSettings.GeneralMeasureSettings.ApplyReferenceSource)
            {
                ReferenceSource = M81SourceMeasureUnitSettings.GeneralMeasureSettings.ReferenceSource;
            }

            if (M81SourceMeasureUnitSettings.GeneralMeasureSettings.ApplyReferenceHarmonic)
            {
                ReferenceHarmonic = M81SourceMeasureUnitSettings.GeneralMeasureSettings.ReferenceHarmonic;
            }
            
            if (M81SourceMeasureUnitSettings.GeneralMeasureSettings.ApplyReferencePhaseShift)
            {
                // Auto-phase replaces the stored phase shift, so with UseAutoPhase the
                // ReferencePhaseShift value is not sent.
                if (M81SourceMeasureUnitSettings.GeneralMeasureSettings.UseAutoPhase)
                {
                    AutoPhase();
                }
                else
                {
                    ReferencePhaseShift =
                        M81SourceMeasureUnitSettings.GeneralMeasureSettings.ReferencePhaseShift;
                }
            }

            if (M81SourceMeasureUnitSettings.GeneralMeasureSettings.ApplyLockInTimeConstant)
            {
                LockInTimeConstant = M81SourceMeasureUnitSettings.GeneralMeasureSettings.LockInTimeConstant;
            }

            if (M81SourceMeasureUnitSettings.GeneralMeasureSettings.ApplyLockInRolloff)
            {
                LockInRolloff = M81SourceMeasureUnitSettings.GeneralMeasureSettings.LockInRolloff;
            }

            if (M81SourceMeasureUnitSettings.GeneralMeasureSettings.ApplyLockInAveragingFilterEnabled)
            {
                LockInAveragingFilterEnabled =
                    M81SourceMeasureUnitSettings.GeneralMeasureSettings.LockInAveragingFilterEnabled;

                // Reads LockInAveragingFilterEnabled back after setting it, so reference cycles
                // are applied only when the filter is enabled.
                if (LockInAveragingFilterEnabled && M81SourceMeasureUnitSettings.GeneralMeasureSettings
                        .ApplyReferenceCycles)
                {
                    ReferenceCycles =
                        M81SourceMeasureUnitSettings.GeneralMeasureSettings.ReferenceCycles;
                }
            }

            if (M81SourceMeasureUnitSettings.GeneralMeasureSettings.ApplyResistanceSource)
            {
                ResistanceSource = M81SourceMeasureUnitSettings.GeneralMeasureSettings.ResistanceSource;
            }

            if (M81SourceMeasureUnitSettings.GeneralMeasureSettings.ApplyLockInHighpassDigitalFilterEnabled)
            {
                LockInHighpassDigitalFilterEnabled =
                    M81SourceMeasureUnitSettings.GeneralMeasureSettings.LockInHighpassDigitalFilterEnabled;
            }

            // Runs last, after the measure function has been applied. Any function other than
            // Voltage, Unknown included, takes the current path.
            if (M81SourceMeasureUnitSettings.MeasureFunction == MeasureFunction.Voltage)
            {
                ApplyMeasureVoltageSettings();
            }
            else
            {
                ApplyMeasureCurrentSettings();
            }
        }

        protected override void InstantiateDataChannels()
        {
            // The base channels are created first, so the two range channels are added to the same
            // dictionary after them.
            base.InstantiateDataChannels();

            // Create range data channel
            VoltageMeasureRangeDataChannel =
                new DataChannel(Name, VoltageMeasureRangeDataChannelName, "Measure: Voltage measure range", DataType.Voltage, 1000);
            // Keyed by ChannelName, so running this method again without clearing DataChannels
            // throws on the duplicate key.
            DataChannels.Add(VoltageMeasureRangeDataChannel.ChannelName, VoltageMeasureRangeDataChannel);

            CurrentMeasureRangeDataChannel =
                new DataChannel(Name, CurrentMeasureRangeDataChannelName, "Measure: Current measure range", DataType.Current, 1000);
            DataChannels.Add(CurrentMeasureRangeDataChannel.ChannelName, CurrentMeasureRangeDataChannel);
            // Registers the whole dictionary, base channels included, with the data feed engine.
            DataFeedEngine.AddRange(DataChannels.Values);
        }

        private MeasureFunction ParseMeasureFunctionResponse(string response)
        {
            // Only the full words VOLTAGE and CURRENT are recognised, in any letter case.
            // Abbreviations or any other text return Unknown.
            if (response.Equals("VOLTAGE", StringComparison.InvariantCultureIgnoreCase))
            {
                return MeasureFunction.Voltage;
            }

            if (response.Equals("CURRENT", StringComparison.InvariantCultureIgnoreCase))
            {
                return MeasureFunction.Current;
            }

            return MeasureFunction.Unknown;
        }

        /// <summary>
        /// Callers pass the property name explicitly; the CallerMemberName default is used only
        /// when no name is given.
        /// </summary>
        private NotSupportedException GetSetNotSupportedException([System.Runtime.CompilerServices.CallerMemberName] string memberName = null)
        {
            return new NotSupportedException("Setting the " + memberName + " is not supported by this driver");
        }

        /// <summary>
        /// Returns the same dictionary the base class fills, not a copy, so changes through the
        /// interface affect the driver.
        /// </summary>
        Dictionary<string, DataChannel> IM81SmuMeasureDriver.DataChannels => DataChannels;

        /// <summary>
        /// Satisfies the module interface by forwarding the format and arguments unchanged to the
        /// inherited Query&lt;T&gt;.
        /// </summary>
        T IM81ModuleBase.Query<T>(string fmt, object[] args)
        {
            return Query<T>(fmt, args);
        }

        #endregion
    }
}
