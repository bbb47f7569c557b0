/*
 * Drives one source module of an M81 instrument by sending SCPI text commands, or by reading and
 * writing a simulator when IsSimulated is set. Connecting builds the simulator if one is needed,
 * creates the data channels unless a monitor pane already made them, and then pushes the stored
 * settings through the same public setters. Periodic query registration lets a poller feed the
 * Last… cache properties and the data channels. Getters also refresh those caches when they are
 * read. Derived drivers supply the units, the support flags, the monitor view and the SCPI type
 * parameter. Any property that writes to a data channel needs InstantiateDataChannels to have run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Controls;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;

namespace PrisaDex.Sources
{
    [Scriptable]
    public abstract class M81SourceDriverBase : M81ModuleBase, IM81SourceDriverBase
    {
        /// <summary>
        /// These names also serve as the keys under which InstantiateDataChannels adds each channel
        /// to DataChannels.
        /// </summary>
        public const string FrequencyDataChannelName = "Frequency";
        public const string PhaseDataChannelName = "Phase";
        public const string ShapeDataChannelName = "Shape";
        public const string AcValueModeDataChannelName = "AC Value Mode";

        /// <summary>
        /// Milliseconds. Each data channel gets this as its refresh interval, and
        /// DisconnectCallback waits at most this long on refreshResetEvent.
        /// </summary>
        protected const int DataChannelRefreshInterval = 1000;

        private const string NotSupportedMessage = "This function is not supported on this M81 source module.";

        /// <summary>
        /// GetDefaultSettings calls this factory. The simulator factory below receives the current
        /// settings each time a simulated connect takes place.
        /// </summary>
        private readonly Func<M81SourceSettingsBase> settingsFactory;
        private readonly Func<M81SourceSettingsBase, M81SourceSimulatorBase> simulatorFactory;
        private readonly ILoggerFacade platformLogger;
        /// <summary>
        /// DisconnectCallback waits on this event before it reports that the disconnect is
        /// complete.
        /// </summary>
        private readonly ManualResetEventSlim refreshResetEvent;

        /// <summary>
        /// This field holds the mode locally only. The SourceMode setter sends nothing to the
        /// instrument.
        /// </summary>
        private SourceMode mode;
        /// <summary>
        /// Holds the status flags from the last register value that UpdateOperationCondition
        /// accepted. VoltageLimit and CurrentLimit bit-test it without contacting the instrument.
        /// </summary>
        private M81SourceOperationStatus cachedOperationCondition;

        /// <summary>
        /// These fields back the Last… properties. Explicit getter reads and periodic query
        /// callbacks fill them, so they can lag the instrument until the next read or poll.
        /// </summary>
        private SourceChannel lastSyncSource;
        private bool lastSyncEnabled;
        private bool lastOutputEnabled;
        private double lastDcOffset;
        private AcValueMode lastAcValueMode;
        private SourceShape lastShape;

        /// <summary>
        /// The two support flags decide whether the limit properties throw NotSupportedException,
        /// and whether ApplySettings touches those limits at all.
        /// </summary>
        protected abstract bool ModuleSupportsOutputLimit { get; }

        protected abstract bool ModuleSupportsProtectionLimit { get; }

        protected abstract string SourceUnits { get; }

        /// <summary>
        /// AddToMonitorPane calls this only after InstantiateDataChannels, so the channel
        /// properties are already set when it runs.
        /// </summary>
        protected abstract UserControl GetMonitorView(IMonitorPaneTemplate template);

        /// <summary>
        /// The SourceMode setter asks this before it accepts a mode, and throws
        /// NotSupportedException on false.
        /// </summary>
        protected abstract bool InstrumentSupportsSourceMode(SourceMode mode);

        /// <summary>
        /// The constructor stores the factories and the logger and creates the refresh event
        /// already signalled. It also registers DisconnectCallback, passing 750 through to the base
        /// unchanged.
        /// </summary>
        protected M81SourceDriverBase(
            Func<M81SourceSettingsBase> settingsFactory,
            Func<M81SourceSettingsBase, M81SourceSimulatorBase> simulatorFactory,
            IDataFeedEngine dataFeedEngine,
            ILoggerFacade platformLogger)
        {
            this.settingsFactory = settingsFactory;
            this.simulatorFactory = simulatorFactory;
            DataFeedEngine = dataFeedEngine;
            this.platformLogger = platformLogger;
            // The version comes from the assembly of the runtime type, so a driver derived in
            // another assembly reports that assembly's version.
            Version = Assembly.GetAssembly(GetType()).GetName().Version.ToString();
            CancellationTokenSource = null;
            // The event starts signalled, so a Wait on it returns at once for as long as it stays
            // set.
            refreshResetEvent = new ManualResetEventSlim(true);
            RegisterDisconnectCallback(DisconnectCallback, 750);
        }

        #region IDriver Interface

        public override bool Connected
        {
            get => base.Connected;
            // Setting the value it already has does nothing, so a repeat assignment does not log
            // twice, rebuild the simulator or re-apply settings.
            set
            {
                if (Connected == value)
                {
                    return;
                }

                base.Connected = value;

                if (Connected)
                {
                    Log("Connected", Category.Info);
                    // The simulator must exist before ApplySettings, because every setter it calls
                    // routes to Simulator when IsSimulated is true.
                    if (IsSimulated)
                    {
                        Simulator = simulatorFactory(M81Settings);
                    }
                    // The monitor pane makes the data channels; a device connected without one gets them here.
                    if (DataChannels.Count == 0) InstantiateDataChannels();
                    // ApplySettings needs the data channels: the Shape, Frequency and AcValueMode
                    // setters write into them.
                    try
                    {
                        ApplySettings();
                    }
                    catch
                    {
                        // A setting that fails leaves the module disconnected again.
                        Connected = false;
                        // Assigning false re-enters this setter and runs the disconnect branch
                        // (log, channels inactive, simulator dropped). The original exception then
                        // reaches the caller.
                        throw;
                    }
                    // Reached only after every enabled setting has been written without error.
                    OnConnectedComplete();
                }
                else
                {
                    Log("Disconnected", Category.Info);
                    // Dropping the simulator means the next simulated connect builds a fresh one
                    // from the settings current at that moment.
                    SetDataChannelsInactive();
                    Simulator = null;
                }
            }
        }

        #endregion

        /// <summary>
        /// True when the VoltageLimit bit was set in the last register value accepted while
        /// connected. This getter does no I/O.
        /// </summary>
        [Scriptable]
        public bool VoltageLimit => (cachedOperationCondition & M81SourceOperationStatus.VoltageLimit) != 0;

        [Scriptable]
        public bool CurrentLimit => (cachedOperationCondition & M81SourceOperationStatus.CurrentLimit) != 0;

        /// <summary>
        /// For example, with SourceTypeScpiParameter "VOLT" this gives ModuleScpiAddress followed
        /// by ":VOLT".
        /// </summary>
        public string ModuleTypeScpiAddress => ModuleScpiAddress + ":" + SourceTypeScpiParameter;

        [Scriptable]
        public M81SourceOperationStatus OperationStatus
        {
            // While disconnected, UpdateOperationCondition ignores the raw value, so this getter
            // returns the flags cached before the disconnect.
            get
            {
                // Force an update because accessing a property like the Voltage Limit only resets the
                // cached value - it doesn't check the instrument
                UpdateOperationCondition(OperationStatusRaw);
                return cachedOperationCondition;
            }
        }

        [Scriptable]
        public bool IsAcSupported { get; set; }

        #region SourceMode

        [Scriptable]
        public bool OutputEnabled
        {
            // Each explicit read also refreshes LastOutputEnabled, so the cached value follows
            // reads as well as polls.
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return LastOutputEnabled = Simulator.OutputEnabled;
                }

                bool enabled = ScpiUtilities.FromScpi(Query(OutputEnabledScpi + "?"));
                LastOutputEnabled = enabled;
                return enabled;
            }
            // The setter leaves LastOutputEnabled alone. The cache only changes on the next read
            // or periodic poll.
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.OutputEnabled = value;
                    RaisePropertyChanged(nameof(OutputEnabled));
                    return;
                }

                var b = ScpiUtilities.ToScpi(value);
                Write(OutputEnabledScpi + " " + b);
                RaisePropertyChanged(nameof(OutputEnabled));
            }
        }

        public bool LastOutputEnabled
        {
            get => lastOutputEnabled;
            private set => SetProperty(ref lastOutputEnabled, value);
        }

        [Scriptable]
        public virtual SourceMode SourceMode
        {
            get => mode;
            // Accepting a mode clears the data channel values on every assignment, even when the
            // value equals the current mode. Nothing is written to the instrument.
            set
            {
                if (InstrumentSupportsSourceMode(value))
                {
                    mode = value;
                    ClearDataChannelValues();
                    RaisePropertyChanged(nameof(SourceMode));
                }
                else
                {
                    throw new NotSupportedException(NotSupportedMessage);
                }
            }
        }

        /// <summary>
        /// A read-only alias that always returns the same value as SourceMode.
        /// </summary>
        [Scriptable]
        public SourceMode ExcitationMode => SourceMode;

        [Scriptable]
        public SourceShape Shape
        {
            // The hardware path answers sine as "SINUSOID", which ParseShapeResponse maps to Sine.
            // Other replies go through ScpiUtilities.
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.Shape;
                }

                var response = Query<string>(ShapeScpi + "?");
                return ParseShapeResponse(response);
            }
            set
            {
                ThrowIfNotConnected();

                // A sine request is refused before anything is written when AC is unsupported.
                // Square always passes this check.
                if (value == SourceShape.Sine)
                {
                    ThrowIfAcNotSupported();
                }

                if (IsSimulated)
                {
                    Simulator.Shape = value;
                }
                else
                {
                    // Sine is sent as "SIN". Every other shape uses ScpiUtilities.ToScpi.
                    var b = value == SourceShape.Sine ? "SIN" : ScpiUtilities.ToScpi(value);
                    Write(ShapeScpi + " " + b);
                }

                // This is only reached when the write did not throw. A failed write leaves
                // LastShape and the shape channel at their previous values.
                LastShape = value;
            }
        }

        /// <summary>
        /// A new list is built on every access, so callers may change it freely. Only Square and
        /// Sine are offered.
        /// </summary>
        public List<SourceShape> AvailableSourceShapes => new List<SourceShape>
        {
            SourceShape.Square,
            SourceShape.Sine
        };

        public SourceShape LastShape
        {
            get => lastShape;
            set
            {
                SetProperty(ref lastShape, value);
                // ShapeDataChannel exists only after InstantiateDataChannels, which
                // AddToMonitorPane calls, or connecting when no monitor pane made the channels.
                ShapeDataChannel.UpdateCurrentValue(value);
            }
        }

        [Scriptable]
        public AcValueMode AcValueMode
        {
            // Both paths store the result in LastAcValueMode, which also pushes its description
            // text into the AC mode data channel.
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    LastAcValueMode = Simulator.AcValueMode;
                    return LastAcValueMode;
                }

                var response = Query<string>(AcValueModeScpi + "?");
                AcValueMode value = ParseAcValueMode(response);
                LastAcValueMode = value;
                return value;
            }
            set
            {
                // The AC check runs for Peak as well as Rms, so either value throws on an
                // instrument without AC support.
                ThrowIfNotConnected();
                ThrowIfAcNotSupported();
                if (IsSimulated)
                {
                    Simulator.AcValueMode = value;
                }
                else
                {
                    var b = AcValueModeToScpi(value);
                    Write(AcValueModeScpi + " " + b);
                }

                RaisePropertyChanged(nameof(AcValueMode));
                LastAcValueMode = value;
            }
        }

        /// <summary>
        /// The setter requires AcValueModeDataChannel to exist, which includes the times the
        /// AcValueMode getter or the dynamic poll set it.
        /// </summary>
        public AcValueMode LastAcValueMode
        {
            get => lastAcValueMode;
            private set
            {
                SetProperty(ref lastAcValueMode, value);
                // The channel is string-typed, so it receives the enum's description rather than
                // the enum value.
                AcValueModeDataChannel.UpdateCurrentValue(value.GetDescription());
            }
        }

        [Scriptable]
        public double Frequency
        {
            // Unlike the sync getters, this read updates neither a cache nor the frequency data
            // channel.
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.Frequency;
                }

                return Query<double>(FrequencyScpi + "?");
            }
            set
            {
                ThrowIfNotConnected();

                // The channel takes the requested value before the write happens, so it holds that
                // value even if the write then throws.
                FrequencyDataChannel.UpdateCurrentValue(value);

                if (IsSimulated)
                {
                    Simulator.Frequency = value;
                }
                else
                {
                    // Invariant formatting keeps the decimal point culture-free: 1.5 is sent as
                    // "1.5", never "1,5".
                    Write(FormattableString.Invariant($"{FrequencyScpi} {value}"));
                }
            }
        }

        [Scriptable]
        public bool SyncEnabled
        {
            // Both paths write the result into LastSyncEnabled before returning it.
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return LastSyncEnabled = Simulator.SyncEnabled;
                }

                string response = Query(SyncEnabledScpi + "?");
                return LastSyncEnabled = ScpiUtilities.FromScpi(response);
            }
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.SyncEnabled = value;
                    RaisePropertyChanged(nameof(SyncEnabled));
                }
                else
                {
                    var b = ScpiUtilities.ToScpi(value);
                    Write(SyncEnabledScpi + " " + b);
                    RaisePropertyChanged(nameof(SyncEnabled));
                }
            }
        }

        public bool LastSyncEnabled
        {
            get => lastSyncEnabled;
            private set => SetProperty(ref lastSyncEnabled, value);
        }

        [Scriptable]
        public SourceChannel SyncSource
        {
            // The reply is parsed into a SourceChannel, stored in LastSyncSource and returned.
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return LastSyncSource = Simulator.SyncSource;
                }

                var s = Query<string>(SyncSourceScpi + "?");
                return LastSyncSource = ScpiUtilities.FromScpi<SourceChannel>(s);
            }
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.SyncSource = value;
                    RaisePropertyChanged(nameof(SyncSource));
                }
                else
                {
                    var b = ScpiUtilities.ToScpi(value);
                    Write(SyncSourceScpi + " " + b);
                    RaisePropertyChanged(nameof(SyncSource));
                }
            }
        }

        public SourceChannel LastSyncSource
        {
            get => lastSyncSource;
            private set => SetProperty(ref lastSyncSource, value);
        }

        [Scriptable]
        public double Phase
        {
            // Like Frequency, this read leaves the phase data channel and all caches untouched.
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.Phase;
                }

                return Query<double>(PhaseScpi + "?");
            }
            set
            {
                ThrowIfNotConnected();
                // As with Frequency, the phase channel is updated before the write and keeps that
                // value if the write fails.
                PhaseDataChannel.UpdateCurrentValue(value);

                if (IsSimulated)
                {
                    Simulator.Phase = value;
                }
                else
                {
                    Write(FormattableString.Invariant($"{PhaseScpi} {value}"));
                }
            }
        }

        /// <summary>
        /// A plain alias for Phase in both directions, so it also updates PhaseDataChannel when
        /// set.
        /// </summary>
        [Scriptable]
        public double SyncPhaseShift
        {
            get => Phase;
            set => Phase = value;
        }

        #endregion

        #region Protection Limit

        [Scriptable]
        public virtual double OutputLimitHigh
        {
            // Order of checks: module support first (this throws even when disconnected), then
            // connection, then the simulator. The version check applies only on the hardware path.
            get
            {
                if (!ModuleSupportsOutputLimit)
                {
                    throw new NotSupportedException("OutputLimitHigh is not supported on the " + DriverName);
                }

                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.OutputLimitHigh;
                }

                // Instruments whose version is below this threshold get an exception from the base
                // check instead of a query.
                ThrowIfVersionLess(2022021701, nameof(OutputLimitHigh));

                // Limits use the module's own type parameter. For example, "VOLT" queries
                // ":VOLT:LIM:HIGH?" under the module address.
                return Query<double>(ModuleScpiAddress + ":" + SourceTypeScpiParameter + ":LIM:HIGH?");
            }
            set
            {
                if (!ModuleSupportsOutputLimit)
                {
                    throw new NotSupportedException("OutputLimitHigh is not supported on the " + DriverName);
                }

                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.OutputLimitHigh = value;
                    return;
                }

                ThrowIfVersionLess(2022021701, nameof(OutputLimitHigh));

                Write(FormattableString.Invariant($"{ModuleScpiAddress}:{SourceTypeScpiParameter}:LIM:HIGH {value}"));
            }
        }

        [Scriptable]
        public virtual double OutputLimitLow
        {
            // Same check order as OutputLimitHigh, with the query ending in ":LIM:LOW?".
            get
            {
                if (!ModuleSupportsOutputLimit)
                {
                    throw new NotSupportedException("OutputLimitLow is not supported on the " + DriverName);
                }

                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.OutputLimitLow;
                }

                ThrowIfVersionLess(2022021701, nameof(OutputLimitLow));

                return Query<double>(ModuleScpiAddress + ":" + SourceTypeScpiParameter + ":LIM:LOW?");
            }
            set
            {
                if (!ModuleSupportsOutputLimit)
                {
                    throw new NotSupportedException("OutputLimitLow is not supported on the " + DriverName);
                }

                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.OutputLimitLow = value;
                    return;
                }

                ThrowIfVersionLess(2022021701, nameof(OutputLimitLow));

                Write(FormattableString.Invariant($"{ModuleScpiAddress}:{SourceTypeScpiParameter}:LIM:LOW {value}"));
            }
        }

        [Scriptable]
        public virtual double ProtectionLimitHigh
        {
            // Protection limits use the opposite type parameter. A "VOLT" source therefore reads
            // ":CURR:PROT:HIGH?" under its module address.
            get
            {
                if (!ModuleSupportsProtectionLimit)
                {
                    throw new NotSupportedException("ProtectionLimitHigh is not supported on the " + DriverName);
                }

                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.ProtectionLimitHigh;
                }

                // Protection commands use a different version threshold from the output limits
                // above.
                ThrowIfVersionLess(2023013100, nameof(ProtectionLimitHigh));

                return Query<double>(ModuleScpiAddress + ":" + OppositeSourceTypeScpiParameter + ":PROT:HIGH?");
            }
            set
            {
                if (!ModuleSupportsProtectionLimit)
                {
                    throw new NotSupportedException("ProtectionLimitHigh is not supported on the " + DriverName);
                }

                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.ProtectionLimitHigh = value;
                    return;
                }

                ThrowIfVersionLess(2023013100, nameof(ProtectionLimitHigh));

                Write(FormattableString.Invariant($"{ModuleScpiAddress}:{OppositeSourceTypeScpiParameter}:PROT:HIGH {value}"));
            }
        }

        [Scriptable]
        public virtual double ProtectionLimitLow
        {
            // Same pattern as ProtectionLimitHigh, ending in ":PROT:LOW?".
            get
            {
                if (!ModuleSupportsProtectionLimit)
                {
                    throw new NotSupportedException("ProtectionLimitLow is not supported on the " + DriverName);
                }

                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.ProtectionLimitLow;
                }

                ThrowIfVersionLess(2023013100, nameof(ProtectionLimitLow));

                return Query<double>(ModuleScpiAddress + ":" + OppositeSourceTypeScpiParameter + ":PROT:LOW?");
            }
            set
            {
                if (!ModuleSupportsProtectionLimit)
                {
                    throw new NotSupportedException("ProtectionLimitLow is not supported on the " + DriverName);
                }

                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.ProtectionLimitLow = value;
                    return;
                }

                ThrowIfVersionLess(2023013100, nameof(ProtectionLimitLow));

                Write(FormattableString.Invariant($"{ModuleScpiAddress}:{OppositeSourceTypeScpiParameter}:PROT:LOW {value}"));
            }
        }

        [Scriptable]
        public virtual bool ProtectionLimitTripped
        {
            // Read-only. The trip query's reply is parsed as a SCPI boolean.
            get
            {
                if (!ModuleSupportsProtectionLimit)
                {
                    throw new NotSupportedException("ProtectionLimitTripped is not supported on the " + DriverName);
                }

                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.ProtectionLimitTripped;
                }

                ThrowIfVersionLess(2023013100, nameof(ProtectionLimitTripped));

                string response = Query(ModuleScpiAddress + ":" + OppositeSourceTypeScpiParameter + ":PROT:TRIP?");

                return ScpiUtilities.FromScpi(response);
            }
        }

        #endregion

        /// <summary>
        /// These four channel properties stay null until InstantiateDataChannels runs, from
        /// AddToMonitorPane or from connecting.
        /// </summary>
        public DataChannel AcValueModeDataChannel { get; private set; }

        public DataChannel FrequencyDataChannel { get; private set; }

        public DataChannel PhaseDataChannel { get; private set; }

        public DataChannel ShapeDataChannel { get; private set; }

        [Scriptable]
        public double Duty
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.Duty;
                }

                // The duty cycle command hangs off the module address directly, not under the
                // voltage/current type parameter.
                return Query<double>(ModuleScpiAddress + ":DCYC?");
            }
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.Duty = value;
                }
                else
                {
                    Write(FormattableString.Invariant($"{ModuleScpiAddress}:DCYC {value}"));
                }
            }
        }

        /// <summary>
        /// Supplied at construction and exposed to derived drivers.
        /// </summary>
        protected IDataFeedEngine DataFeedEngine { get; }

        /// <summary>
        /// On the hardware path, both the getter and the setter first query Shape from the
        /// instrument to pick the command. That costs one extra round trip per access.
        /// </summary>
        protected double Amplitude
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.Amplitude;
                }

                // For example, with Shape Sine and LastAcValueMode Rms this queries
                // ":VOLT:LEV:AMPL:RMS?" under the module address, for a "VOLT" source.
                var scpiCommand = GetAmplitudeScpi(Shape);
                return Query<double>(scpiCommand + "?");
            }
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.Amplitude = value;
                    return;
                }

                var scpiCommand = GetAmplitudeScpi(Shape);
                Write(FormattableString.Invariant($"{scpiCommand} {value}"));
            }
        }

        /// <summary>
        /// Both read paths go through LastDcOffset, so a changed value also runs
        /// DcOffsetPeriodicUpdate.
        /// </summary>
        protected double DcOffset
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return LastDcOffset = Simulator.DcOffset;
                }

                return LastDcOffset = Query<double>(DcOffsetScpi + "?");
            }
            // Writing leaves LastDcOffset untouched. The cache changes on the next read or poll.
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.DcOffset = value;
                }
                else
                {
                    Write(FormattableString.Invariant($"{DcOffsetScpi} {value}"));
                }
            }
        }

        protected double LastDcOffset
        {
            get => lastDcOffset;
            private set
            {
                // The hook runs only when SetProperty reports a change, so polling the same offset
                // repeatedly does not call it again.
                if (SetProperty(ref lastDcOffset, value))
                {
                    DcOffsetPeriodicUpdate();
                }
            }
        }

        /// <summary>
        /// Derived drivers set this to the type token used in the offset, amplitude, limit and
        /// auto-range commands.
        /// </summary>
        protected virtual string SourceTypeScpiParameter { get; set; }

        /// <summary>
        /// "VOLT" maps to "CURR". Any other value, including "CURR" or null, maps to "VOLT".
        /// </summary>
        protected virtual string OppositeSourceTypeScpiParameter =>
            SourceTypeScpiParameter == "VOLT" ? "CURR" : "VOLT";

        protected CancellationTokenSource CancellationTokenSource { get; }

        /// <summary>
        /// Reads and writes the base SimulatorBase through a cast. It is null when not simulated or
        /// after a disconnect.
        /// </summary>
        protected M81SourceSimulatorBase Simulator
        {
            get => (M81SourceSimulatorBase)SimulatorBase;
            set => SimulatorBase = value;
        }

        protected override string ModuleTypeScpi => "SOUR";

        /// <summary>
        /// Built from ModuleNumber rather than ModuleScpiAddress. For example, module 2 with "CURR"
        /// gives "SOUR2:CURR:RANG:AUTO".
        /// </summary>
        protected string AutoRangeScpi => $"SOUR{ModuleNumber}:{SourceTypeScpiParameter}:RANG:AUTO";

        /// <summary>
        /// These are command paths without a suffix. Getters append "?" for queries, and setters
        /// append a space and the value.
        /// </summary>
        private string OutputEnabledScpi => ModuleScpiAddress + ":STAT";

        private string SyncEnabledScpi => ModuleScpiAddress + ":SYNC:STAT";

        private string SyncSourceScpi => ModuleScpiAddress + ":SYNC:SOUR";

        private string FrequencyScpi => ModuleScpiAddress + ":FREQ";

        private string PhaseScpi => ModuleScpiAddress + ":SYNC:PHAS";

        private string ShapeScpi => ModuleScpiAddress + ":FUNC:SHAP";

        private string DcOffsetScpi => ModuleScpiAddress + ":" + SourceTypeScpiParameter + ":LEV:OFFS";

        private string AcValueModeScpi => ModuleScpiAddress + ":DISP:AMPL";

        /// <summary>
        /// A hard cast, so Settings must be an M81SourceSettingsBase or an InvalidCastException is
        /// thrown.
        /// </summary>
        private M81SourceSettingsBase M81Settings => (M81SourceSettingsBase)Settings;

        /// <summary>
        /// The description text is fixed when this operation is created. DoFinishOperations reads
        /// the settings again when it actually runs.
        /// </summary>
        public override InstrumentFinishOperation GetFinishOperation() =>
            new InstrumentFinishOperation(GetFinishOperationDescription(), DoFinishOperations)
            {
                InstrumentName = Name,
                IsEnabled = true
            };

        #region Over-the-top Commands

        /// <summary>
        /// Source and phase are written before enabling, so sync only switches on once its source
        /// and phase are in place.
        /// </summary>
        [Scriptable]
        public void ConfigureSync(SourceChannel syncSource, double syncPhaseShift, bool syncEnabled = true)
        {
            SyncSource = syncSource;
            // Routed through Phase, so this also updates the phase data channel.
            SyncPhaseShift = syncPhaseShift;
            SyncEnabled = syncEnabled;
        }

        [Scriptable]
        public void Abort()
        {
            CancellationTokenSource?.Cancel();
        }

        #endregion

        public override void Initialize()
        {
        }

        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
        }

        public override void CancelLongRunningProcesses()
        {
            CancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// The factory runs on every call, so each caller gets whatever object it returns.
        /// </summary>
        public override DeviceSettings GetDefaultSettings() => settingsFactory();

        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            // The template is created and then fetched by id, so the header and view can be filled
            // in.
            var id = templateService.AddTemplate(this);
            var template = templateService.GetTemplate(id);

            // Creating the channels here is why the Connected setter skips InstantiateDataChannels
            // when DataChannels is not empty.
            InstantiateDataChannels();

            var sourceType = (M81SourceSettingsBase)Settings;
            // For example, signature X and name Src give a header of X ("Src").
            template.Header = sourceType.InstrumentSignature + $" (\"{Name}\")";
            template.EmbeddedView = GetMonitorView(template);

            template.ValueVisible = true;
            template.StatusVisible = true;
            template.ConnectionSwitchEnabled = true;
        }

        public override void UpdateOperationCondition(int conditionRegister)
        {
            // Values are ignored while disconnected or when unchanged, so change notifications
            // fire only on a real change of the register.
            if (!Connected || cachedOperationCondition == (M81SourceOperationStatus)conditionRegister)
            {
                return;
            }

            // The raw integer is cast straight to the flags enum, so its bits are tested as it is.
            cachedOperationCondition = (M81SourceOperationStatus)conditionRegister;
            // Only the two limit properties are notified. OperationStatus is not raised here.
            RaisePropertyChanged(nameof(VoltageLimit));
            RaisePropertyChanged(nameof(CurrentLimit));
        }

        /// <summary>
        /// Each registration pairs a command with two delegates: one parses a polled reply, the
        /// other reads the value through the property getter instead.
        /// </summary>
        public override void RegisterConstantPeriodicQueries(IScpiQueryBuilder constantQueryBuilder)
        {
            // Output enabled
            constantQueryBuilder.RegisterQuery(OutputEnabledScpi,
                s => { LastOutputEnabled = ScpiUtilities.FromScpi(s); },
                () => { LastOutputEnabled = OutputEnabled; });

            // Sync enabled
            constantQueryBuilder.RegisterQuery(SyncEnabledScpi,
                s => { LastSyncEnabled = ScpiUtilities.FromScpi(s); },
                () => { LastSyncEnabled = SyncEnabled; });

            // DC offset
            constantQueryBuilder.RegisterQuery(DcOffsetScpi,
                s => { LastDcOffset = ScpiUtilities.ScpiConvert<double>(s); },
                () => { LastDcOffset = DcOffset; });

            // Sync source
            constantQueryBuilder.RegisterQuery(SyncSourceScpi,
                s => { LastSyncSource = ScpiUtilities.FromScpi<SourceChannel>(s); },
                () => { LastSyncSource = SyncSource; });

            // Set these dirty to force an update
            LastSyncSource = LastSyncSource == SourceChannel.S1 ? SourceChannel.Rin : SourceChannel.S1;
            // These assignments push each cached value away from anything the first poll could
            // return, so the first real response differs and raises a change notification; the
            // sync source flips between S1 and Rin, and the sync flag is inverted.
            LastSyncEnabled = !lastSyncEnabled;
            // The cache moves to -100 unless it already holds -100, and that change runs
            // DcOffsetPeriodicUpdate at once.
            LastDcOffset = -100;

            // Frequency
            constantQueryBuilder.RegisterQuery(FrequencyScpi,
                s => { FrequencyDataChannel.UpdateCurrentValue(ScpiUtilities.ScpiConvert<double>(s)); },
                () => { FrequencyDataChannel.UpdateCurrentValue(Frequency); });

            // Sync phase
            constantQueryBuilder.RegisterQuery(PhaseScpi,
                s => { PhaseDataChannel.UpdateCurrentValue(ScpiUtilities.ScpiConvert<double>(s)); },
                () => { PhaseDataChannel.UpdateCurrentValue(Phase); });

            // Shape
            constantQueryBuilder.RegisterQuery(ShapeScpi,
                s => { LastShape = ParseShapeResponse(s); },
                () => { LastShape = Shape; });
        }

        /// <summary>
        /// The AC mode query is added only if LastShape is Sine at the moment of registration.
        /// Later shape changes do not add or remove it here.
        /// </summary>
        public override void RegisterDynamicPeriodicQueries(IScpiQueryBuilder dynamicQueryBuilder)
        {
            // AC value mode
            if (LastShape == SourceShape.Sine)
            {
                dynamicQueryBuilder.RegisterQuery(AcValueModeScpi,
                    s => { LastAcValueMode = ParseAcValueMode(s); },
                    () => { _ = AcValueMode; });
            }
        }

        /// <summary>
        /// An empty hook, called whenever LastDcOffset changes. Derived drivers can react to new
        /// offsets here.
        /// </summary>
        protected virtual void DcOffsetPeriodicUpdate()
        {
            // No implementation in the base class
        }

        /// <summary>
        /// Each value is written only when its Apply flag is set, through the public setters. A
        /// setter that throws therefore stops the remaining steps.
        /// </summary>
        protected virtual void ApplySettings()
        {
            var settings = M81Settings;

            if (settings.ApplyDuty)
            {
                Duty = settings.Duty;
            }

            // Shape and AC value mode come before Amplitude, because GetAmplitudeScpi selects PEAK
            // or RMS from the shape and LastAcValueMode.
            if (settings.ApplyShape)
            {
                // A Sine shape on an instrument without AC support throws here, which makes the
                // Connected setter disconnect again.
                Shape = settings.Shape;
            }

            if (settings.ApplyAcValueMode)
            {
                AcValueMode = settings.AcValueMode;
            }

            if (settings.ApplyFrequency)
            {
                Frequency = settings.Frequency;
            }

            if (settings.ApplySyncEnabled)
            {
                SyncEnabled = settings.SyncEnabled;
            }

            if (settings.ApplySyncSource)
            {
                SyncSource = settings.SyncSource;
            }

            if (settings.ApplySyncPhaseShift)
            {
                SyncPhaseShift = settings.SyncPhaseShift;
            }

            if (settings.ApplyAmplitude)
            {
                Amplitude = settings.Amplitude;
            }

            if (settings.ApplyDcOffset)
            {
                DcOffset = settings.DcOffset;
            }

            // Limits are skipped on modules that lack them, rather than letting their setters
            // throw NotSupportedException.
            if (ModuleSupportsOutputLimit && settings.ApplyOutputLimitHigh)
            {
                OutputLimitHigh = settings.OutputLimitHigh;
            }

            if (ModuleSupportsOutputLimit && settings.ApplyOutputLimitLow)
            {
                OutputLimitLow = settings.OutputLimitLow;
            }

            if (ModuleSupportsProtectionLimit && settings.ApplyProtectionLimitHigh)
            {
                ProtectionLimitHigh = settings.ProtectionLimitHigh;
            }

            if (ModuleSupportsProtectionLimit && settings.ApplyProtectionLimitLow)
            {
                ProtectionLimitLow = settings.ProtectionLimitLow;
            }
        }

        /// <summary>
        /// For example, a Square shape on a "CURR" source gives ":CURR:LEV:AMPL:PEAK" under the
        /// module address.
        /// </summary>
        protected string GetAmplitudeScpi(SourceShape shape)
        {
            var rmsOrPeak = GetRmsOrPeakScpi(shape);
            return ModuleScpiAddress + ":" + SourceTypeScpiParameter + ":LEV:AMPL:" + rmsOrPeak;
        }

        protected string GetRmsOrPeakScpi(SourceShape shape)
        {
            // RMS is used only for Sine together with cached Rms mode. Square with either mode,
            // and Sine with Peak, all give PEAK.
            if (shape != SourceShape.Sine || LastAcValueMode != AcValueMode.Rms)
            {
                return "PEAK";
            }

            return "RMS";
        }

        protected void Log(string message, Category category)
        {
            // The message is prefixed with the driver and instance names, as in "DriverName
            // (Name):  message", with two spaces before the text.
            platformLogger.Log($"{DriverName} ({Name}):  {message}", category, Priority.None);
        }

        protected void ThrowIfAcNotSupported()
        {
            if (!IsAcSupported)
            {
                throw new InvalidOperationException("Instrument does not support AC operations");
            }
        }

        /// <summary>
        /// The match on "SINUSOID" ignores case. Any other reply is left to ScpiUtilities.FromScpi.
        /// </summary>
        private SourceShape ParseShapeResponse(string response) =>
            response.Equals("SINUSOID", StringComparison.InvariantCultureIgnoreCase)
                ? SourceShape.Sine
                : ScpiUtilities.FromScpi<SourceShape>(response);

        private AcValueMode ParseAcValueMode(string response)
        {
            // The match is exact and case-sensitive. A reply such as "rms" or one with trailing
            // whitespace throws ArgumentException.
            switch (response)
            {
                case "PEAK":
                    return AcValueMode.Peak;
                case "RMS":
                    return AcValueMode.Rms;
                default:
                    throw new ArgumentException($"Unexpected AcValueMode '{response}'");
            }
        }

        private string AcValueModeToScpi(AcValueMode acValueMode)
        {
            // This is the inverse of ParseAcValueMode. An enum value outside Peak and Rms throws.
            switch (acValueMode)
            {
                case AcValueMode.Peak:
                    return "PEAK";
                case AcValueMode.Rms:
                    return "RMS";
                default:
                    throw new ArgumentException($"Unexpected AcValueMode '{acValueMode}'");
            }
        }

        /// <summary>
        /// Creates the frequency and phase channels as Double and the shape and AC mode channels as
        /// String. Each channel is keyed in DataChannels by its ChannelName.
        /// </summary>
        protected virtual void InstantiateDataChannels()
        {
            FrequencyDataChannel = new DataChannel(Name, FrequencyDataChannelName, "Source: Frequency", DataType.Double, DataChannelRefreshInterval);
            DataChannels.Add(FrequencyDataChannel.ChannelName, FrequencyDataChannel);
            PhaseDataChannel = new DataChannel(Name, PhaseDataChannelName, "Source: Phase", DataType.Double, DataChannelRefreshInterval);
            DataChannels.Add(PhaseDataChannel.ChannelName, PhaseDataChannel);
            ShapeDataChannel = new DataChannel(Name, ShapeDataChannelName, "Source: Shape", DataType.String, DataChannelRefreshInterval);
            DataChannels.Add(ShapeDataChannel.ChannelName, ShapeDataChannel);
            AcValueModeDataChannel = new DataChannel(Name, AcValueModeDataChannelName, "Source: AC mode", DataType.String, DataChannelRefreshInterval);
            DataChannels.Add(AcValueModeDataChannel.ChannelName, AcValueModeDataChannel);
        }

        protected virtual void DoFinishOperations(CancellationToken cancellationToken)
        {
            // Amplitude is set before the output state, so the finish level is in place before any
            // output switch. Each step runs only when its flag is set.
            if (M81Settings.ApplyAmplitudeAtFinish)
            {
                Amplitude = M81Settings.AmplitudeAtFinish;
            }

            if (M81Settings.ApplyOutputEnabledAtFinish)
            {
                OutputEnabled = M81Settings.OutputEnabledAtFinish;
            }
        }

        protected virtual string GetFinishOperationDescription()
        {
            // The text is built from the two finish flags. For example, with amplitude 0 and
            // output off it reads "Go to 0 <units>, Turn off output".
            var description = string.Empty;

            if (M81Settings.ApplyAmplitudeAtFinish)
            {
                description += $"Go to {M81Settings.AmplitudeAtFinish} {SourceUnits}";
            }

            if (M81Settings.ApplyOutputEnabledAtFinish)
            {
                if (!string.IsNullOrEmpty(description))
                {
                    description += ", ";
                }

                var value = M81Settings.OutputEnabledAtFinish ? "on" : "off";
                description += "Turn " + value + " output";
            }

            // When neither flag is set, the empty text is replaced with a fixed message.
            if (string.IsNullOrEmpty(description))
            {
                description = "No changes to instrument";
            }

            return description;
        }

        private void DisconnectCallback()
        {
            // Waits up to one refresh interval (1000 ms) for the event, then reports completion
            // whether or not the wait timed out.
            refreshResetEvent.Wait(DataChannelRefreshInterval);
            OnDisconnectionComplete();
        }

        /// <summary>
        /// Explicit interface implementation that forwards straight to the base class Query.
        /// </summary>
        T IM81ModuleBase.Query<T>(string fmt, object[] args)
        {
            return base.Query<T>(fmt, args);
        }
    }
}
