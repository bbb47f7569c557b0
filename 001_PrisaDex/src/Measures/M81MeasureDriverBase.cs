using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Controls;

namespace PrisaDex.Measures
{
    /// <summary>
    /// This is the abstract base class for Prisadex measurement driver. This driver class provides measurement functions.
    /// </summary>
    [Scriptable]
    public abstract class M81MeasureDriverBase : M81ModuleBase, IM81MeasureDriverBase
    {
        #region Constants

        /// <summary>
        /// The name of the DC Data Channel for this device.
        /// </summary>
        public const string DcDataChannelName = "DcValue";

        /// <summary>
        /// The name of the RMS Data Channel for this device.
        /// </summary>
        public const string RmsDataChannelName = "RmsValue";

        /// <summary>
        /// The name of the Peak To Peak Data Channel for this device.
        /// </summary>
        public const string PeakToPeakDataChannelName = "PeakToPeakValue";

        /// <summary>
        /// The name of the LockIn Time Constant Data Channel for this device.
        /// </summary>
        public const string LockInTimeConstantDataChannelName = "LockInTimeConstant";

        /// <summary>
        /// The name of the LockIn X Data Channel for this device.
        /// </summary>
        public const string LockInXDataChannelName = "LockInXValue";

        /// <summary>
        /// The name of the LockIn Y Data Channel for this device.
        /// </summary>
        public const string LockInYDataChannelName = "LockInYValue";

        /// <summary>
        /// The name of the LockIn Magnitude Data Channel for this device.
        /// </summary>
        public const string LockInMagnitudeDataChannelName = "LockInMagnitude";

        /// <summary>
        /// The name of the LockIn Angle Data Channel for this device.
        /// </summary>
        public const string LockInAngleDataChannelName = "LockInAngle";

        /// <summary>
        /// The name of the LockIn Frequency Data Channel for this device.
        /// </summary>
        public const string LockInFrequencyDataChannelName = "LockInFrequency";

        /// <summary>
        /// The name of the resistance Data Channel for this device.
        /// </summary>
        public const string ResistanceDataChannelName = "ResistanceValue";

        /// <summary>
        /// The name of the resistance range Data Channel for this device.
        /// </summary>
        public const string ResistanceRangeDataChannelName = "ResistanceRangeValue";

        /// <summary>
        /// The name of the resistance Quadrature Data Channel for this device.
        /// </summary>
        public const string ResistanceQuadratureDataChannelName = "ResistanceQuadratureValue";

        /// <summary>
        /// The name of the resistance phase Data Channel for this device.
        /// </summary>
        public const string ResistancePhaseDataChannelName = "ResistancePhaseValue";

        /// <summary>
        /// The name of the resistance magnitude Data Channel for this device.
        /// </summary>
        public const string ResistanceMagnitudeDataChannelName = "ResistanceMagnitudeValue";

        /// <summary>
        /// The firmware version under which the actual value is returned by the DC:IMM? and RMS:IMM? queries.
        /// </summary>
        public const int ImmediateFirmwareVersion = 2021111500;

        /// <summary>
        /// The first firmware version that supports resistance.
        /// </summary>
        public const int ResistanceFirmwareVersion = 2022052604;

        /// <summary>
        /// The first firmware version that supports AC resistance.
        /// </summary>
        public const int AcResistanceFirmwareVersion = 2024100910;

        /// <summary>
        /// The first firmware version that can have a resistance value nan.
        /// </summary>
        public const int ResistanceNaNFirmwareVersion = 2022092801;

        /// <summary>
        /// The first firmware version that supports the digital high-pass filter.
        /// </summary>
        public const int LockInHighpassDigitalFilterVersion = 2022062403;

        /// <summary>
        /// The first firmware version that supports the ":FETC:DC?" command.
        /// </summary>
        public const int LockInDcVersion = 2024040900;

        /// <summary>
        /// The first firmware version that introduced the display mode scpi command.
        /// </summary>
        public const int FirmwareVersion16 = 2022091600;

        /// <summary>
        /// The first firmware version that supported the READ? scpi commands.
        /// </summary>
        public const int AsyncReadFirmwareVersion = 2023120600;

        /// <summary>
        /// The first firmware version that supports the new lock-in filter SCPI commands: :LIA:REF(?), :LIA:LPAS(?), and :LIA:AVER(?)
        /// </summary>
        public const int LockInFilterChangesVersion = 2024090500;

        /// <summary>
        /// Message to be thrown if the function is not supported
        /// </summary>
        protected const string NotSupportedMessage = "This function is not supported on the M81 Voltage Measure module.";

        /// <summary>
        /// Interval at which to republish each data channel shared value.
        /// </summary>
        protected const int DataChannelRefreshInterval = 1000;

        #endregion

        #region Private fields

        private readonly Func<M81MeasureSettingsBase> settingsFactory;
        private readonly Func<M81MeasureSettingsBase, M81MeasureSimulatorBase> simulatorFactory;
        private readonly ILoggerFacade platformLogger;
        private readonly ManualResetEventSlim dataChannelRefreshResetEvent;
        private readonly DataType measureDataType;

        //A bitmask of the conditions from the previous OperationCondition query
        private M81MeasureOperationStatus cachedOperationCondition;
        private MeasureMode lastMeasureMode;
        private MeasureFunction measureFunction;
        private double lastAveragingTime;
        private M81MeasureDisplayMode lastDisplayMode;
        private int readTimeoutInMilliseconds;
        private double readTimeoutInSeconds;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        protected M81MeasureDriverBase(Func<M81MeasureSettingsBase> settingsFactory, Func<M81MeasureSettingsBase, M81MeasureSimulatorBase> simulatorFactory, DataType measureDataType, IDataFeedEngine dataFeedEngine, ILoggerFacade platformLogger)
        {
            this.settingsFactory = settingsFactory;
            this.simulatorFactory = simulatorFactory;
            this.measureDataType = measureDataType;
            this.DataFeedEngine = dataFeedEngine;
            this.platformLogger = platformLogger;
            // The version string comes from the assembly of the concrete derived type, not from
            // this base class.
            Version = System.Reflection.Assembly.GetAssembly(GetType()).GetName().Version.ToString();
            CancellationTokenSource = null;
            // The event starts signalled, so the disconnect callback's wait returns immediately
            // unless something resets it.
            dataChannelRefreshResetEvent = new ManualResetEventSlim(true);
            // The disconnect callback is registered with the value 750. It waits on the refresh
            // event for up to DataChannelRefreshInterval (1000 ms) before completing the
            // disconnect.
            RegisterDisconnectCallback(DisconnectCallback, 750);
        }

        #endregion

        #region Abstract members

        /// <summary>
        /// Gets/sets the measurement range.
        /// </summary>
        public abstract double Range { get; set; }

        /// <summary>
        /// Whether the module supports voltage measurements.
        /// </summary>
        [Scriptable]
        public abstract bool SupportsVoltageMeasurements { get; }

        /// <summary>
        /// Whether the module supports current measurements.
        /// </summary>
        [Scriptable]
        public abstract bool SupportsCurrentMeasurements { get; }

        /// <summary>
        /// Whether the module supports resistance measurements.
        /// </summary>
        [Scriptable]
        public abstract bool SupportsResistanceMeasurements { get; }

        #endregion

        #region IM81MeasureDriverBase members

        /// <summary>
        /// measure communication timeout when liveview is running
        /// </summary>
        public int QueryTimeoutInMilliseconds
        {
            // The timeout is resolved once and then cached. A zero cache means it has not been
            // resolved yet. It only changes again if the field is reset.
            get
            {
                if (readTimeoutInMilliseconds != 0)
                {
                    return readTimeoutInMilliseconds;
                }

                ThrowIfNotConnected();

                // Real interfaces use their configured timeout. Anything else, such as the
                // simulator, falls back to 15000 ms.
                if (HostDriver?.Settings.CurrentInterfaceSettings is RealInterfaceSettings settings)
                {
                    readTimeoutInMilliseconds = settings.TimeoutInMilliseconds;
                }
                else
                {
                    readTimeoutInMilliseconds = 15000;
                }

                return readTimeoutInMilliseconds;
            }
        }

        /// <summary>
        /// Get/set connection state.
        /// </summary>
        public override bool Connected
        {
            get
            {
                return base.Connected;
            }

            set
            {
                // Setting the current state again is a no-op, so settings are not re-applied and
                // channels are not cleared twice.
                if (Connected == value)
                {
                    return;
                }

                base.Connected = value;

                if (Connected)
                {
                    Log("Connected", Category.Info);

                    if (IsSimulated)
                    {
                        // The simulator must exist before ApplySettings, because every setter
                        // routes to it when IsSimulated is true.
                        SimulatorBase = simulatorFactory(M81Settings);
                    }

                    // The monitor pane makes the data channels; a device connected without one gets them here.
                    if (DataChannels.Count == 0) InstantiateDataChannels();

                    // Saved settings are applied before OnConnectedComplete, so the rest of the
                    // platform sees the configured state.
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
                    Log("Disconnected", Category.Info);
                    // Channels are marked inactive before the simulator is dropped.
                    SetDataChannelsInactive();
                    SimulatorBase = null;
                }
            }
        }

        /// <summary>
        /// This method will abort a measurement when called.
        /// </summary>
        [Scriptable]
        public void Abort()
        {
            CancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Amount of time in seconds to wait for when SettlingTimeEnable is true, before querying an Operation::Condition register
        /// </summary>
        [Scriptable]
        public double SettleTimeout { get; set; }

        /// <summary>
        /// Checks whether the measure module is busy (settling) for a new setting of parameters set prior to performing the measurement.
        /// </summary>
        [Scriptable]
        public bool IsSettling
        {
            get
            {
                // Refreshes the cached condition bits from the instrument before answering.
                // IsSettlingCached does not query.
                UpdateOperationCondition(this.OperationStatusRaw);
                return IsSettlingCached;
            }
        }

        /// <summary>
        /// Gets the cached value from the previous operation query - indicates that the module is busy (settling) on the currently set measurement parameters.
        /// </summary>
        public bool IsSettlingCached
        {
            get { return (cachedOperationCondition & M81MeasureOperationStatus.Settling) != 0; }
        }

        /// <summary>
        /// Gets the cached value from the previous operation query - occurs when the module measures an input that does not fit within the currently set range.
        /// </summary>
        [Scriptable]
        public bool Overload
        {
            get { return (cachedOperationCondition & M81MeasureOperationStatus.Overload) != 0; }
        }

        /// <summary>
        /// Gets the cached value from the previous operation query - indicates the module has lost lock to its frequency reference signal.
        /// </summary>
        [Scriptable]
        public bool Unlocked
        {
            get { return (cachedOperationCondition & M81MeasureOperationStatus.Unlocked) != 0; }
        }

        /// <summary>
        /// Gets the cached value from the previous query - a bitmask of the current operation conditions.
        /// </summary>
        [Scriptable]
        public M81MeasureOperationStatus OperationStatus
        {
            get
            {
                this.UpdateOperationCondition(OperationStatusRaw);
                return cachedOperationCondition;
            }
        }

        /// <summary>
        /// Specifies the desired resolution for the measurement defined by NPLC cycles.
        /// </summary>
        [Scriptable]
        public double Resolution
        {
            get => throw new NotSupportedException(NotSupportedMessage);
            set => throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Get/set the upper limit of the desired frequency bandwidth.
        /// </summary>
        [Scriptable]
        public double AcFrequencyMax
        {
            get => throw new NotSupportedException(NotSupportedMessage);
            set => throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Get/set the lower limit of the desired frequency bandwidth.
        /// </summary>
        [Scriptable]
        public double AcFrequencyMin
        {
            get => throw new NotSupportedException(NotSupportedMessage);

            set => throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Get/set the peak voltage range that the AC frequency bandwidth can safely measure.
        /// </summary>
        [Scriptable]
        public double FrequencyVoltageRange
        {
            get => throw new NotSupportedException(NotSupportedMessage);
            set => throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Gets/sets the measurement aperture time in seconds.
        /// Range depends on the measurement function, base line frequency, and filter state. The minimum is 1 PLC cycle when using a digital filter, 4 PLC cycles with an analog filter (default).
        /// </summary>
        [Scriptable]
        public double ApertureTime
        {
            get => AveragingTime; //There's no way to represent this value other than via complex expression, so returning same value
            set => AveragingTime = value;
        }

        /// <summary>
        /// Gets/sets the averaging time in seconds used by the filter
        /// Range depends on the measurement function, base line frequency, and filter state. The minimum is 1 PLC cycle when using a digital filter, 4 PLC cycles with an analog filter (default).
        /// </summary>
        [Scriptable]
        public double AveragingTime
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    // The simulator value is also stored in LastAveragingTime, so bindings update
                    // as they do for a real query.
                    return LastAveragingTime = Simulator.AveragingTime;
                }

                double averagingTime = Query(AveragingTimeScpi + "?").ScpiConvert<double>();
                LastAveragingTime = averagingTime;
                return averagingTime;
            }

            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.AveragingTime = value;
                    return;
                }

                Write(AveragingTimeScpi + " " + value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// The last averaging time (NPLC) returned by the module via SENSE:NPLC? query.
        /// May differ from <see cref="AveragingTime"/>  if AveragingTime was set through other means (e.g. <see cref="ApertureTime"/>).
        /// </summary>
        public double LastAveragingTime
        {
            get { return lastAveragingTime; }
            private set { SetProperty(ref lastAveragingTime, value); }
        }

        /// <summary>
        /// Gets/sets the positive DC or AC measurement function mode
        /// </summary>
        [Scriptable]
        public MeasureMode MeasureMode
        {
            get
            {
                ThrowIfNotConnected();

                MeasureMode mode = IsSimulated ?
                    Simulator.MeasureMode :
                    Query(MeasureModeScpi + "?").FromScpi<MeasureMode>();

                LastMeasureMode = mode;
                return mode;
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.MeasureMode = value;
                }
                else
                {
                    string value_scpi = value.ToScpi();
                    Write(MeasureModeScpi + " " + value_scpi);
                }

                // Data channels are cleared because values from the previous mode no longer apply.
                ClearDataChannelValues();
                // Assigning the cached mode reselects the default data channel when the mode
                // changes.
                LastMeasureMode = value;
            }
        }

        /// <summary>
        /// The last measure mode read or set on the module.
        /// </summary>
        public MeasureMode LastMeasureMode
        {
            get { return lastMeasureMode; }
            private set
            {
                // The default data channel is recomputed only when the value actually changes.
                if (SetProperty(ref lastMeasureMode, value))
                {
                    SetDefaultDataChannel();
                }
            }
        }

        /// <summary>
        /// Measurement function. Supports conventions of different instrument types.
        /// </summary>
        [Scriptable]
        public virtual MeasureFunction MeasureFunction
        {
            get => measureFunction;
            set
            {
                // The function is stored locally and sent to nothing. It is only accepted when the
                // module reports support for it.
                switch (value)
                {
                    case MeasureFunction.Voltage:
                        SetOrThrow(SupportsVoltageMeasurements);
                        break;
                    case MeasureFunction.Resistance:
                        SetOrThrow(SupportsResistanceMeasurements);
                        break;
                    case MeasureFunction.Current:
                        SetOrThrow(SupportsCurrentMeasurements);
                        break;
                    default:
                        throw new NotImplementedException("Missing MeasureFunction " + value);
                }

                // local function that allows SetOrThrow() to access the value and function parameters.
                void SetOrThrow(bool supportedFlag)
                {
                    if (!supportedFlag)
                        throw new InvalidOperationException($"\"{Name}\" does not support the {value} MeasureFunction");
                    else
                        measureFunction = value;
                }
            }
        }

        /// <summary>
        /// Enables or disables the input filter.
        /// </summary>
        [Scriptable]
        public virtual bool FilterEnabled
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.FilterEnabled;
                }

                return Query(ModuleScpiAddress + ":FILT:STAT?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.FilterEnabled = value;
                    return;
                }

                string scpiValue = value.ToScpi();
                Write(ModuleScpiAddress + ":FILT:STAT " + scpiValue);
            }
        }

        /// <summary>
        /// Get/Sets the low-pass filter enable state. When set to true (enabled), the instrument behaves as it traditionally has with low-pass filtering.
        /// When disabled, the instrument instead uses a combination of bandpass and notch filters to enhance measurements down to zero hertz with more resistance to power line hum.
        /// Only applicable in DC and AC modes. The LIA mode always uses the traditional low-pass filter.
        /// </summary>
        [Scriptable]
        public virtual bool TraditionalLowpassFilterEnabled
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.TraditionalLowpassFilterEnabled;
                }

                return Query(ModuleScpiAddress + ":LIA:LPAS?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.TraditionalLowpassFilterEnabled = value;
                    return;
                }

                string scpiValue = value.ToScpi();
                Write(ModuleScpiAddress + ":LIA:LPAS " + scpiValue);
            }
        }

        /// <summary>
        /// Lowpass filter corner frequency. The filter attenuates the input signal above the corner frequency. Set to disabled in order to use the 1/t filter.
        /// </summary>
        [Scriptable]
        public virtual FilterCornerFrequency LowpassCornerFrequency
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.LowpassCornerFrequency;
                }

                return Query(ModuleScpiAddress + ":FILT:LPAS:FREQ?").FromScpi<FilterCornerFrequency>();
            }

            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.LowpassCornerFrequency = value;
                    return;
                }

                string scpiValue = value.ToScpi();
                Write(ModuleScpiAddress + ":FILT:LPAS:FREQ " + scpiValue);
            }
        }

        /// <summary>
        /// Lowpass filter rolloff mode. Specifies the filter's gain as 6 dB or 12 dB per octave.
        /// </summary>
        [Scriptable]
        public virtual FilterRolloff LowpassRolloff
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.LowpassRolloff;
                }

                // The reply is upper-cased before parsing, so lower-case rolloff tokens still
                // match the enum.
                return Query(ModuleScpiAddress + ":FILT:LPAS:ATT?").ToUpper().FromScpi<FilterRolloff>();
            }

            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.LowpassRolloff = value;
                    return;
                }

                string scpiValue = value.ToScpi();
                Write(ModuleScpiAddress + ":FILT:LPAS:ATT " + scpiValue);
            }
        }

        /// <summary>
        /// Highpass filter corner frequency. The filter attenuates the input signal below the corner frequency. Set to disabled in order to use the 1/t filter.
        /// </summary>
        [Scriptable]
        public virtual FilterCornerFrequency HighpassCornerFrequency
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.HighpassCornerFrequency;
                }

                return Query(ModuleScpiAddress + ":FILT:HPAS:FREQ?").FromScpi<FilterCornerFrequency>();
            }

            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.HighpassCornerFrequency = value;
                    return;
                }

                string scpiValue = value.ToScpi();
                Write(ModuleScpiAddress + ":FILT:HPAS:FREQ " + scpiValue);
            }
        }

        /// <summary>
        /// Highpass filter rolloff mode. Specifies the filter's gain as 6 dB or 12 dB per octave.
        /// </summary>
        [Scriptable]
        public virtual FilterRolloff HighpassRolloff
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.HighpassRolloff;
                }

                return Query(ModuleScpiAddress + ":FILT:HPAS:ATT?").FromScpi<FilterRolloff>();
            }

            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.HighpassRolloff = value;
                    return;
                }

                string scpiValue = value.ToScpi();
                Write(ModuleScpiAddress + ":FILT:HPAS:ATT " + scpiValue);
            }
        }

        /// <summary>
        /// Filter optimization. Select whether to prioritize filter settling time or amount of noise rejection.
        /// </summary>
        [Scriptable]
        public virtual FilterOptimization FilterOptimization
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.FilterOptimization;
                }

                return Query(ModuleScpiAddress + ":FILT:OPT?").FromScpi<FilterOptimization>();
            }

            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.FilterOptimization = value;
                    return;
                }

                string scpiValue = value.ToScpi();
                Write(ModuleScpiAddress + ":FILT:OPT " + scpiValue);
            }
        }

        /// <summary>
        /// Whether the module should source its reference from a trigger channel or one of its front panel inputs.
        /// </summary>
        [Scriptable]
        public SourceChannel ReferenceSource
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.ReferenceSource;
                }

                return Query($"{ModuleScpiAddress}:LIA:RSO?").FromScpi<SourceChannel>();
            }

            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.ReferenceSource = value;
                    return;
                }

                string scpiValue = value.ToScpi();
                Write($"{ModuleScpiAddress}:LIA:RSO {scpiValue}");
            }
        }

        /// <summary>
        /// Reference harmonic as an integer
        /// </summary>
        [Scriptable]
        public int ReferenceHarmonic
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.ReferenceHarmonic;
                }

                return Query(ModuleScpiAddress + ":LIA:DHAR?").ScpiConvert<int>();
            }

            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.ReferenceHarmonic = value;
                    return;
                }

                Write($"{ModuleScpiAddress}:LIA:DHAR {value}");
            }
        }

        /// <summary>
        /// Reference phase shift in degrees as a float.
        /// </summary>
        [Scriptable]
        public double ReferencePhaseShift
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.ReferencePhaseShift;
                }

                return Query(ModuleScpiAddress + ":LIA:DPH?").ScpiConvert<double>();
            }

            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.ReferencePhaseShift = value;
                    return;
                }

                Write(FormattableString.Invariant($"{ModuleScpiAddress}:LIA:DPH {value}"));
            }
        }

        /// <summary>
        /// Lock-in time constant.
        /// </summary>
        [Scriptable]
        public double LockInTimeConstant
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    double value = Simulator.LockInTimeConstant;
                    // Reading or setting the time constant also publishes it to its data channel.
                    LockInTimeConstantDataChannel.UpdateCurrentValue(value);
                    return value;
                }
                else
                {
                    double value = Query(LiaTimeConstantScpi + "?").ScpiConvert<double>();
                    LockInTimeConstantDataChannel.UpdateCurrentValue(value);
                    return value;
                }
            }

            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.LockInTimeConstant = value;
                    LockInTimeConstantDataChannel.UpdateCurrentValue(value);
                }
                else
                {
                    Write(FormattableString.Invariant($"{LiaTimeConstantScpi} {value}"));
                    LockInTimeConstantDataChannel.UpdateCurrentValue(value);
                }
            }
        }

        /// <summary>
        /// Lock-in filter rolloff mode
        /// </summary>

        [Scriptable]
        public LockInFilterRolloff LockInRolloff
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.LockInRolloff;
                }

                return Query($"{ModuleScpiAddress}:LIA:ROLL?").FromScpi<LockInFilterRolloff>();
            }

            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.LockInRolloff = value;
                    return;
                }

                string scpiValue = value.ToScpi();
                Write($"{ModuleScpiAddress}:LIA:ROLL {scpiValue}");
            }
        }

        /// <summary>
        /// Enables or disables the lock-in digital high-pass filter. When disabled, any residual LIA DC offset is further removed.
        /// This control is available on the IVM and FVM.
        /// </summary>
        [Scriptable]
        public bool LockInHighpassDigitalFilterEnabled
        {
            get
            {
                ThrowIfNotConnected();

                ThrowIfVersionLess(LockInHighpassDigitalFilterVersion);

                if (IsSimulated)
                {
                    return Simulator.LockInHighpassDigitalFilterEnabled;
                }

                return Query(ModuleScpiAddress + ":DIG:FILT:HPAS:STAT?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(LockInHighpassDigitalFilterVersion);

                if (IsSimulated)
                {
                    Simulator.LockInHighpassDigitalFilterEnabled = value;
                    return;
                }

                string scpiValue = value.ToScpi();
                Write(ModuleScpiAddress + ":DIG:FILT:HPAS:STAT " + scpiValue);
            }
        }

        /// <summary>
        /// This control is DEPRECATED - this is an alias of the LockInAveragingFilterEnabled property.
        /// </summary>
        [Scriptable]
        [Obsolete("Use LockInAveragingFilterEnabled instead.")]
        public bool LockInFirEnabled
        {
            get => LockInAveragingFilterEnabled;
            set => LockInAveragingFilterEnabled = value;
        }

        /// <summary>
        /// enables/disables the averaging filter which reduces the amount of samples read by the lock-in, make sure there is a reference frequency before enabling
        /// </summary>
        [Scriptable]
        public bool LockInAveragingFilterEnabled
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.LockInAveragingFilterEnabled;
                }

                // Firmware from LockInFilterChangesVersion uses the AVER command name; older
                // firmware uses FIR for the same setting. Reads and writes must pick the same
                // name.
                string type = FirmwareVersion >= LockInFilterChangesVersion ? "AVER" : "FIR";
                return Query($"{ModuleScpiAddress}:LIA:{type}?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.LockInAveragingFilterEnabled = value;
                    return;
                }

                string scpiValue = value.ToScpi();
                var type = FirmwareVersion >= LockInFilterChangesVersion ? "AVER" : "FIR";
                Write($"{ModuleScpiAddress}:LIA:{type} {scpiValue}");
            }
        }

        /// <summary>
        /// This control is DEPRECATED - this is an alias of the ReferenceCycles property
        /// </summary>
        [Scriptable]
        [Obsolete("Use ReferenceCycles instead.")]
        public int FirCycles
        {
            get { return ReferenceCycles; }
            set { ReferenceCycles = value; }
        }

        /// <summary>
        /// the reference cycles of the averaging filter
        /// </summary>
        [Scriptable]
        public int ReferenceCycles
        {
            get
            {
                ThrowIfNotConnected();

                // Reference cycles require firmware from 2022012604. The same check guards the
                // setter.
                ThrowIfVersionLess(2022012604);

                if (IsSimulated)
                {
                    return Simulator.ReferenceCycles;
                }

                // The newer firmware command is REF:CYCL; older firmware uses FIR:CYCL.
                string type = FirmwareVersion >= LockInFilterChangesVersion ? "REF" : "FIR";
                return Query($"{ModuleScpiAddress}:LIA:{type}:CYCL?").ScpiConvert<int>();
            }

            set
            {
                ThrowIfNotConnected();

                ThrowIfVersionLess(2022012604);

                if (IsSimulated)
                {
                    Simulator.ReferenceCycles = value;
                    return;
                }

                string type = FirmwareVersion >= LockInFilterChangesVersion ? "REF" : "FIR";
                Write($"{ModuleScpiAddress}:LIA:{type}:CYCL {value}");
            }
        }

        /// <summary>
        /// This control is DEPRECATED - this is an alias of the LockInLowPassFilterEnabled property.
        /// </summary>
        [Scriptable]
        [Obsolete("Use LockInLowPassFilterEnabled instead.")]
        public bool LockInIirEnabled
        {
            get => LockInLowPassFilterEnabled;
            set => LockInLowPassFilterEnabled = value;
        }

        /// <summary>
        /// batch enables/disables the low-pass filter which removes any residual RF from the measure path after the FIR
        /// </summary>
        [Scriptable]
        public bool LockInLowPassFilterEnabled
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.LockInLowPassFilterEnabled;
                }

                // The newer firmware command is LPAS; older firmware uses IIR.
                string type = FirmwareVersion >= LockInFilterChangesVersion ? "LPAS" : "IIR";
                return Query($"{ModuleScpiAddress}:LIA:{type}?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.LockInLowPassFilterEnabled = value;
                    return;
                }

                string scpiValue = value.ToScpi();
                var type = FirmwareVersion >= LockInFilterChangesVersion ? "LPAS" : "IIR";
                Write($"{ModuleScpiAddress}:LIA:{type} {scpiValue}");
            }
        }

        /// <summary>
        /// Performs reads and returns DC measurement values.
        /// </summary>
        [Scriptable]
        public double Dc
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.Dc;
                }

                // In lock-in mode, newer firmware can return a DC value through a dedicated fetch.
                // Otherwise the normal DC read is used, which fails outside DC or AC mode.
                if (LastMeasureMode == MeasureMode.Lia && FirmwareVersion >= LockInDcVersion)
                {
                    return this.QueryOpc<double>(LockInDcScpi);
                }

                return SyncOrAsyncReadHelper("DC", "DC or AC");
            }
        }

        /// <summary>
        /// Returns immediate read DC measurement values.
        /// </summary>
        [Scriptable]
        public double DcImmediate
        {
            get
            {
                ThrowIfNotConnected();

                // Before LockInDcVersion there is no lock-in DC query, so lock-in mode is rejected
                // here before any command is sent. The check uses the cached mode.
                if (FirmwareVersion < LockInDcVersion && LastMeasureMode == MeasureMode.Lia)
                {
                    throw new InvalidOperationException("The module must be in DC or AC mode.");
                }

                if (IsSimulated)
                {
                    double dcValue = Simulator.Dc;
                    DcDataChannel.UpdateCurrentValue(dcValue);
                    return dcValue;
                }

                // The query is chosen by the cached mode: the lock-in DC fetch in lock-in mode,
                // the plain DC fetch otherwise.
                var dcQuery = LastMeasureMode == MeasureMode.Lia ? LockInDcImmediateScpi : DcImmediateScpi;
                double synchronousValue = this.QueryOpc<double>(dcQuery);
                DcDataChannel.UpdateCurrentValue(synchronousValue);
                return synchronousValue;
            }
        }

        /// <summary>
        /// Gets performed reads of RMS measurement values.
        /// </summary>
        [Scriptable]
        public double Rms
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    double simRmsValue = Simulator.Rms;
                    RmsDataChannel.UpdateCurrentValue(simRmsValue);
                    return simRmsValue;
                }

                try
                {
                    double rmsValue = SyncOrAsyncReadHelper("RMS", "DC or AC");
                    RmsDataChannel.UpdateCurrentValue(rmsValue);
                    return rmsValue;
                }
                catch (InvalidOperationException)
                {
                    //Be sure to maintain API behavior from time of enhancement
                    throw new InvalidOperationException("The module must be in DC or AC mode.");
                }
            }
        }

        /// <summary>
        /// Gets immediate performed reads of RMS measurement values.
        /// </summary>
        [Scriptable]
        public double RmsImmediate
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    double simRmsValue = Simulator.Rms;
                    RmsDataChannel.UpdateCurrentValue(simRmsValue);
                    return simRmsValue;
                }

                try
                {
                    double rmsValue = this.QueryOpc<double>(RmsImmediateScpi);
                    RmsDataChannel.UpdateCurrentValue(rmsValue);
                    return rmsValue;
                }
                catch (InvalidOperationException)
                {
                    //Be sure to maintain API behavior from time of enhancement
                    throw new InvalidOperationException("The module must be in DC or AC mode.");
                }
            }
        }

        /// <summary>
        /// Performs reads and returns Peak To Peak measurement values.
        /// </summary>
        [Scriptable]
        public double PeakToPeak
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    double simPtpValue = Simulator.PeakToPeak;
                    PeakToPeakDataChannel.UpdateCurrentValue(simPtpValue);
                    return simPtpValue;
                }

                double ptpValue = SyncOrAsyncReadHelper("PTP", "AC or DC");
                PeakToPeakDataChannel.UpdateCurrentValue(ptpValue);
                return ptpValue;
            }
        }

        /// <summary>
        /// Performs immediate reads and returns Peak To Peak measurement values.
        /// </summary>
        [Scriptable]
        public double PeakToPeakImmediate
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    double simPtpValue = Simulator.PeakToPeak;
                    PeakToPeakDataChannel.UpdateCurrentValue(simPtpValue);
                    return simPtpValue;
                }

                double ptpValue = this.QueryOpc<double>(PeakToPeakImmediateScpi);
                PeakToPeakDataChannel.UpdateCurrentValue(ptpValue);
                return ptpValue;
            }
        }

        /// <summary>
        /// Performs reads and returns positive peak measurement values.
        /// </summary>
        [Scriptable]
        public double PositivePeak
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.PositivePeak;
                }

                return SyncOrAsyncReadHelper("PPE", "AC or DC");
            }
        }

        /// <summary>
        /// Performs immediate reads and returns positive peak measurement values.
        /// </summary>
        [Scriptable]
        public double PositivePeakImmediate
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.PositivePeak;
                }

                return this.QueryOpc<double>("FETC:" + ModuleScpiAddress + ":PPE" + ImmediateScpi + "?");
            }
        }

        /// <summary>
        /// Performs reads and returns negative peak measurement values.
        /// </summary>
        [Scriptable]
        public double NegativePeak
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.NegativePeak;
                }

                return SyncOrAsyncReadHelper("NPE", "AC or DC");
            }
        }

        /// <summary>
        /// Performs immediate reads and returns negative peak measurement values.
        /// </summary>
        [Scriptable]
        public double NegativePeakImmediate
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.NegativePeak;
                }

                return this.QueryOpc<double>("FETC:" + ModuleScpiAddress + ":NPE" + ImmediateScpi + "?");
            }
        }

        /// <summary>
        /// Gets the performed reads and returns LockIn X measurement values.
        /// </summary>
        [Scriptable]
        public double LockInX
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    double simLockInXValue = Simulator.LockInX;
                    LockInXDataChannel.UpdateCurrentValue(simLockInXValue);
                    return simLockInXValue;
                }

                try
                {
                    double lockInXValue = this.QueryOpc<double>(":FETC:" + ModuleScpiAddress + ":LIA:X?");
                    LockInXDataChannel.UpdateCurrentValue(lockInXValue);
                    return lockInXValue;
                }
                catch (InvalidOperationException)
                {
                    throw new InvalidOperationException("The module must be in lock-in mode.");
                }
            }
        }

        /// Gets the immediate performed reads and returns LockIn X measurement values.
        [Scriptable]
        public double LockInXImmediate
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    double simLockInXValue = Simulator.LockInX;
                    LockInXDataChannel.UpdateCurrentValue(simLockInXValue);
                    return simLockInXValue;
                }

                try
                {
                    double lockInXValue = this.QueryOpc<double>(LockInXImmediateScpi);
                    LockInXDataChannel.UpdateCurrentValue(lockInXValue);
                    return lockInXValue;
                }
                catch (InvalidOperationException)
                {
                    throw new InvalidOperationException("The module must be in lock-in mode.");
                }
            }
        }

        /// <summary>
        /// Gets the performed reads of LockIn Y measurement values.
        /// </summary>
        [Scriptable]
        public double LockInY
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    double simLockInYValue = Simulator.LockInY;
                    LockInYDataChannel.UpdateCurrentValue(simLockInYValue);
                    return simLockInYValue;
                }

                try
                {
                    double lockInYValue = this.QueryOpc<double>(":FETC:" + ModuleScpiAddress + ":LIA:Y?");
                    LockInYDataChannel.UpdateCurrentValue(lockInYValue);
                    return lockInYValue;
                }
                catch (InvalidOperationException)
                {
                    throw new InvalidOperationException("The module must be in lock-in mode.");
                }
            }
        }

        /// <summary>
        /// Gets the immediate performed reads and returns LockIn Y measurement values.
        /// </summary>
        [Scriptable]
        public double LockInYImmediate
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    double simLockInYValue = Simulator.LockInY;
                    LockInYDataChannel.UpdateCurrentValue(simLockInYValue);
                    return simLockInYValue;
                }

                try
                {
                    double lockInYValue = this.QueryOpc<double>(LockInYImmediateScpi);
                    LockInYDataChannel.UpdateCurrentValue(lockInYValue);
                    return lockInYValue;
                }
                catch (InvalidOperationException)
                {
                    throw new InvalidOperationException("The module must be in lock-in mode.");
                }
            }
        }

        /// <summary>
        /// Gets the performed reads of LockIn Magnitude measurement values.
        /// </summary>
        [Scriptable]
        public double LockInMagnitude
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    double simLockInMagnitudeValue = Simulator.LockInMagnitude;
                    LockInMagnitudeDataChannel.UpdateCurrentValue(simLockInMagnitudeValue);
                    return simLockInMagnitudeValue;
                }

                try
                {
                    double lockInMagnitudeValue = this.QueryOpc<double>(":FETC:" + ModuleScpiAddress + ":LIA:R?");
                    LockInMagnitudeDataChannel.UpdateCurrentValue(lockInMagnitudeValue);
                    return lockInMagnitudeValue;
                }
                catch (InvalidOperationException)
                {
                    throw new InvalidOperationException("The module must be in lock-in mode.");
                }
            }
        }

        /// <summary>
        /// Gets the immediate performed reads and returns LockIn Magnitude measurement values.
        /// </summary>
        [Scriptable]
        public double LockInMagnitudeImmediate
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    double simLockInMagnitudeValue = Simulator.LockInMagnitude;
                    LockInMagnitudeDataChannel.UpdateCurrentValue(simLockInMagnitudeValue);
                    return simLockInMagnitudeValue;
                }

                try
                {
                    double lockInMagnitudeValue = this.QueryOpc<double>(LockInMagnitudeImmediateScpi);
                    LockInMagnitudeDataChannel.UpdateCurrentValue(lockInMagnitudeValue);
                    return lockInMagnitudeValue;
                }
                catch (InvalidOperationException)
                {
                    throw new InvalidOperationException("The module must be in lock-in mode.");
                }
            }
        }

        /// <summary>
        /// Gets the performed reads of LockIn Angle measurement values.
        /// </summary>
        [Scriptable]
        public double LockInAngle
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    double simLockInAngleValue = Simulator.LockInAngle;
                    LockInAngleDataChannel.UpdateCurrentValue(simLockInAngleValue);
                    return simLockInAngleValue;
                }

                try
                {
                    double lockInAngleValue = this.QueryOpc<double>(":FETC:" + ModuleScpiAddress + ":LIA:THET?");
                    LockInAngleDataChannel.UpdateCurrentValue(lockInAngleValue);
                    return lockInAngleValue;
                }
                catch (InvalidOperationException)
                {
                    throw new InvalidOperationException("The module must be in lock-in mode.");
                }
            }
        }

        /// <summary>
        /// Gets the immediate performed reads and returns LockIn Angle measurement values.
        /// </summary>
        [Scriptable]
        public double LockInAngleImmediate
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    double simLockInAngleValue = Simulator.LockInAngle;
                    LockInAngleDataChannel.UpdateCurrentValue(simLockInAngleValue);
                    return simLockInAngleValue;
                }

                try
                {
                    double lockInAngleValue = this.QueryOpc<double>(LockInAngleImmediateScpi);
                    LockInAngleDataChannel.UpdateCurrentValue(lockInAngleValue);
                    return lockInAngleValue;
                }
                catch (InvalidOperationException)
                {
                    throw new InvalidOperationException("The module must be in lock-in mode.");
                }
            }
        }

        /// <summary>
        /// Gets the performed reads and output the LockIn Frequency measurement values.
        /// </summary>
        [Scriptable]
        public double LockInFrequency
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    double simLockInFrequencyValue = Simulator.LockInFrequency;
                    LockInFrequencyDataChannel.UpdateCurrentValue(simLockInFrequencyValue);
                    return simLockInFrequencyValue;
                }

                try
                {
                    double lockInFrequencyValue = this.QueryOpc<double>(LiaFrequencyScpi);
                    LockInFrequencyDataChannel.UpdateCurrentValue(lockInFrequencyValue);
                    return lockInFrequencyValue;
                }
                catch (InvalidOperationException)
                {
                    throw new InvalidOperationException("The module must be in lock-in mode.");
                }
            }
        }

        /// <summary>
        /// Gets the performed reads of LockIn measurement values.
        /// </summary>
        [Scriptable]
        public LockInResult LockInMeasurement
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.LockInMeasurement;
                }

                try
                {
                    string scpiCommand =
                        ":FETCh:MULT? " +
                        $"MX,{ModuleNumber}," +
                        $"MY,{ModuleNumber}," +
                        $"MR,{ModuleNumber}," +
                        $"MTH,{ModuleNumber}";

                    // The FETCh:MULT reply is parsed by position as X, Y, R, theta, matching the
                    // order of the parameter pairs above.
                    string[] valuesScpi = Query(scpiCommand).Split(',');
                    return new LockInResult(
                        valuesScpi[0].ScpiConvert<double>(),
                        valuesScpi[1].ScpiConvert<double>(),
                        valuesScpi[2].ScpiConvert<double>(),
                        valuesScpi[3].ScpiConvert<double>());
                }
                catch (InvalidOperationException)
                {
                    throw new InvalidOperationException("The module must be in lock-in mode.");
                }
            }
        }

        /// <summary>
        /// Returns the performed PLL lock status of the measure module.
        /// </summary>
        [Scriptable]
        public bool PllLockStatus
        {
            get
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return Simulator.PllLockStatus;
                }

                try
                {
                    return this.QueryOpc<string>(":FETC:" + ModuleScpiAddress + ":LIA:LOCK?").FromScpi();
                }
                catch (InvalidOperationException)
                {
                    throw new InvalidOperationException("The module must be in lock-in mode.");
                }
            }
        }

        /// <summary>
        /// Gets/sets the resistance mode, defining DC or AC mode used in resistance measurements.
        /// </summary>
        [Scriptable]
        public ResistanceMode ResistanceMode
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(AcResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    return Simulator.ResistanceMode;
                }

                return Query("CALC:" + ModuleScpiAddress + ":RES:MODE?").FromScpi<ResistanceMode>();
            }

            set
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(AcResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    Simulator.ResistanceMode = value;
                    return;
                }

                string scpiValue = value.ToScpi();
                Write("CALC:" + ModuleScpiAddress + ":RES:MODE " + scpiValue);
            }
        }

        /// <summary> DEPRECATED - This is an alias for <see cref="ResistanceSource"/></summary>
        [Scriptable]
        [Obsolete]
        public SourceChannel ResistanceReferenceSource
        {
            get => ResistanceSource;
            set => ResistanceSource = value;
        }

        /// <summary>
        /// Sets the source for resistance mode µ`S operation. This property applies when the ResistanceMode is set to Cross-Spectral.
        /// </summary>
        [Scriptable]
        public SourceChannel ResistanceSource
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(ResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    return Simulator.ResistanceSource;
                }

                return Query("CALC:" + ModuleScpiAddress + ":RES:SOUR?").FromScpi<SourceChannel>();
            }

            set
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(ResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    Simulator.ResistanceSource = value;
                    return;
                }

                string scpiValue = value.ToScpi();
                Write("CALC:" + ModuleScpiAddress + ":RES:SOUR " + scpiValue);
            }
        }

        /// <summary>
        /// Gets performed reads of resistance.
        /// </summary>
        [Scriptable]
        public double Resistance
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(ResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    double simResistance = Simulator.Resistance;
                    ResistanceDataChannel.UpdateCurrentValue(simResistance);
                    return simResistance;
                }

                // The value query and *OPC? are sent together and the reply is split on ';'. Fewer
                // than two parts means the value query failed, so the reading becomes NaN and the
                // instrument's error queue is cleared so that the error does not affect later
                // queries.
                string[] rawResult = Query("CALC:" + ModuleScpiAddress + ":RES?;*OPC?").Split(';');
                double resistance;
                // NaN is also published to the data channel, so live views show a gap rather than
                // the previous value.
                if (rawResult.Length < 2)
                {
                    resistance = double.NaN;
                    Communicator.Write("SYST:ERR:CLE");
                }
                else
                {
                    resistance = rawResult[0].ScpiConvert<double>();
                }

                ResistanceDataChannel.UpdateCurrentValue(resistance);
                return resistance;
            }
        }

        /// <summary>
        /// Gets immediate reads of resistance.
        /// </summary>
        [Scriptable]
        public double ResistanceImmediate
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(ResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    double simResistance = Simulator.Resistance;
                    ResistanceDataChannel.UpdateCurrentValue(simResistance);
                    return simResistance;
                }

                string[] rawResult = Query("CALC:" + ModuleScpiAddress + ":RES?;*OPC?").Split(';');
                double resistance;
                if (rawResult.Length < 2)
                {
                    resistance = double.NaN;
                    Communicator.Write("SYST:ERR:CLE");
                }
                else
                {
                    resistance = rawResult[0].ScpiConvert<double>();
                }

                ResistanceDataChannel.UpdateCurrentValue(resistance);
                return resistance;
            }
        }

        /// <summary>
        /// Gets DC resistance.
        /// </summary>
        [Scriptable]
        public double DcResistance
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(ResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    return Simulator.DcResistance;
                }

                string[] rawResult = Query("CALC:" + ModuleScpiAddress + ":RES:DC?;*OPC?").Split(';');
                double dcRes;
                if (rawResult.Length < 2)
                {
                    dcRes = double.NaN;
                    Communicator.Write("SYST:ERR:CLE");
                }
                else
                {
                    dcRes = rawResult[0].ScpiConvert<double>();
                }

                return dcRes;
            }
        }

        /// <summary>
        /// queries the relative resistance to the set DC Resistance Baseline Value.
        /// </summary>
        [Scriptable]
        public double RelativeDcResistance
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(ResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    return Simulator.RelativeDcResistance;
                }

                string[] rawResult = Query("CALC:" + ModuleScpiAddress + ":RES:DC:REL?;*OPC?").Split(';');
                double DcRelRes;
                if (rawResult.Length < 2)
                {
                    DcRelRes = double.NaN;
                    Communicator.Write("SYST:ERR:CLE");
                }
                else
                {
                    DcRelRes = rawResult[0].ScpiConvert<double>();
                }

                return DcRelRes;
            }
        }

        /// <summary>
        /// queries the DC resistance baseline.
        /// </summary>
        [Scriptable]
        public double DcResistanceRelativeBaseline
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(ResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    return Simulator.DcResistanceRelativeBaseline;
                }

                string[] rawResult = Query("CALC:" + ModuleScpiAddress + ":RES:DC:REL:BAS?;*OPC?").Split(';');
                double DcRelbase;
                if (rawResult.Length < 2)
                {
                    DcRelbase = double.NaN;
                    Communicator.Write("SYST:ERR:CLE");
                }
                else
                {
                    DcRelbase = rawResult[0].ScpiConvert<double>();
                }

                return DcRelbase;
            }

            set
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(ResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    Simulator.DcResistanceRelativeBaseline = value;
                    return;
                }

                Write(FormattableString.Invariant($"CALC:{ModuleScpiAddress}:RES:DC:REL:BAS {value}"));
            }
        }

        /// <summary>
        /// Gets performed reads of the compensated resistance.
        /// </summary>
        [Scriptable]
        public double CompensatedResistance
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(AcResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    return Simulator.CompensatedResistance;
                }

                string[] rawResult = Query("CALC:" + ModuleScpiAddress + ":RES:COMP?;*OPC?").Split(';');
                double compensatedResistance;
                if (rawResult.Length < 2)
                {
                    compensatedResistance = double.NaN;
                    Communicator.Write("SYST:ERR:CLE");
                }
                else
                {
                    compensatedResistance = rawResult[0].ScpiConvert<double>();
                }

                return compensatedResistance;
            }
        }

        /// <summary>
        /// Gets performed reads of the resistance capacitance.
        /// </summary>
        [Scriptable]
        public double ResistanceCapacitance
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(AcResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    return Simulator.ResistanceCapacitance;
                }

                string[] rawResult = Query("CALC:" + ModuleScpiAddress + ":RES:CAP?;*OPC?").Split(';');
                double resistanceCapacitance;
                if (rawResult.Length < 2)
                {
                    resistanceCapacitance = double.NaN;
                    Communicator.Write("SYST:ERR:CLE");
                }
                else
                {
                    resistanceCapacitance = rawResult[0].ScpiConvert<double>();
                }

                return resistanceCapacitance;
            }
        }

        /// <summary>
        /// Gets/sets the resistance range value.
        /// </summary>
        [Scriptable]
        public double ResistanceRange
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(ResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    double value = Simulator.ResistanceRange;
                    ResistanceRangeDataChannel.UpdateCurrentValue(value);
                    return value;
                }
                else
                {
                    double value = Query("CALC:" + ModuleScpiAddress + ":RES:RANG?").ScpiConvert<double>();
                    ResistanceRangeDataChannel.UpdateCurrentValue(value);
                    return value;
                }
            }

            set
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(ResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    Simulator.ResistanceRange = value;
                    ResistanceRangeDataChannel.UpdateCurrentValue(value);
                }
                else
                {
                    Write(FormattableString.Invariant($"CALC:{ModuleScpiAddress}:RES:RANG {value}"));
                    ResistanceRangeDataChannel.UpdateCurrentValue(value);
                }
            }
        }

        /// <summary>
        /// Enables and disables autoranging.
        /// </summary>
        [Scriptable]
        public bool ResistanceAutoRangeEnabled
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(ResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    return Simulator.ResistanceAutoRangeEnabled;
                }

                return Query("CALC:" + ModuleScpiAddress + ":RES:RANG:AUTO?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(ResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    Simulator.ResistanceAutoRangeEnabled = value;
                    return;
                }

                string scpiValue = value.ToScpi();
                Write("CALC:" + ModuleScpiAddress + ":RES:RANG:AUTO " + scpiValue);
            }
        }

        /// <summary>
        /// Gets performed reads of the resistance magnitude.
        /// </summary>
        [Scriptable]
        public double ResistanceMagnitude
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(AcResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    double simRes = Simulator.ResistanceMagnitude;
                    ResistanceMagnitudeDataChannel.UpdateCurrentValue(simRes);
                    return simRes;
                }

                string[] rawResult = Query("CALC:" + ModuleScpiAddress + ":RES:MAGN?;*OPC?").Split(';');
                double resistanceMagnitude;
                if (rawResult.Length < 2)
                {
                    resistanceMagnitude = double.NaN;
                    Communicator.Write("SYST:ERR:CLE");
                }
                else
                {
                    resistanceMagnitude = rawResult[0].ScpiConvert<double>();
                }

                ResistanceMagnitudeDataChannel.UpdateCurrentValue(resistanceMagnitude);
                return resistanceMagnitude;
            }
        }

        /// <summary>
        /// Gets performed reads of the resistance in phase.
        /// </summary>
        [Scriptable]
        public double ResistanceInPhase
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(AcResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    return Simulator.ResistanceInPhase;
                }

                string[] rawResult = Query("CALC:" + ModuleScpiAddress + ":RES:INPH?;*OPC?").Split(';');
                double resistanceInPhase;
                if (rawResult.Length < 2)
                {
                    resistanceInPhase = double.NaN;
                    Communicator.Write("SYST:ERR:CLE");
                }
                else
                {
                    resistanceInPhase = rawResult[0].ScpiConvert<double>();
                }

                return resistanceInPhase;
            }
        }

        /// <summary>
        /// Gets performed reads of the resistance quadrature.
        /// </summary>
        [Scriptable]
        public double ResistanceQuadrature
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(AcResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    double simResQuad = Simulator.ResistanceQuadrature;
                    ResistanceQuadratureDataChannel.UpdateCurrentValue(simResQuad);
                    return simResQuad;
                }

                string[] rawResult = Query("CALC:" + ModuleScpiAddress + ":RES:QUAD?;*OPC?").Split(';');
                double resistanceQuadrature;
                if (rawResult.Length < 2)
                {
                    resistanceQuadrature = double.NaN;
                    Communicator.Write("SYST:ERR:CLE");
                }
                else
                {
                    resistanceQuadrature = rawResult[0].ScpiConvert<double>();
                }

                ResistanceQuadratureDataChannel.UpdateCurrentValue(resistanceQuadrature);
                return resistanceQuadrature;
            }
        }

        /// <summary>
        /// Gets performed reads of the resistance phase.
        /// </summary>
        [Scriptable]
        public double ResistancePhase
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(AcResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    double resPhase = Simulator.ResistancePhase;
                    ResistancePhaseDataChannel.UpdateCurrentValue(resPhase);
                    return resPhase;
                }

                string[] rawResult = Query("CALC:" + ModuleScpiAddress + ":RES:PHAS?;*OPC?").Split(';');
                double resistancePhase;
                if (rawResult.Length < 2)
                {
                    resistancePhase = double.NaN;
                    Communicator.Write("SYST:ERR:CLE");
                }
                else
                {
                    resistancePhase = rawResult[0].ScpiConvert<double>();
                }

                ResistancePhaseDataChannel.UpdateCurrentValue(resistancePhase);
                return resistancePhase;
            }
        }

        /// <summary>
        /// Gets/Sets the type of excitation being performed
        /// Values are defined: Positive, Negative, Alternating, Adaptive, SourceOff
        /// </summary>
        [Scriptable]
        public ResistanceExcitationType ResistanceExcitationType
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(AcResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    return Simulator.ResistanceExcitationType;
                }

                return Query("CALC:" + ModuleScpiAddress + ":RES:ETYP?").FromScpi<ResistanceExcitationType>();
            }

            set
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(AcResistanceFirmwareVersion);

                // Invalid is rejected before the simulator or SCPI path, so neither ever receives
                // it.
                if (value == ResistanceExcitationType.Invalid)
                {
                    throw new InvalidOperationException("ResistanceExcitationType cannot be set to Invalid");
                }

                if (IsSimulated)
                {
                    Simulator.ResistanceExcitationType = value;
                    return;
                }

                string scpiValue = value.ToScpi();
                Write("CALC:" + ModuleScpiAddress + ":RES:ETYP " + scpiValue);
            }
        }

        /// <summary>
        /// Enables or disables cyclic resistance optimization.
        /// </summary>
        [Scriptable]
        public bool OptimizeResistance
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(AcResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    return Simulator.OptimizeResistance;
                }

                return Query("CALC:" + ModuleScpiAddress + ":RES:OPT?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();
                // The setter checks ResistanceFirmwareVersion, while the getter checks
                // AcResistanceFirmwareVersion.
                ThrowIfVersionLess(ResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    Simulator.OptimizeResistance = value;
                    return;
                }

                string scpiValue = value.ToScpi();
                Write("CALC:" + ModuleScpiAddress + ":RES:OPT " + scpiValue);
            }
        }

        /// <summary>
        /// Command to perform one resistance optimization.
        /// </summary>
        [Scriptable]
        public virtual void OptimizeResistanceOnce()
        {
            ThrowIfNotConnected();
            ThrowIfVersionLess(AcResistanceFirmwareVersion);

            if (IsSimulated)
            {
                return;
            }

            string command = "CALC:" + ModuleScpiAddress + ":RES:OPT:ONCE";
            Write(command);
        }

        /// <summary>
        /// Queries the actual observation time.
        /// </summary>
        [Scriptable]
        public double ActualResistanceObservationTime
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(AcResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    return Simulator.ActualResistanceObservationTime;
                }

                return Query("CALC:" + ModuleScpiAddress + ":RES:OTIM:ACT?").ScpiConvert<double>();
            }
        }

        /// <summary>
        /// Enables and disables the resistance observation time
        /// </summary>
        [Scriptable]
        public bool ResistanceObservationTimeState
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(AcResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    return Simulator.ResistanceObservationTimeState;
                }

                return Query("CALC:" + ModuleScpiAddress + ":RES:OTIM:STAT?").FromScpi();
            }

            set
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(AcResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    Simulator.ResistanceObservationTimeState = value;
                    return;
                }

                string scpiValue = value.ToScpi();
                Write("CALC:" + ModuleScpiAddress + ":RES:OTIM:STAT " + scpiValue);
            }
        }

        /// <summary>
        /// Observation Time value
        /// </summary>
        [Scriptable]
        public double RequestedResistanceObservationTime
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(AcResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    return Simulator.RequestedResistanceObservationTime;
                }

                return Query("CALC:" + ModuleScpiAddress + ":RES:OTIM:REQ?").ScpiConvert<double>();
            }

            set
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(AcResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    Simulator.RequestedResistanceObservationTime = value;
                    return;
                }

                Write(FormattableString.Invariant($"CALC:{ModuleScpiAddress}:RES:OTIM:REQ {value}"));
            }
        }

        /// <summary>
        /// Queries the resistance observation time noise bandwidth.
        /// </summary>
        [Scriptable]
        public double ResistanceObservationTimeNoiseBandwidth
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(AcResistanceFirmwareVersion);

                if (IsSimulated)
                {
                    return Simulator.ResistanceObservationTimeNoiseBandwidth;
                }

                return Query("CALC:" + ModuleScpiAddress + ":RES:OTIM:ENB?").ScpiConvert<double>();
            }
        }

        /// <summary>
        /// Controls the display mode of the device.
        /// </summary>
        [Scriptable]
        public M81MeasureDisplayMode DisplayMode
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(FirmwareVersion16);

                if (IsSimulated)
                {
                    return Simulator.DisplayMode;
                }

                return M81MeasureDisplayModeExtensions.FromScpi(Query(DisplayModeScpi + "?"));
            }
            set
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess(FirmwareVersion16);

                if (IsSimulated)
                {
                    Simulator.DisplayMode = value;
                    return;
                }

                string scpiValue = M81MeasureDisplayModeExtensions.ToScpi(value);
                Write(DisplayModeScpi + " " + scpiValue);
                LastDisplayMode = value;
            }
        }

        /// <summary>
        /// The last value read or set on DisplayMode on the module.
        /// </summary>
        public M81MeasureDisplayMode LastDisplayMode
        {
            get { return lastDisplayMode; }
            set
            {
                if (SetProperty(ref lastDisplayMode, value))
                {
                    SetDefaultDataChannel();
                }
            }
        }

        /// <summary>
        /// Returns if the module is reading.
        /// </summary>
        [Scriptable]
        public bool ReadRunning
        {
            get
            {
                ThrowIfNotConnected();

                ThrowIfVersionLess(AsyncReadFirmwareVersion);

                if (IsSimulated)
                {
                    return Simulator.ReadRunning;
                }

                string result = Query(ReadRunningScpi);
                if (result is null)
                {
                    throw new InvalidOperationException("No response from ReadRunning");
                }

                return result.FromScpi();
            }
        }

        /// <summary>
        /// timeout for async and sync reads in seconds
        /// </summary>
        [Scriptable]
        public double ReadTimeoutInSeconds
        {
            get
            {
                // A non-positive value means no explicit timeout is set, so it is lazily taken
                // from the settings and cached.
                if (readTimeoutInSeconds <= 0)
                {
                    readTimeoutInSeconds = M81Settings.ReadTimeoutInSeconds;
                }

                return readTimeoutInSeconds;
            }
            set
            {
                readTimeoutInSeconds = value;
            }
        }

        #endregion

        #region DataFeed Members

        /// <summary>
        /// DC Data Channel for this device.
        /// </summary>
        public DataChannel DcDataChannel { get; private set; }

        /// <summary>
        /// RMS Data Channel for this device.
        /// </summary>
        public DataChannel RmsDataChannel { get; private set; }

        /// <summary>
        /// Peak To Peak Data Channel for this device.
        /// </summary>
        public DataChannel PeakToPeakDataChannel { get; private set; }

        /// <summary>
        /// Lock In Time Constant Data Channel for this device.
        /// </summary>
        public DataChannel LockInTimeConstantDataChannel { get; private set; }

        /// <summary>
        /// Lock In X Data Channel for this device.
        /// </summary>
        public DataChannel LockInXDataChannel { get; private set; }

        /// <summary>
        /// Lock In Y Data Channel for this device.
        /// </summary>
        public DataChannel LockInYDataChannel { get; private set; }

        /// <summary>
        /// Lock In Magnitude Data Channel for this device.
        /// </summary>
        public DataChannel LockInMagnitudeDataChannel { get; private set; }

        /// <summary>
        /// Lock In Angle Data Channel for this device.
        /// </summary>
        public DataChannel LockInAngleDataChannel { get; private set; }

        /// <summary>
        /// Lock In Frequency Data Channel for this device.
        /// </summary>
        public DataChannel LockInFrequencyDataChannel { get; private set; }

        /// <summary>
        /// Resistance Data Channel for this device.
        /// </summary>
        public DataChannel ResistanceDataChannel { get; private set; }

        /// <summary>
        /// Resistance range Data Channel for this device.
        /// </summary>
        public DataChannel ResistanceRangeDataChannel { get; private set; }

        /// <summary>
        /// Resistance Quadrature Data Channel for this device.
        /// </summary>
        public DataChannel ResistanceQuadratureDataChannel { get; private set; }

        /// <summary>
        /// Resistance phase Data Channel for this device.
        /// </summary>
        public DataChannel ResistancePhaseDataChannel { get; private set; }

        /// <summary>
        /// Resistance magnitude Data Channel for this device.
        /// </summary>
        public DataChannel ResistanceMagnitudeDataChannel { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// An AutoPhase: command can be used to automatically set the Lock-in phase angle for the currently active frequency. This command is available in the front panel UI via a control button.
        /// </summary>
        [Scriptable]
        public void AutoPhase()
        {
            ThrowIfNotConnected();

            if (IsSimulated)
            {
                return;
            }

            Write(ModuleScpiAddress + ":LIA:DPH:AUTO");
        }

        /// <inheritdoc/>
        public override void Initialize()
        {
        }

        /// <inheritdoc/>
        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
        }

        /// <inheritdoc/>
        public override void CancelLongRunningProcesses()
        {
            CancellationTokenSource?.Cancel();
        }

        /// <summary> This command will configure the device to perform DC voltage measurements using the specified parameters. </summary>
        /// <param name="averagingTime"></param>
        [Scriptable]
        public void ConfigureDcMeasurement(double averagingTime = 1.0)
        {
            MeasureMode = MeasureMode.Dc;
            AveragingTime = averagingTime;
        }

        /// <summary> This command will configure the device to perform AC voltage measurements using the specified parameters. </summary>
        /// <param name="averagingTime"></param>
        [Scriptable]
        public void ConfigureAcMeasurement(double averagingTime = 1.0)
        {
            MeasureMode = MeasureMode.Ac;
            AveragingTime = averagingTime;
        }

        /// <summary>
        /// This command will configure the device to perform lock-in measurements using the specified parameters.
        /// </summary>
        /// <param name="referenceSource"></param>
        /// <param name="lockInTimeConstant"></param>
        /// <param name="lockInRolloff"></param>
        /// <param name="referenceHarmonic"></param>
        /// <param name="referencePhaseShift"></param>
        /// <param name="lockInAveragingFilterEnabled"></param>
        /// <param name="referenceCycles"></param>
        /// <param name="lockInLowPassFilterEnabled"></param>
        [Scriptable]
        public void ConfigureLockInMeasurement(SourceChannel referenceSource,
            double lockInTimeConstant,
            LockInFilterRolloff lockInRolloff,
            double referencePhaseShift,
            int referenceHarmonic = 1,
            bool lockInAveragingFilterEnabled = true,
            int referenceCycles = 1,
            bool lockInLowPassFilterEnabled = true)
        {
            MeasureMode = MeasureMode.Lia;
            ReferenceSource = referenceSource;
            LockInTimeConstant = lockInTimeConstant;
            LockInRolloff = lockInRolloff;
            ReferencePhaseShift = referencePhaseShift;
            ReferenceHarmonic = referenceHarmonic;
            LockInAveragingFilterEnabled = lockInAveragingFilterEnabled;
            ReferenceCycles = referenceCycles;
            LockInLowPassFilterEnabled = lockInLowPassFilterEnabled;
        }

        /// <summary>
        /// This command configures the input low-pass filter. The filter automatically becomes enabled. The user is required to configure a filter corner frequency.
        /// </summary>
        /// <param name="frequency"></param>
        /// <param name="rolloff"></param>
        [Scriptable]
        public void ConfigureInputLowpassFilter(FilterCornerFrequency frequency, FilterRolloff rolloff = FilterRolloff.R12)
        {
            LowpassCornerFrequency = frequency;
            LowpassRolloff = rolloff;
            FilterEnabled = true;
        }

        /// <summary>
        /// This command configures the input high-pass filter. The filter automatically becomes enabled. The user is required to configure a filter corner frequency.
        /// </summary>
        /// <param name="frequency"></param>
        /// <param name="rolloff"></param>
        [Scriptable]
        public void ConfigureInputHighpassFilter(FilterCornerFrequency frequency, FilterRolloff rolloff = FilterRolloff.R12)
        {
            HighpassCornerFrequency = frequency;
            HighpassRolloff = rolloff;
            FilterEnabled = true;
        }

        /// <summary>
        /// Clears the baseline
        /// </summary>
        [Scriptable]
        public void ClearBaselineValue()
        {
            ThrowIfNotConnected();
            ThrowIfVersionLess(AcResistanceFirmwareVersion);

            if (IsSimulated)
            {
                Simulator.ClearBaselineValue();
                return;
            }

            Write("CALC:" + ModuleScpiAddress + ":RES:DC:REL:CLE");
        }

        /// <summary>
        /// Zeros the Resistance
        /// </summary>
        [Scriptable]
        public void ZeroResistance()
        {
            ThrowIfNotConnected();
            ThrowIfVersionLess(AcResistanceFirmwareVersion);

            if (IsSimulated)
            {
                return;
            }

            Write("CALC:" + ModuleScpiAddress + ":RES:DC:REL:ZERO");
        }

        /// <summary>
        /// This command will execute the set sensor function and return the result
        /// </summary>
        /// <param name="timeoutInMs">if the value is positive it is treated as the timeout timer in milliseconds</param>
        [Scriptable]
        public double Fetch(double timeoutInMs = 0)
        {
            ThrowIfNotConnected();

            // MeasureMode is read live from the instrument. Modes other than Ac, including LockIn,
            // fetch DC.
            bool isRms = MeasureMode == MeasureMode.Ac;

            if (IsSimulated)
            {
                return isRms ? Simulator.Rms : Simulator.Dc;
            }

            string type = isRms ? "RMS" : "DC";
            string fetchScpi = $"FETC:{ModuleScpiAddress}:{type}?";

            // A zero timeout uses the communicator's default. Any other value is truncated to
            // whole milliseconds; for example, 1500.7 becomes 1500.
            return (timeoutInMs == 0 ? Query(fetchScpi) : Query(fetchScpi, (int)timeoutInMs)).ScpiConvert<double>();
        }

        /// <summary>
        /// This will execute a measurement returns the result
        /// </summary>
        /// <param name="timeoutInMs"></param>
        [Scriptable]
        public double Read(double timeoutInMs = 0)
        {
            ThrowIfNotConnected();

            // MeasureMode is queried live here, not taken from the cache, so Read always sees the
            // instrument's current mode.
            var measureMode = MeasureMode;

            if (measureMode == MeasureMode.Lia)
            {
                throw new NotSupportedException("Read() is not supported in the LIA MeasureMode");
            }

            // The caller's timeout temporarily overrides the shared read timeout and is restored
            // in finally, even if the read throws. For example, 2000 ms becomes 2.0 s for this
            // call only.
            var savedTimeout = ReadTimeoutInSeconds;

            try
            {
                if (timeoutInMs > 0)
                {
                    // Only positive values override. Zero or negative values keep the configured
                    // timeout.
                    ReadTimeoutInSeconds = timeoutInMs / 1000;
                }

                double result;

                if (measureMode == MeasureMode.Ac)
                {
                    result = Rms;
                }
                else
                {
                    // In DC mode with the Resistance function, a DC read is still performed first,
                    // and its value is then replaced by the resistance reading.
                    result = Dc;

                    if (MeasureFunction == MeasureFunction.Resistance)
                    {
                        result = Resistance;
                    }
                }

                return result;
            }
            finally
            {
                ReadTimeoutInSeconds = savedTimeout;
            }
        }

        /// <summary>
        /// starts an asynchronous read on the module.
        /// </summary>
        [Scriptable]
        public void ReadStart()
        {
            ThrowIfNotConnected();

            ThrowIfVersionLess(AsyncReadFirmwareVersion);

            if (IsSimulated)
            {
                Simulator.ReadStart();
                return;
            }

            Write(ReadStartScpi);
        }

        /// <summary>
        /// Aborts and asynchronous read on the module.
        /// </summary>
        [Scriptable]
        public void ReadAbort()
        {
            ThrowIfNotConnected();

            ThrowIfVersionLess(AsyncReadFirmwareVersion);

            if (IsSimulated)
            {
                Simulator.ReadAbort();
                return;
            }

            Write(ReadAbortScpi);
        }

        /// <summary>
        /// Returns the last value read on the module.
        /// </summary>
        [Scriptable]
        public double ReadResult()
        {
            ThrowIfNotConnected();

            ThrowIfVersionLess(AsyncReadFirmwareVersion);

            if (IsSimulated)
            {
                // The simulator reports NaN when no read was started. After one result the started
                // flag is cleared, so a second call without ReadStart returns NaN.
                if (!Simulator.ReadStarted)
                {
                    return double.NaN;
                }
                Simulator.ReadStarted = false;
                // In simulation, Read() goes through the Rms or Dc properties, which return
                // simulator values directly.
                return Read();
            }

            // The cached mode is used instead of querying it, to save a round trip during polling.
            // It is only as current as the last read, set or periodic update.
            var measureMode = LastMeasureMode;

            if (measureMode == MeasureMode.Lia)
            {
                throw new NotSupportedException("ReadResult() is not supported in the LIA MeasureMode");
            }

            string type;
            DataChannel dataChannel;

            if (measureMode == MeasureMode.Ac)
            {
                type = "RMS";
                dataChannel = RmsDataChannel;
            }
            else
            {
                // In DC mode with the Resistance function, the result comes from the resistance
                // query instead of READ:RES:DC.
                if (MeasureFunction == MeasureFunction.Resistance)
                {
                    return Resistance;
                }

                type = "DC";
                dataChannel = DcDataChannel;
            }

            string scpiQuery = ReadResultScpi + type + "?;*OPC?";

            // This uses the same combined-query pattern as the resistance reads. A reply without
            // the *OPC? part yields NaN and clears the error queue.
            string[] rawResult = Query(scpiQuery).Split(';');

            double result;

            if (rawResult.Length < 2)
            {
                result = double.NaN;
                Communicator.Write("SYST:ERR:CLE");
            }
            else
            {
                result = rawResult[0].ScpiConvert<double>();
            }

            dataChannel.UpdateCurrentValue(result);
            return result;
        }

        /// <summary> Gets the default settings for this device. </summary>
        /// <returns></returns>
        public override DeviceSettings GetDefaultSettings()
        {
            return settingsFactory();
        }

        /// <summary>
        /// This command configures the measure module for high speed, phase dependant measurements.
        /// </summary>
        /// <param name="minFreq"></param>
        /// <param name="maxFreq"></param>
        [Scriptable]
        public void AcConfigureBandwidth(double minFreq, double maxFreq)
        {
            throw new NotSupportedException(NotSupportedMessage);
        }

        /// <summary>
        /// Perform a measurement and hold the value in memory for viewing with Read or Fetch
        /// </summary>
        [Scriptable]
        public void Initiate()
        {
            //Unecessary on M81 modules
        }

        /// <inheritdoc/>
        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            string templateId = templateService.AddTemplate(this);
            IMonitorPaneTemplate template = templateService.GetTemplate(templateId);

            // Data channels are created here, or on connect when the driver has no monitor pane.
            InstantiateDataChannels();

            M81MeasureSettingsBase settings = (M81MeasureSettingsBase)Settings;
            template.Header = settings.InstrumentSignature + " (\"" + Name + "\")";
            template.EmbeddedView = GetMonitorView(template);

            template.ValueVisible = true;
            template.StatusVisible = true;
            template.ConnectionSwitchEnabled = true;
        }

        /// <inheritdoc/>
        public override void UpdateOperationCondition(int conditionRegister)
        {
            // The raw register is cast straight to the flag enum. Notifications are raised for
            // every cached flag, whether or not it changed.
            this.cachedOperationCondition = (M81MeasureOperationStatus)conditionRegister;
            RaisePropertyChanged(nameof(IsSettlingCached));
            RaisePropertyChanged(nameof(Overload));
            RaisePropertyChanged(nameof(Unlocked));
        }

        /// <inheritdoc/>
        public override void RegisterConstantPeriodicQueries(IScpiQueryBuilder constantQueryBuilder)
        {
            // The measure mode is polled on a constant schedule because it decides which dynamic
            // queries are registered. Parsing the reply updates LastMeasureMode, which also resets
            // the default data channel.
            constantQueryBuilder.RegisterQuery(MeasureModeScpi, s => LastMeasureMode = s.FromScpi<MeasureMode>(), () => { _ = MeasureMode; });
        }

        /// <summary>
        /// Explicit interface implementation that forwards to the base Query&lt;T&gt;.
        /// </summary>
        T IM81ModuleBase.Query<T>(string fmt, object[] args) => base.Query<T>(fmt, args);

        /// <inheritdoc/>
        public override void RegisterDynamicPeriodicQueries(IScpiQueryBuilder dynamicQueryBuilder)
        {
            // Queries are registered per mode from LastMeasureMode, which the constant query
            // refreshes. A mode value outside Dc, Ac and LockIn throws.
            switch (LastMeasureMode)
            {
                case MeasureMode.Dc:
                    dynamicQueryBuilder.RegisterQuery(AveragingTimeScpi, s => LastAveragingTime = s.ScpiConvert<double>(), () => { _ = AveragingTime; });
                    // In DC mode the resistance channel is refreshed by a direct Resistance read
                    // on each registration pass, not through the query builder.
                    UpdateResistanceChannel();

                    dynamicQueryBuilder.RegisterQuery(DcImmediateScpi,
                        s => DcDataChannel.UpdateCurrentValue(s.ScpiConvert<double>()),
                        () => DcDataChannel.UpdateCurrentValue(DcImmediate));

                    break;

                case MeasureMode.Ac:
                    dynamicQueryBuilder.RegisterQuery(AveragingTimeScpi, s => LastAveragingTime = s.ScpiConvert<double>(), () => { _ = AveragingTime; });

                    dynamicQueryBuilder.RegisterQuery(RmsImmediateScpi,
                        s => RmsDataChannel.UpdateCurrentValue(s.ScpiConvert<double>()),
                        () => RmsDataChannel.UpdateCurrentValue(RmsImmediate));

                    dynamicQueryBuilder.RegisterQuery(PeakToPeakImmediateScpi,
                        s => PeakToPeakDataChannel.UpdateCurrentValue(s.ScpiConvert<double>()),
                        () => PeakToPeakDataChannel.UpdateCurrentValue(PeakToPeakImmediate));

                    break;

                case MeasureMode.Lia:

                    UpdateResistanceChannel();

                    // The lock-in X/Y/R/theta and frequency queries are registered only while the
                    // cached Unlocked flag is clear. The flag comes from the last
                    // operation-condition update, so one cycle may still see a stale state.
                    if (!(this.Unlocked)) //Reading a dc value of zero is fine, as long as we are locked by to the reference
                    {
                        // A single :FETC? request carries four parameter/module pairs, and the
                        // reply is parsed positionally as X, Y, R, theta. The order here must
                        // match the indices used in the parser below.
                        string LIA_STATUS = $"MX,{ModuleNumber}," + $"MY,{ModuleNumber}," + $"MR,{ModuleNumber}," + $"MTH,{ModuleNumber}";
                        dynamicQueryBuilder.RegisterQuery($":FETC? {LIA_STATUS}",
                            lockInValues =>
                            {
                                // Spaces are stripped before splitting so that replies such as
                                // "1.0, 2.0" convert cleanly. Fewer than four fields throws
                                // IndexOutOfRangeException inside the callback.
                                string[] values = lockInValues
                                    .Replace(" ", string.Empty)
                                    .Split(',');

                                string lockInXValue = values[0];
                                string lockInYValue = values[1];
                                string lockInMagnitude = values[2];
                                string lockInAngleValue = values[3];

                                LockInXDataChannel.UpdateCurrentValue(lockInXValue.ScpiConvert<double>());
                                LockInYDataChannel.UpdateCurrentValue(lockInYValue.ScpiConvert<double>());
                                LockInMagnitudeDataChannel.UpdateCurrentValue(lockInMagnitude.ScpiConvert<double>());
                                LockInAngleDataChannel.UpdateCurrentValue(lockInAngleValue.ScpiConvert<double>());
                            },
                            () =>
                            {
                                LockInXDataChannel.UpdateCurrentValue(LockInXImmediate);
                                LockInYDataChannel.UpdateCurrentValue(LockInYImmediate);
                                LockInMagnitudeDataChannel.UpdateCurrentValue(LockInMagnitudeImmediate);
                                LockInAngleDataChannel.UpdateCurrentValue(LockInAngleImmediate);
                            });

                        dynamicQueryBuilder.RegisterQuery(LiaFrequencyScpi,
                            s => LockInFrequencyDataChannel.UpdateCurrentValue(s.ScpiConvert<double>()),
                            () => LockInFrequencyDataChannel.UpdateCurrentValue(LockInFrequency));
                    }

                    dynamicQueryBuilder.RegisterQuery(LiaTimeConstantScpi,
                        s => LockInTimeConstantDataChannel.UpdateCurrentValue(s.ScpiConvert<double>()),
                        () => LockInTimeConstantDataChannel.UpdateCurrentValue(LockInTimeConstant));
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The display-mode query exists only from FirmwareVersion16. Older firmware would
            // reject the command.
            if (base.FirmwareVersion >= FirmwareVersion16)
            {
                // The fallback reads Simulator.DisplayMode, so it depends on the simulator being
                // present.
                dynamicQueryBuilder.RegisterQuery(DisplayModeScpi, s => LastDisplayMode = M81MeasureDisplayModeExtensions.FromScpi(s), () => LastDisplayMode = Simulator.DisplayMode);
            }

            void UpdateResistanceChannel()
            {
                // Both checks must hold: resistance must be supported, and the firmware must be
                // able to report NaN, so that an invalid reading comes back as NaN rather than an
                // error. The simulator always passes both checks.
                if (FirmwareSupportsResistance() && FirmwareSupportsNaNResistance())
                {
                    _ = Resistance;
                }
            }
        }

        #endregion

        #region public properties

        /// <summary>
        /// Suffix for immediate fetch queries, empty on firmware that does not support it.
        /// </summary>
        public string ImmediateScpi
        {
            get
            {
                // Older firmware has no :IMM suffix. The plain fetch is then used, which returns
                // the last completed value.
                if (GetXipFirmwareVersion() < ImmediateFirmwareVersion)
                {
                    return string.Empty;
                }

                return ":IMM";
            }
        }

        #endregion

        #region protected properties

        /// <summary>
        /// Measure SCPI interface.
        /// </summary>
        protected override string ModuleTypeScpi
        {
            get { return "SENS"; }
        }

        /// <summary>
        /// Cancellation token source for an in-progress long running process (READ? or INFINITE).
        /// </summary>
        protected CancellationTokenSource CancellationTokenSource { get; private set; }

        /// <summary>
        /// Asserts SimulatorBase as a M81MeasureSimulatorBase.
        /// </summary>
        protected M81MeasureSimulatorBase Simulator
        {
            // This cast fails if SimulatorBase holds a simulator of another type.
            get { return (M81MeasureSimulatorBase)SimulatorBase; }
            set { SimulatorBase = value; }
        }

        /// <summary>
        /// Engine from which to request data feed support.
        /// </summary>
        protected IDataFeedEngine DataFeedEngine { get; }
        #endregion

        #region private properties

        private string MeasureModeScpi => ModuleScpiAddress + ":MODE";

        private string DcImmediateScpi => ":FETC:" + ModuleScpiAddress + ":DC" + ImmediateScpi + "?";

        private string LockInDcImmediateScpi => ":FETC:" + ModuleScpiAddress + ":LIA:DC" + ImmediateScpi + "?";

        private string LockInDcScpi => ":FETC:" + ModuleScpiAddress + ":LIA:DC?";

        private string AveragingTimeScpi => ModuleScpiAddress + ":NPLC";

        private string RmsImmediateScpi => ":FETC:" + ModuleScpiAddress + ":RMS" + ImmediateScpi + "?";

        private string PeakToPeakImmediateScpi => ":FETC:" + ModuleScpiAddress + ":PTP" + ImmediateScpi + "?";

        private string LockInXImmediateScpi => ":FETC:" + ModuleScpiAddress + ":LIA:X" + ImmediateScpi + "?";

        private string LockInYImmediateScpi => ":FETC:" + ModuleScpiAddress + ":LIA:Y" + ImmediateScpi + "?";

        private string LockInMagnitudeImmediateScpi => ":FETC:" + ModuleScpiAddress + ":LIA:R" + ImmediateScpi + "?";

        private string LockInAngleImmediateScpi => ":FETC:" + ModuleScpiAddress + ":LIA:THET" + ImmediateScpi + "?";

        private string LiaFrequencyScpi => ":FETC:" + ModuleScpiAddress + ":LIA:FREQ?";

        private string LiaTimeConstantScpi => ModuleScpiAddress + ":LIA:TIME";

        private string DisplayModeScpi => ModuleScpiAddress + ":DISP";

        private string ReadStartScpi => ":READ:" + ModuleScpiAddress + ":STAR";

        private string ReadRunningScpi => ":READ:" + ModuleScpiAddress + ":RUNN?";

        private string ReadAbortScpi => ":READ:" + ModuleScpiAddress + ":ABOR";

        private string ReadResultScpi => ":READ:" + ModuleScpiAddress + ":RES:";

        private M81MeasureSettingsBase M81Settings => (M81MeasureSettingsBase)Settings;

        #endregion

        #region Virtual Protected Methods

        /// <summary>
        /// This method will be called when the monitor pane template is constructed.
        /// The result replaces the *.EmbeddedView property on the monitor pane.
        /// </summary>
        protected abstract UserControl GetMonitorView(IMonitorPaneTemplate template);

        /// <summary>
        /// indication that the driver can abruptly disconnect from the instrument it is connected to.
        /// </summary>
        private void DisconnectCallback()
        {
            // This waits at most one refresh interval for a data-channel refresh to finish, then
            // completes the disconnect either way.
            dataChannelRefreshResetEvent.Wait(DataChannelRefreshInterval);

            OnDisconnectionComplete();
        }

        /// <summary>
        /// applys settings for all setters on the module with configuraitons if any settings were set.
        /// </summary>
        protected virtual void ApplySettings()
        {
            // Averaging time is applied before the mode.
            if (M81Settings.ApplyAveragingTime)
            {
                AveragingTime = M81Settings.AveragingTime;
            }

            if (M81Settings.ApplyMode)
            {
                MeasureMode = M81Settings.Mode;
            }

            if (M81Settings.ApplyPreferredDisplayMode &&
                FirmwareVersion >= FirmwareVersion16)
            {
                // The display mode is derived from the mode being applied, or from the
                // instrument's current mode when no mode is being applied.
                MeasureMode mode =
                    M81Settings.ApplyMode ? M81Settings.Mode : MeasureMode;

                M81MeasureDisplayMode displayMode;

                switch (mode)
                {
                    case MeasureMode.Dc:
                        // A preferred display that matches the mode's primary view maps to
                        // Default; any other preference maps to that mode's alternate view. For
                        // example, in DC mode a preference of DC gives Default, and anything else
                        // gives RelativeDC.
                        displayMode = M81Settings.PreferredDisplayMode == M81MeasureDisplayMode.DC ? M81MeasureDisplayMode.Default : M81MeasureDisplayMode.RelativeDC;
                        break;

                    case MeasureMode.Ac:
                        displayMode = M81Settings.PreferredDisplayMode == M81MeasureDisplayMode.TotalRMS ? M81MeasureDisplayMode.Default : M81MeasureDisplayMode.RelativeRMS;
                        break;

                    case MeasureMode.Lia:
                        displayMode = M81Settings.PreferredDisplayMode == M81MeasureDisplayMode.Rectangular ? M81MeasureDisplayMode.Default : M81MeasureDisplayMode.Polar;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException(
                            $"Unrecognized M81 measure module measurement mode: {mode.GetDescription()}.");
                }

                DisplayMode = displayMode;
                // The cache is set again here because the DisplayMode setter skips updating it in
                // simulation.
                LastDisplayMode = displayMode;
            }

            if (M81Settings.ApplyFilterEnabled)
            {
                FilterEnabled = M81Settings.FilterEnabled;
            }

            if (M81Settings.ApplyLowpassCornerFrequency)
            {
                LowpassCornerFrequency = M81Settings.LowpassCornerFrequency;
            }

            if (M81Settings.ApplyLowpassRolloff)
            {
                LowpassRolloff = M81Settings.LowpassRolloff;
            }

            if (M81Settings.ApplyHighpassCornerFrequency)
            {
                HighpassCornerFrequency = M81Settings.HighpassCornerFrequency;
            }

            if (M81Settings.ApplyHighpassRolloff)
            {
                HighpassRolloff = M81Settings.HighpassRolloff;
            }

            if (M81Settings.ApplyFilterOptimization)
            {
                FilterOptimization = M81Settings.FilterOptimization;
            }

            if (M81Settings.ApplyReferenceSource)
            {
                ReferenceSource = M81Settings.ReferenceSource;
            }

            if (M81Settings.ApplyReferenceHarmonic)
            {
                ReferenceHarmonic = M81Settings.ReferenceHarmonic;
            }

            if (M81Settings.ApplyReferencePhaseShift)
            {
                // Auto-phase takes the place of the stored phase shift when enabled.
                if (M81Settings.UseAutoPhase)
                {
                    AutoPhase();
                }
                else
                {
                    ReferencePhaseShift = M81Settings.ReferencePhaseShift;
                }
            }

            if (M81Settings.ApplyLockInTimeConstant)
            {
                LockInTimeConstant = M81Settings.LockInTimeConstant;
            }

            if (M81Settings.ApplyLockInRolloff)
            {
                LockInRolloff = M81Settings.LockInRolloff;
            }

            if (M81Settings.ApplyLockInAveragingFilterEnabled)
            {
                LockInAveragingFilterEnabled = M81Settings.LockInAveragingFilterEnabled;

                // Reference cycles are applied only when the averaging filter is on, as read back
                // from the instrument after being set.
                if (LockInAveragingFilterEnabled && M81Settings.ApplyReferenceCycles)
                {
                    ReferenceCycles = M81Settings.ReferenceCycles;
                }
            }

            if (M81Settings.ApplyResistanceSource)
            {
                ResistanceSource = M81Settings.ResistanceSource;
            }

            if (M81Settings.ApplyLockInHighpassDigitalFilterEnabled)
            {
                LockInHighpassDigitalFilterEnabled = M81Settings.LockInHighpassDigitalFilterEnabled;
            }
        }

        /// <summary>
        /// overridable method to log messages.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="category"></param>
        protected virtual void Log(string message, Category category)
        {
            platformLogger.Log($"{this.DriverName} ({Name}):  {message}", category);
        }

        /// <summary> Instantiate data channels and add them to the base dictionary of known channels. </summary>
        protected virtual void InstantiateDataChannels()
        {
            // DC is the initial default channel until SetDefaultDataChannel runs.
            DcDataChannel = new DataChannel(Name, DcDataChannelName, "Measure: DC value", measureDataType, DataChannelRefreshInterval) { IsDefault = true };
            // Adding a name already in the dictionary throws, so this method must run only once
            // per driver instance.
            DataChannels.Add(DcDataChannel.ChannelName, DcDataChannel);

            RmsDataChannel = new DataChannel(Name, RmsDataChannelName, "Measure: RMS value", measureDataType, DataChannelRefreshInterval);
            DataChannels.Add(RmsDataChannel.ChannelName, RmsDataChannel);

            PeakToPeakDataChannel = new DataChannel(Name, PeakToPeakDataChannelName, "Measure: Peak-to-peak value", measureDataType, DataChannelRefreshInterval);
            DataChannels.Add(PeakToPeakDataChannel.ChannelName, PeakToPeakDataChannel);

            LockInTimeConstantDataChannel = new DataChannel(Name, LockInTimeConstantDataChannelName, "Measure: Lock-in time constant", DataType.Time, DataChannelRefreshInterval);
            DataChannels.Add(LockInTimeConstantDataChannel.ChannelName, LockInTimeConstantDataChannel);

            LockInXDataChannel = new DataChannel(Name, LockInXDataChannelName, "Measure: Lock-in X-value", measureDataType, DataChannelRefreshInterval);
            DataChannels.Add(LockInXDataChannel.ChannelName, LockInXDataChannel);

            LockInYDataChannel = new DataChannel(Name, LockInYDataChannelName, "Measure: Lock-in Y-value", measureDataType, DataChannelRefreshInterval);
            DataChannels.Add(LockInYDataChannel.ChannelName, LockInYDataChannel);

            LockInMagnitudeDataChannel = new DataChannel(Name, LockInMagnitudeDataChannelName, "Measure: Lock-in magnitude", measureDataType, DataChannelRefreshInterval);
            DataChannels.Add(LockInMagnitudeDataChannel.ChannelName, LockInMagnitudeDataChannel);

            LockInAngleDataChannel = new DataChannel(Name, LockInAngleDataChannelName, "Measure: Lock-in angle", DataType.Time, DataChannelRefreshInterval);
            DataChannels.Add(LockInAngleDataChannel.ChannelName, LockInAngleDataChannel);

            LockInFrequencyDataChannel = new DataChannel(Name, LockInFrequencyDataChannelName, "Measure: Lock-in frequency", DataType.Time, DataChannelRefreshInterval);
            DataChannels.Add(LockInFrequencyDataChannel.ChannelName, LockInFrequencyDataChannel);

            ResistanceDataChannel = new DataChannel(Name, ResistanceDataChannelName, "Measure: Resistance", DataType.Resistance, DataChannelRefreshInterval);
            DataChannels.Add(ResistanceDataChannel.ChannelName, ResistanceDataChannel);

            ResistanceRangeDataChannel = new DataChannel(Name, ResistanceRangeDataChannelName, "Measure: Resistance range", DataType.Resistance, DataChannelRefreshInterval);
            DataChannels.Add(ResistanceRangeDataChannel.ChannelName, ResistanceRangeDataChannel);

            ResistanceQuadratureDataChannel = new DataChannel(Name, ResistanceQuadratureDataChannelName, "Measure: Resistance quadrature", DataType.Time, DataChannelRefreshInterval);
            DataChannels.Add(ResistanceQuadratureDataChannel.ChannelName, ResistanceQuadratureDataChannel);

            ResistancePhaseDataChannel = new DataChannel(Name, ResistancePhaseDataChannelName, "Measure: Resistance phase", DataType.Time, DataChannelRefreshInterval);
            DataChannels.Add(ResistancePhaseDataChannel.ChannelName, ResistancePhaseDataChannel);

            ResistanceMagnitudeDataChannel = new DataChannel(Name, ResistanceMagnitudeDataChannelName, "Measure: Resistance magnitude", DataType.Time, DataChannelRefreshInterval);
            DataChannels.Add(ResistanceMagnitudeDataChannel.ChannelName, ResistanceMagnitudeDataChannel);

            platformLogger.Log("M81 measure driver data channels instantiated.", Category.Debug, Priority.None);
        }

        /// <summary>
        /// Set the default data channel, based on module state.
        /// </summary>
        protected void SetDefaultDataChannel()
        {
            //Clear current IsDefault flag.
            foreach (DataChannel d in DataChannels.Values)
            {
                d.IsDefault = false;
            }

            // The backing fields are used here, so this method is safe to call from inside their
            // setters.
            switch (lastMeasureMode)
            {
                case MeasureMode.Dc:
                    switch (lastDisplayMode)
                    {
                        case M81MeasureDisplayMode.Default:
                        case M81MeasureDisplayMode.DC:
                        case M81MeasureDisplayMode.RelativeDC:
                        case M81MeasureDisplayMode.PeakToPeak:
                        case M81MeasureDisplayMode.TotalRMS:
                        case M81MeasureDisplayMode.RelativeRMS:
                        case M81MeasureDisplayMode.Polar:
                        case M81MeasureDisplayMode.Rectangular:
                            // In DC mode, every display other than Resistance defaults to the DC
                            // channel.
                            DataChannels[DcDataChannelName].IsDefault = true;
                            break;

                        case M81MeasureDisplayMode.Resistance:
                            DataChannels[ResistanceDataChannelName].IsDefault = true;
                            break;

                        default:
                            // The exception reports DisplayMode through its getter, which queries
                            // the instrument.
                            throw new ArgumentOutOfRangeException(nameof(DisplayMode), DisplayMode, null);
                    }
                    break;

                case MeasureMode.Ac:
                    switch (lastDisplayMode)
                    {
                        case M81MeasureDisplayMode.PeakToPeak:
                            DataChannels[PeakToPeakDataChannelName].IsDefault = true;
                            break;

                        case M81MeasureDisplayMode.Default:
                        case M81MeasureDisplayMode.DC:
                        case M81MeasureDisplayMode.RelativeDC:
                        case M81MeasureDisplayMode.Resistance:
                        case M81MeasureDisplayMode.TotalRMS:
                        case M81MeasureDisplayMode.RelativeRMS:
                        case M81MeasureDisplayMode.Polar:
                        case M81MeasureDisplayMode.Rectangular:
                            DataChannels[RmsDataChannelName].IsDefault = true;
                            break;

                        default:
                            throw new ArgumentOutOfRangeException(nameof(DisplayMode), DisplayMode, null);
                    }
                    break;

                case MeasureMode.Lia:
                    switch (lastDisplayMode)
                    {
                        case M81MeasureDisplayMode.Resistance:
                            // In lock-in mode, the Resistance display uses the resistance
                            // magnitude channel; every other display uses the lock-in magnitude.
                            DataChannels[ResistanceMagnitudeDataChannelName].IsDefault = true;
                            break;

                        case M81MeasureDisplayMode.Default:
                        case M81MeasureDisplayMode.DC:
                        case M81MeasureDisplayMode.RelativeDC:
                        case M81MeasureDisplayMode.PeakToPeak:
                        case M81MeasureDisplayMode.TotalRMS:
                        case M81MeasureDisplayMode.RelativeRMS:
                        case M81MeasureDisplayMode.Polar:
                        case M81MeasureDisplayMode.Rectangular:
                            DataChannels[LockInMagnitudeDataChannelName].IsDefault = true;
                            break;

                        default:
                            throw new ArgumentOutOfRangeException(nameof(DisplayMode), DisplayMode, null);
                    }
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(MeasureMode), MeasureMode, null);
            }
        }

        private bool FirmwareSupportsResistance()
        {
            if (IsSimulated)
            {
                return true;
            }

            return FirmwareVersion >= ResistanceFirmwareVersion;
        }

        private bool FirmwareSupportsNaNResistance()
        {
            if (IsSimulated)
            {
                return true;
            }

            return FirmwareVersion >= ResistanceNaNFirmwareVersion;
        }

        /// <summary>
        /// Chooses between the synchronous READ? query and the asynchronous start/poll/result
        /// sequence by firmware version. Firmware older than AsyncReadFirmwareVersion only has the
        /// single blocking READ? form. The caller name is captured so that a failure message names
        /// the property that was read, for example "'Rms' failed."
        /// </summary>
        private double SyncOrAsyncReadHelper(string querySegment, string requiredMode, [CallerMemberName] string caller = null)
        {
            double DoSyncRead()
            {
                try
                {
                    // The timeout passed to QueryOpc is in milliseconds and comes from
                    // ReadTimeoutInSeconds. For example, 2.5 s becomes 2500 ms; the cast
                    // truncates, so 0.0015 s becomes 1 ms.
                    return this.QueryOpc<double>(
                        ":READ:" + ModuleScpiAddress + ":" + querySegment + "?",
                        (int)(ReadTimeoutInSeconds * 1000));
                }
                catch (InvalidOperationException)
                {
                    // ThrowOnFailedRead always throws, so the NaN return is never reached. It is
                    // there only to satisfy the compiler's requirement that every path returns a
                    // value.
                    ThrowOnFailedRead();
                    return double.NaN;
                }
            }

            double DoAsyncRead()
            {
                int pollingDelayInMilliseconds = 10;
                DateTime startTime = DateTime.Now;
                // The deadline is fixed once, before polling starts. Time spent inside ReadStart,
                // ReadRunning and ReadResult counts against the same budget.
                DateTime endTime = startTime.AddSeconds(ReadTimeoutInSeconds);

                try
                {
                    // A fresh token source is created for each read so that Abort and
                    // CancelLongRunningProcesses cancel only this read. The finally block disposes
                    // it and sets it to null, so a cancel between reads does nothing.
                    CancellationTokenSource = new CancellationTokenSource();
                    ReadStart();

                    while (DateTime.Now < endTime && !CancellationTokenSource.IsCancellationRequested)
                    {
                        // ReadRunning going false means the instrument has finished the read. The
                        // result is fetched right away, before the next sleep.
                        if (!ReadRunning)
                        {
                            double result;
                            // ReadResult fetches the mode's own result (RMS in AC, else DC); any other
                            // segment is fetched by name.
                            if (querySegment == (LastMeasureMode == MeasureMode.Ac ? "RMS" : "DC"))
                            {
                                result = ReadResult();
                            }
                            else
                            {
                                string[] rawResult = Query(ReadResultScpi + querySegment + "?;*OPC?").Split(';');
                                if (rawResult.Length < 2)
                                {
                                    result = double.NaN;
                                    Communicator.Write("SYST:ERR:CLE");
                                }
                                else
                                {
                                    result = rawResult[0].ScpiConvert<double>();
                                }
                            }
                            // ReadResult returns NaN when the instrument's reply lacks the *OPC?
                            // part. Here that is treated as a mode mismatch and raised as
                            // InvalidOperationException.
                            if (double.IsNaN(result))
                            {
                                ThrowOnFailedRead();
                            }
                            return result;
                        }

                        // The polling delay doubles each pass, starting at 10 ms and capped at 100
                        // ms: 10, 20, 40, 80, 100, 100 and so on. Short reads return quickly, and
                        // long ones do not flood the bus.
                        Thread.Sleep(pollingDelayInMilliseconds);

                        // Ramp up to 100ms.
                        pollingDelayInMilliseconds = Math.Min(pollingDelayInMilliseconds * 2, 100);
                    }
                    // Reached on timeout or on cancellation. The instrument-side read is aborted
                    // in both cases so that it does not keep running after the driver has stopped
                    // waiting.
                    ReadAbort();

                    // Cancellation is reported as NaN rather than as an exception. Only a real
                    // timeout throws.
                    if (CancellationTokenSource.IsCancellationRequested)
                    {
                        return double.NaN;
                    }

                    throw new TimeoutException($"Read timed out after {ReadTimeoutInSeconds} seconds");
                }
                finally
                {
                    CancellationTokenSource?.Dispose();
                    CancellationTokenSource = null;
                }
            }

            void ThrowOnFailedRead()
            {
                throw new InvalidOperationException("'" + caller + "' failed.  The module must be in " + requiredMode + " mode.");
            }

            ThrowIfNotConnected();

            // FirmwareVersion is compared as a date-like integer. Any value below
            // AsyncReadFirmwareVersion takes the blocking path.
            if (FirmwareVersion < AsyncReadFirmwareVersion)
            {
                // Use the old synchronous READ? behavior.
                return DoSyncRead();
            }

            return DoAsyncRead();
        }

        #endregion
    }
}
