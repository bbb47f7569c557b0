/*
 * Holds the settings of one sequence step that runs an M81 instrument as a measurement stream, a
 * source sweep or a swept measurement stream, and turns them into script text. Three source-module
 * and three measure-module settings objects, keyed 1 to 3, receive the mode and shared timing
 * values from this node's setters. Their change events flow back to rebuild the device list and
 * the swept row count. Stream length and real-time timing values are kept consistent by setters
 * that recompute each other under re-entry guards. BuildScript writes an init subroutine and a
 * per-run subroutine whose content depends on the mode.
 */
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementSteps.Enums;
using PrisaDex.MeasurementSteps.Models;
using PrisaDex.MeasurementSteps.Validators;
using PrisaDex.Measures;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.Sources;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace PrisaDex.MeasurementSteps
{
    /// <summary>
    /// <see cref="Node"/> for creating a M81 measurement stream.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class M81StreamMeasurementNode : M81FetchMeasurementNodeBase
    {
        /// <summary>
        ///     The maximum rows per seconds that can be used.
        /// </summary>
        public const double MaxRowsPerSecondForM81 = 5000.0;

        /// <summary>
        ///     The maximum data rate in kilobytes per seconds that can be used.
        /// </summary>
        public const double MaxDataRateInKbps = 200;

        /// <summary>
        /// Controls the set of UI Controls that are visible.
        /// </summary>
        public const SweepStreamStepMode DefaultSweepStreamStepMode = SweepStreamStepMode.MeasurementStream;

        /// <summary>
        /// The default <see cref="StreamLengthMode"/>.
        /// </summary>
        public const StreamLengthMode DefaultStreamLengthMode = StreamLengthMode.RowCount;

        /// <summary>
        ///     The default rows per second.
        /// </summary>
        public const double DefaultRowRate = 10.0;

        /// <summary>
        ///     The default row size.
        /// </summary>
        public const int DefaultRowSize = 0;

        /// <summary>
        ///     The default kilobyte rate.
        /// </summary>
        public const double DefaultKByteRate = 0.0;

        /// <summary>
        ///     The default stream time in seconds.
        /// </summary>
        public const double DefaultStreamTimeInSeconds = 0.5;

        /// <summary>
        ///     The default to create display table.
        /// </summary>
        public const bool DefaultShouldCreateTable = true;

        /// <summary>
        /// The default <see cref="CoordinatedTimingInitialDelayInSeconds"/> amount.
        /// </summary>
        public const double DefaultCoordinatedTimingInitialDelayInSeconds = 0.1;

        /// <summary>
        /// The default <see cref="CoordinatedTimingUserBlankingDelayInSeconds"/> amount.
        /// </summary>
        public const double DefaultCoordinatedTimingUserBlankingDelayInSeconds = 0.1;

        /// <summary>
        /// The default <see cref="CoordinatedTimingMeasureAveragingTimeInNplc"/>.
        /// </summary>
        public const double DefaultCoordinatedTimingSweepAveragingTimeInNplc = 3.0;

        /// <summary>
        /// The default <see cref="CoordinatedTimingNumberOfPointsPerStep"/>.
        /// </summary>
        public const int DefaultCoordinatedTimingNumberOfPointsPerStep = 1;

        /// <summary>
        /// The default <see cref="CoordinatedTimingIndependentParameter"/>.
        /// </summary>
        public const CoordinatedTimingIndependentParameter DefaultCoordinatedTimingIndependentParameter = CoordinatedTimingIndependentParameter.AveragingTime;

        /// <summary>
        /// The default <see cref="CoordinatedTimingSourceDwellTimeInSeconds"/>.
        /// </summary>
        public const double DefaultCoordinatedTimingSourceDwellTimeInSeconds = 0.05;

        /// <summary>
        /// The default stream scan rate in Hz derived from the dwell time and the number of sweep points.
        /// </summary>
        public const double DefaultCoordinatedTimingStreamRateInHz = 20.0;

        /// <summary>
        /// The default <see cref="CoordinatedTimingSampleIntervalMode"/>.
        /// </summary>
        public const SampleIntervalMode DefaultCoordinatedTimingSampleIntervalMode = SampleIntervalMode.HighQualityData;

        /// <summary>
        /// Legacy measurement name to check for when deserializing
        /// </summary>
        private const string LegacyMeasurementName = "M81 Stream Measurement";

        /// <summary>
        ///     The validator for this node. This should be passed in when the node is loaded.
        /// </summary>
        private M81StreamMeasurementNodeValidator validator;

        /// <summary>
        /// Comes from serialization and is replaced by <see cref="RowCount"/>.
        /// </summary>
        private bool? rowCountMode;

        /// <summary>
        /// The number of rows that will be returned.
        /// </summary>
        private int rowCount;

        /// <summary>
        /// Rows per second.
        /// </summary>
        private double rowRate;

        /// <summary>
        /// The amount of time that the stream will be open for.
        /// </summary>
        private double streamTimeInSeconds;

        /// <summary>
        /// The current <see cref="StreamLengthMode"/>.
        /// </summary>
        private StreamLengthMode streamLengthMode;
        /// <summary>
        /// Backing fields for the obsolete members below. Nothing in this class assigns them
        /// anything but null, so their getters always return null. Their setters only forward a
        /// loaded value into module 1 and then reset the field.
        /// </summary>
        private DeviceInfo selectedSweepDevice;
        private SweepStreamStepMode sweepStreamStepMode;
        private bool? sweepEnabled;
        private int? sweepPoints;
        private SourceMode? sweepSourceMode;
        private SweepMode? sweepMode;
        private SweepDirection? sweepDirection;
        private double? sweepBlankingTimeInSeconds;
        private int? sweepAveragingTimeInNplc;
        private double? sweepDwellTimeInSeconds;
        private bool? sweepRoundTrip;
        private SourceSweepSpacing? sweepSpacing;
        private double? sweepTotalTimeInSeconds;
        private double? voltageAmplitude;
        private double? voltageSweepStart;
        private double? voltageSweepEnd;
        private double? voltageRange;
        private bool? voltageAutoRangeEnabled;
        private double? currentAmplitude;
        private double? currentSweepStart;
        private double? currentSweepEnd;
        private double? currentRange;
        private bool? currentAutoRangeEnabled;
        /// <summary>
        /// Backing stores for the real-time timing properties. Their setters copy each value into
        /// the modules, then let UpdateCoordinatedTimingParameterValues rederive the other two of
        /// averaging time, dwell time and stream rate.
        /// </summary>
        private double coordinatedTimingInitialDelayInSeconds;
        private double coordinatedTimingUserBlankingDelayInSeconds;
        private int coordinatedTimingNumberOfPointsPerStep;
        private SampleIntervalMode coordinatedTimingSampleIntervalMode;
        private double coordinatedTimingMeasureAveragingTimeInNplc;
        private double coordinatedTimingSourceDwellTimeInSeconds;
        private double coordinatedTimingStreamRateInHz;
        private CoordinatedTimingIndependentParameter coordinatedTimingIndependentParameter;

        /// <summary>
        /// Set while UpdateCoordinatedTimingParameterValues writes derived values through the
        /// public setters. Each of those setters calls back into that method, which returns at once
        /// while this is true, so one user edit derives values once instead of recursing. The local
        /// helpers clear it in finally blocks.
        /// </summary>
        private bool coordinatedTimingCalculationInProgress;

        /// <summary>
        /// Prevents recalculating stream length data when the RowCount and StreamTimeInSeconds properties update each other.
        /// </summary>
        private bool streamLengthCalculationInProgress;

        /// <summary>
        /// Row count and duration of the swept measurement stream. They are not data members;
        /// RecalculateCoordinatedTimingStreamRowCount and RecalculateCoordinatedTimingStreamTime
        /// rebuild them from the source modules and the stream rate whenever those change.
        /// </summary>
        private int coordinatedTimingStreamRowCount;
        private double coordinatedTimingStreamTimeInSeconds;

        /// <summary>
        /// Gets or sets the <see cref="M81StreamMeasurementNode"/>'s M81 PowerlineFrequency.
        /// This sets the Real-time timing default averaging time values.
        /// </summary>
        public double PowerlineFrequency { get; private set; } = 60;

        /// <summary>
        ///     Initializes a new instance of the <see cref="M81StreamMeasurementNode" /> class.
        /// </summary>
        public M81StreamMeasurementNode()
        {
            // Created before any setter runs, because the setters invoked by SetDefaultValues
            // validate the model through it.
            validator = new M81StreamMeasurementNodeValidator();
            Icon = ImageResourceLoader.LoadCallingAssemblyBitmap("M81SynchronousMeasurement.png");

            // Three setup tabs, matching the indices 0 to 2 that SetDefaultSetupTab picks per
            // mode.
            SetupTabsCount = 3;

            // The modules must exist before SetDefaultValues. Its mode and timing setters push
            // values into SourceModules and MeasureModules, and its module reset is skipped unless
            // each dictionary holds three entries.
            CreateSourceModules();
            CreateMeasureModules();

            // With the defaults, RowRate 10 is set while RowCount is still 0, giving a stream time
            // of 0 / 10 = 0. StreamTimeInSeconds 0.5 then sets RowCount to ceil(0.5 × 10) = 5.
            SetDefaultValues();
        }

        /// <summary>
        /// Whether the node is a single row measurement node and triggered slightly differently than stream nodes.
        /// </summary>
        public override bool IsSingleRowMeasurement => false;

        /// <inheritdoc />
        public override object[] NodeParameters
        {
            get => base.NodeParameters;

            set
            {
                base.NodeParameters = value;

                // Reads the parameters back through the getter after the base has stored them.
                // When the first one is a SweepStreamStepMode, the node switches to it, which also
                // renames the node and retargets the setup tab.
                if (NodeParameters != null && NodeParameters[0] is SweepStreamStepMode mode)
                    SweepStreamStepMode = mode;
            }
        }

        /// <summary>
        /// The rate the instrument can deliver: the requested rate becomes 5000 divided by a whole
        /// number. For example, RowRate 10 gives 5000 / 10 = 500, so the result is exactly 10.
        /// RowRate 3 gives 1666.67, rounded to 1667, so the result is 5000 / 1667 ≈ 2.9994. In
        /// swept mode the coordinated stream rate is used instead of RowRate.
        /// </summary>
        public double ActualRate
        {
            get
            {
                double maxRowsPerSecond = MaxRowsPerSecondForM81;
                double rate = SweptMeasurementSelected ? CoordinatedTimingStreamRateInHz : RowRate;

                // Math.Round uses its default to-even rounding for midpoints. A rate of 2000 gives
                // a quotient of 2.5, which rounds to 2, so the result is 2500; a quotient of 3.5
                // rounds to 4.
                return maxRowsPerSecond / Math.Round(maxRowsPerSecond / rate);
            }
        }

        /// <summary>
        /// The devices that are selected to use from the script.
        /// </summary>
        public override DeviceInfo SelectedInstrument
        {
            // The instrument is whatever sits first in DeviceMetadata.
            // UpdateDeviceMetadataForModules keeps it there when it rebuilds the list with module
            // devices after it.
            get => DeviceMetadata.FirstOrDefault();
            set
            {
                // Setting replaces the whole list with just the instrument; the module devices are
                // appended again by UpdateDeviceMetadataForModules below. A null value leaves the
                // list empty, and that method then returns without adding module devices.
                DeviceMetadata.Clear();

                if (value != null)
                    DeviceMetadata.Add(value);

                // The power-line frequency is read now only if the driver reports itself
                // connected. The ConnectionComplete subscription lets it be read once the
                // connection finishes. Timing values derived earlier are not recomputed by either
                // path.
                M81SourceMeasureSystemDriver m81Device = value?.Device as M81SourceMeasureSystemDriver;

                // in case device is not connected yet
                if (m81Device != null)
                {
                    m81Device.ConnectionComplete += SelectedInstrument_ConnectionComplete;
                    StoreM81PowerlineFrequency(m81Device);
                }

                UpdateDeviceMetadataForModules();

                RaisePropertyChanged(nameof(SelectedInstrument));

                // Validation runs after the device list is rebuilt, so it sees the new instrument
                // and the module devices together.
                ValidateModel(); // manual validation
            }
        }

        /// <summary>
        /// Source settings keyed 1, 2 and 3. Many members index these keys directly, so the
        /// dictionary must hold exactly those entries. Saved data replaces it on load, after which
        /// OnDeserialized wires the loaded objects up.
        /// </summary>
        [DataMember]
        public Dictionary<int, M81SourceModuleSettings> SourceModules { get; private set; }

        /// <summary>
        /// Measure settings keyed 1, 2 and 3, handled the same way as SourceModules.
        /// </summary>
        [DataMember]
        public Dictionary<int, M81MeasureModuleSettings> MeasureModules { get; private set; }

        [DataMember]
        public SweepStreamStepMode SweepStreamStepMode
        {
            get => sweepStreamStepMode;
            // Setting the mode renames the node to the mode's description and pushes the mode into
            // every module; the ?. skips the push while a load has not yet set the dictionaries.
            // It then raises change notices for the three derived mode flags and selects the
            // mode's default setup tab.
            set
            {
                sweepStreamStepMode = value;

                switch (sweepStreamStepMode)
                {
                    case SweepStreamStepMode.MeasurementStream:
                        Name = SweepStreamStepMode.MeasurementStream.GetDescription();
                        break;

                    case SweepStreamStepMode.SourceSweep:
                        Name = SweepStreamStepMode.SourceSweep.GetDescription();
                        break;

                    case SweepStreamStepMode.SweptMeasurementStream:
                        Name = SweepStreamStepMode.SweptMeasurementStream.GetDescription();
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // The modules keep their own copy of the mode. ConfigureMeasureMode reads the
                // measure module's SweptMeasurementSelected, so script output depends on this
                // propagation.
                SourceModules?.Values.ToList().ForEach(sm => sm.SweepStreamStepMode = SweepStreamStepMode);
                MeasureModules?.Values.ToList().ForEach(mm => mm.SweepStreamStepMode = SweepStreamStepMode);

                RaisePropertyChanged(nameof(SweepStreamStepMode));
                RaisePropertyChanged(nameof(StreamModeSelected));
                RaisePropertyChanged(nameof(SweepModeSelected));
                RaisePropertyChanged(nameof(SweptMeasurementSelected));

                SetDefaultSetupTab();

                // manual validation
                ValidateModel();
            }
        }

        /// <summary>
        /// Whether the current stream settings are relevant to measurement or swept measurement.
        /// </summary>
        public bool StreamModeSelected =>
            SweepStreamStepMode != SweepStreamStepMode.SourceSweep;

        /// <summary>
        /// Whether the current stream settings are relevant to source sweeps only.
        /// </summary>
        public bool SweepModeSelected =>
            SweepStreamStepMode != SweepStreamStepMode.MeasurementStream;

        /// <summary>
        /// MeasurementStream sets only StreamModeSelected. SourceSweep sets only SweepModeSelected.
        /// SweptMeasurementStream makes all three flags true.
        /// </summary>
        public bool SweptMeasurementSelected =>
            SweepStreamStepMode == SweepStreamStepMode.SweptMeasurementStream;

        /// <summary>
        /// True when at least one source module has a device chosen (its name is not the "[Unused]"
        /// placeholder) and sweeping enabled. AssembleSubroutine uses it to decide whether a
        /// source-sweep-only run gets a SweepInitiate and a wait loop.
        /// </summary>
        public bool SweepDeviceSelected =>
            SourceModules.Any(s => s.Value.SelectedSweepDeviceName != "[Unused]"
                                   && s.Value.SweepEnabled);

        #region Real-time timing properties

        /// <summary>
        /// Initial delay before a coordinated sweep. It is stored, pushed to every source module as
        /// its coordinated initial delay, and then the timing trio is rederived; the delay itself
        /// takes no part in that derivation.
        /// </summary>
        [DataMember]
        public double CoordinatedTimingInitialDelayInSeconds
        {
            get => coordinatedTimingInitialDelayInSeconds;
            set
            {
                coordinatedTimingInitialDelayInSeconds = value;

                RaisePropertyChanged(nameof(CoordinatedTimingInitialDelayInSeconds));

                SourceModules?.Values.ToList().ForEach(sm =>
                    sm.CoordinatedTimingSweepInitialDelayInSeconds = coordinatedTimingInitialDelayInSeconds);

                UpdateCoordinatedTimingParameterValues();
            }
        }

        /// <summary>
        /// Same flow as the initial delay, feeding each source module's coordinated user blanking
        /// delay. The script writes that delay only in swept-measurement mode.
        /// </summary>
        [DataMember]
        public double CoordinatedTimingUserBlankingDelayInSeconds
        {
            get => coordinatedTimingUserBlankingDelayInSeconds;
            set
            {
                coordinatedTimingUserBlankingDelayInSeconds = value;

                RaisePropertyChanged(nameof(CoordinatedTimingUserBlankingDelayInSeconds));

                SourceModules?.Values.ToList().ForEach(sm =>
                    sm.CoordinatedTimingSweepUserBlankingDelayInSeconds = coordinatedTimingUserBlankingDelayInSeconds);

                UpdateCoordinatedTimingParameterValues();
            }
        }

        /// <summary>
        /// Measure averaging time in power-line cycles, pushed to the measure modules only. With
        /// AveragingTime as the independent parameter, a change here sets dwell to points × NPLC /
        /// PowerlineFrequency and the rate to points / dwell.
        /// </summary>
        [DataMember]
        public double CoordinatedTimingMeasureAveragingTimeInNplc
        {
            get => coordinatedTimingMeasureAveragingTimeInNplc;
            set
            {
                coordinatedTimingMeasureAveragingTimeInNplc = value;

                RaisePropertyChanged(nameof(CoordinatedTimingMeasureAveragingTimeInNplc));

                MeasureModules?.Values.ToList().ForEach(mm =>
                    mm.CoordinatedTimingMeasureAveragingTimeInNplc = CoordinatedTimingMeasureAveragingTimeInNplc);

                UpdateCoordinatedTimingParameterValues();
            }
        }

        /// <summary>
        /// Samples per sweep step, pushed to the source modules only. Besides rederiving the
        /// timing, it rescales the swept stream row count, which is the largest sweep point count
        /// times this value.
        /// </summary>
        [DataMember]
        public int CoordinatedTimingNumberOfPointsPerStep
        {
            get => coordinatedTimingNumberOfPointsPerStep;
            set
            {
                coordinatedTimingNumberOfPointsPerStep = value;

                RaisePropertyChanged(nameof(CoordinatedTimingNumberOfPointsPerStep));

                SourceModules?.Values.ToList().ForEach(sm =>
                    sm.CoordinatedTimingNumberOfPointsPerStep = CoordinatedTimingNumberOfPointsPerStep);

                UpdateCoordinatedTimingParameterValues();

                // Runs after the rederivation, so the count uses the new points value and the
                // refreshed duration follows from it.
                RecalculateCoordinatedTimingStreamRowCount();
            }
        }

        /// <summary>
        /// Source dwell per step in seconds, pushed to both module kinds. With DwellTime as the
        /// independent parameter it drives the other two values. Otherwise the derivation from the
        /// independent value overwrites the edit at once, unless that value is zero or NaN.
        /// </summary>
        [DataMember]
        public double CoordinatedTimingSourceDwellTimeInSeconds
        {
            get => coordinatedTimingSourceDwellTimeInSeconds;
            set
            {
                coordinatedTimingSourceDwellTimeInSeconds = value;

                RaisePropertyChanged(nameof(CoordinatedTimingSourceDwellTimeInSeconds));

                SourceModules?.Values.ToList().ForEach(sm =>
                    sm.CoordinatedTimingSweepDwellTimeInSeconds = CoordinatedTimingSourceDwellTimeInSeconds);

                MeasureModules?.Values.ToList().ForEach(mm =>
                    mm.CoordinatedTimingSourceDwellTimeInSeconds = CoordinatedTimingSourceDwellTimeInSeconds);

                UpdateCoordinatedTimingParameterValues();
            }
        }

        /// <summary>
        /// Coordinated stream rate in hertz. It is not pushed to modules; ActualRate, the data-rate
        /// figure and the CreateStream line read it directly.
        /// </summary>
        [DataMember]
        public double CoordinatedTimingStreamRateInHz
        {
            get => coordinatedTimingStreamRateInHz;
            set
            {
                coordinatedTimingStreamRateInHz = value;

                RaisePropertyChanged(nameof(CoordinatedTimingStreamRateInHz));
                RaisePropertyChanged(nameof(ActualRate));

                UpdateCoordinatedTimingParameterValues();

                // After the rederivation, the stream duration and KByteRate are refreshed. The
                // false argument reuses the stored row size instead of recounting the fetch items.
                RecalculateCoordinatedTimingStreamTime();
                UpdateRowSizeAndDataRate(false);
            }
        }

        /// <summary>
        /// Fixed-interval or high-quality sampling, pushed to both module kinds.
        /// ConfigureSweepSpecificSettings and ConfigureMeasureMode read the module copies to choose
        /// between the fixed-interval ranges and the auto-range settings.
        /// </summary>
        [DataMember]
        public SampleIntervalMode CoordinatedTimingSampleIntervalMode
        {
            get => coordinatedTimingSampleIntervalMode;
            set
            {
                coordinatedTimingSampleIntervalMode = value;

                RaisePropertyChanged(nameof(CoordinatedTimingSampleIntervalMode));

                SourceModules?.Values.ToList().ForEach(sm =>
                    sm.CoordinatedTimingSampleIntervalMode = CoordinatedTimingSampleIntervalMode);

                MeasureModules?.Values.ToList().ForEach(mm =>
                    mm.CoordinatedTimingSampleIntervalMode = CoordinatedTimingSampleIntervalMode);

                UpdateCoordinatedTimingParameterValues();
            }
        }

        /// <summary>
        /// Chooses which of averaging time, dwell time and stream rate the other two are derived
        /// from. Changing it rederives at once from the newly chosen value.
        /// </summary>
        [DataMember]
        public CoordinatedTimingIndependentParameter CoordinatedTimingIndependentParameter
        {
            get => coordinatedTimingIndependentParameter;
            set
            {
                coordinatedTimingIndependentParameter = value;

                RaisePropertyChanged(nameof(CoordinatedTimingIndependentParameter));

                UpdateCoordinatedTimingParameterValues();
            }
        }

        public int CoordinatedTimingStreamRowCount
        {
            get => coordinatedTimingStreamRowCount;
            set
            {
                // A changed count recomputes the duration at the current stream rate; for example,
                // 42 rows at 20 Hz give 2.1 s.
                if (SetProperty(ref coordinatedTimingStreamRowCount, value))
                    RecalculateCoordinatedTimingStreamTime();
            }
        }

        /// <summary>
        /// Derived duration of the swept stream, raised through SetProperty for display.
        /// </summary>
        public double CoordinatedTimingStreamTimeInSeconds
        {
            get => coordinatedTimingStreamTimeInSeconds;
            set =>
                SetProperty(ref coordinatedTimingStreamTimeInSeconds, value);
        }
        #endregion // Real-time timing properties

        #region Deprecated properties

        /// <summary>
        /// Deprecated.
        /// </summary>
        /// <remarks>
        /// This property previous allowed the user to select any device and then behaved as if it were only a <see cref="M81VoltageSourceDriver"/>.
        /// <see cref="M81CurrentMeasureDriver"/> did not work even though it was selectable.
        /// </remarks>
        [Obsolete]
        [DataMember]
        public DeviceInfo SelectedSweepDevice
        {
            get => selectedSweepDevice;
            set
            {
                // Null, which the getter always yields, is ignored. Data saved by this class
                // therefore carries these members without disturbing module 1.
                if (value == null)
                    return;

                selectedSweepDevice = null;
                SourceModules[1].SelectedSweepDevice = value; // assume was a Voltage Source on module 1
            }
        }

        /// <summary>
        /// Deprecated.
        /// </summary>
        /// <remarks>
        /// Replacement is <see cref="M81SourceModuleSettings.SweepMode"/>.
        /// </remarks>
        [Obsolete]
        [DataMember]
        public bool? SweepEnabled
        {
            get => sweepEnabled;
            set
            {
                if (!value.HasValue)
                    return;

                // true maps to a sweeping module 1 and false to a fixed one.
                SweepMode sweepMode = value.Value ? Enums.SweepMode.Sweep : Enums.SweepMode.Fixed;
                SourceModules[1].SweepMode = sweepMode; // assume was Module 1

                sweepEnabled = null;
            }
        }

        [Obsolete]
        [DataMember]
        public SourceMode? SweepSourceMode
        {
            get => sweepSourceMode;
            set
            {
                if (!value.HasValue)
                    return;

                sweepSourceMode = null;
                SourceModules[1].SourceMode = value.Value; // assume was Module 1
            }
        }

        [Obsolete]
        [DataMember]
        public SweepMode? SweepMode
        {
            get => sweepMode;
            set
            {
                if (!value.HasValue)
                    return;

                sweepMode = null;
                SourceModules[1].SweepMode = value.Value; // assume was a Voltage Source on module 1
            }
        }

        [Obsolete]
        [DataMember]
        public double? VoltageAmplitude
        {
            get =>
                voltageAmplitude;
            set
            {
                if (!value.HasValue)
                    return;

                voltageAmplitude = null;
                SourceModules[1].VoltageAmplitude = value.Value; // assume was Module 1
            }
        }

        [Obsolete]
        [DataMember]
        public double? VoltageSweepStart
        {
            get =>
                voltageSweepStart;
            set
            {
                if (!value.HasValue)
                    return;

                voltageSweepStart = null;
                SourceModules[1].VoltageSweepStart = value.Value; // assume was Module 1
            }
        }

        [Obsolete]
        [DataMember]
        public double? VoltageSweepEnd
        {
            get =>
                voltageSweepEnd;
            set
            {
                if (!value.HasValue)
                    return;

                voltageSweepEnd = null;
                SourceModules[1].VoltageSweepEnd = value.Value; // assume was Module 1
            }
        }

        [Obsolete]
        [DataMember]
        public double? VoltageRange
        {
            get =>
                voltageRange;
            set
            {
                if (!value.HasValue)
                    return;

                voltageRange = null;
                SourceModules[1].VoltageRange = value.Value; // assume was Module 1
            }
        }

        [Obsolete]
        [DataMember]
        public bool? VoltageAutoRangeEnabled
        {
            get => voltageAutoRangeEnabled;
            set
            {
                if (!value.HasValue)
                    return;

                voltageAutoRangeEnabled = null;
                SourceModules[1].VoltageAutoRangeEnabled = value.Value; // assume was Module 1
            }
        }

        [Obsolete]
        [DataMember]
        public double? CurrentAmplitude
        {
            get => currentAmplitude;
            set
            {
                if (!value.HasValue)
                    return;

                currentAmplitude = null;
                SourceModules[1].CurrentAmplitude = value.Value; // assume was Module 1
            }
        }

        [Obsolete]
        [DataMember]
        public double? CurrentSweepStart
        {
            get => currentSweepStart;
            set
            {
                if (!value.HasValue)
                    return;

                currentSweepStart = null;
                SourceModules[1].CurrentSweepStart = value.Value; // assume was Module 1
            }
        }

        [Obsolete]
        [DataMember]
        public double? CurrentSweepEnd
        {
            get => currentSweepEnd;
            set
            {
                if (!value.HasValue)
                    return;

                currentSweepEnd = null;
                SourceModules[1].CurrentSweepEnd = value.Value; // assume was Module 1
            }
        }

        [Obsolete]
        [DataMember]
        public double? CurrentRange
        {
            get =>
                currentRange;
            set
            {
                if (!value.HasValue)
                    return;

                currentRange = null;
                SourceModules[1].CurrentRange = value.Value; // assume was Module 1
            }
        }

        [Obsolete]
        [DataMember]
        public bool? CurrentAutoRangeEnabled
        {
            get =>
                currentAutoRangeEnabled;
            set
            {
                if (!value.HasValue)
                    return;

                currentAutoRangeEnabled = null;
                SourceModules[1].CurrentAutoRangeEnabled = value.Value; // assume was Module 1
            }
        }

        [Obsolete]
        [DataMember]
        public int? SweepPoints
        {
            get =>
                sweepPoints;
            set
            {
                if (!value.HasValue)
                    return;

                sweepPoints = null;
                SourceModules[1].SweepPoints = value.Value; // assume was Module 1
            }
        }

        [Obsolete]
        [DataMember]
        public double? SweepBlankingTimeInSeconds
        {
            get => sweepBlankingTimeInSeconds;
            set
            {
                if (!value.HasValue)
                    return;

                sweepBlankingTimeInSeconds = null;
                // The old blanking time becomes module 1's user blanking delay.
                SourceModules[1].SweepUserBlankingDelayInSeconds = value.Value; // assume was Module 1
            }
        }

        [Obsolete]
        [DataMember]
        public int? SweepAveragingTimeInNplc
        {
            get => sweepAveragingTimeInNplc;
            set
            {
                if (!value.HasValue)
                    return;

                sweepAveragingTimeInNplc = null;
                // The old averaging time belongs to the measure side, so it goes to measure module
                // 1 rather than a source module.
                MeasureModules[1].AveragingTimeInNplc = value.Value; // assume was Module 1
            }
        }

        [Obsolete]
        [DataMember]
        public double? SweepDwellTimeInSeconds
        {
            get =>
                sweepDwellTimeInSeconds;
            set
            {
                if (!value.HasValue)
                    return;

                sweepDwellTimeInSeconds = null;
                // The old dwell time becomes module 1's own sweep dwell, not the coordinated one.
                SourceModules[1].SweepSourceDwellTimeInSeconds = value.Value; // assume was Module 1
            }
        }

        [Obsolete]
        [DataMember]
        public double? SweepTotalTimeInSeconds
        {
            get => sweepTotalTimeInSeconds;
            set
            {
                if (!value.HasValue)
                    return;

                sweepTotalTimeInSeconds = null;
                SourceModules[1].SweepTotalTimeInSeconds = value.Value; // assume was Module 1
            }
        }

        [Obsolete]
        [DataMember]
        public SweepDirection? SweepDirection
        {
            get => sweepDirection;
            set
            {
                if (!value.HasValue)
                    return;

                // Forward needs no change. Reverse swaps module 1's start and end values for both
                // current and voltage, so a reversed sweep is stored as a forward one. For
                // example, a voltage start of 0 and end of 5 become a start of 5 and an end of 0.
                switch (value)
                {
                    case MCSPlatformCommon.Drivers.SweepDirection.Forward:
                        // do nothing (default but not saved)
                        break;

                    case MCSPlatformCommon.Drivers.SweepDirection.Reverse:
                        // swap start and end
                        var swap = SourceModules[1].CurrentSweepEnd; // assume was Module 1
                        var oldStart = SourceModules[1].CurrentSweepStart;
                        SourceModules[1].CurrentSweepStart = swap;
                        SourceModules[1].CurrentSweepEnd = oldStart;
                        swap = SourceModules[1].VoltageSweepEnd;
                        oldStart = SourceModules[1].VoltageSweepStart;
                        SourceModules[1].VoltageSweepStart = swap;
                        SourceModules[1].VoltageSweepEnd = oldStart;
                        break;

                    // Any value other than Forward or Reverse throws before the field is reset.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(value), value, null);
                }

                sweepDirection = null;
            }
        }

        [Obsolete]
        [DataMember]
        public bool? SweepRoundTrip
        {
            get => sweepRoundTrip;
            set
            {
                if (!value.HasValue)
                    return;

                sweepRoundTrip = null;
                SourceModules[1].SweepRoundTrip = value.Value; // assume was Module 1
            }
        }

        [Obsolete]
        [DataMember]
        public SourceSweepSpacing? SweepSpacing
        {
            get => sweepSpacing;
            set
            {
                if (!value.HasValue)
                    return;

                sweepSpacing = null;
                SourceModules[1].SweepSpacing = value.Value; // assume was Module 1
            }
        }

        /// <summary>
        /// Determines if the row count mode will be used or the stream time mode. This comes from serialization and
        /// is replaced with <see cref="StreamLengthMode"/>.
        /// </summary>
        [Obsolete]
        [DataMember]
        public bool? RowCountMode
        {
            get => rowCountMode;
            set
            {
                if (!value.HasValue)
                    return;

                rowCountMode = null;
                // true means the row count fixes the stream length; false means the time does.
                StreamLengthMode = value.Value ? StreamLengthMode.RowCount : StreamLengthMode.Time;
            }
        }
        #endregion // Deprecated properties

        /// <summary>
        /// Determines if the row count mode will be used or the stream time mode.
        /// </summary>
        [DataMember]
        public StreamLengthMode StreamLengthMode
        {
            get => streamLengthMode;
            set
            {
                // Switching modes recomputes nothing by itself. The mode decides, in the RowRate
                // setter, which of RowCount and StreamTimeInSeconds is kept when the rate changes.
                streamLengthMode = value;

                RaisePropertyChanged(nameof(StreamLengthMode));
                // IsDefault compares this mode with DefaultStreamLengthMode, so its notice is
                // raised too.
                RaisePropertyChanged(nameof(IsDefault));
            }
        }

        /// <summary>
        /// Rows per second.
        /// </summary>
        [DataMember]
        public double RowRate
        {
            get => rowRate;
            set
            {
                // An unchanged rate returns early, skipping the recalculation, notices and
                // validation.
                if (!SetProperty(ref rowRate, value))
                    return;

                // In Time mode the duration is kept and RowCount becomes ceil(time × rate); in
                // RowCount mode the count is kept and the time becomes count / rate. For example,
                // at a new rate of 30, 0.5 s gives 15 rows in Time mode, and 5 rows give about
                // 0.167 s in RowCount mode.
                if (StreamLengthMode == StreamLengthMode.Time)
                    RecalculateRowCount();
                else
                    RecalculateStreamTimeInSeconds();

                // A new rate rescales the data rate with the stored row size.
                UpdateRowSizeAndDataRate(false);
                RaisePropertyChanged(nameof(ActualRate));

                ValidateModel(); // manual validation
            }
        }

        /// <summary>
        /// The number of rows that will be returned.
        /// </summary>
        [DataMember]
        public int RowCount
        {
            get => rowCount;
            set
            {
                // Setting the count always recomputes the time, whatever StreamLengthMode is; for
                // example, 100 rows at 10 rows/s give 10 s.
                if (SetProperty(ref rowCount, value))
                    RecalculateStreamTimeInSeconds();
            }
        }

        /// <summary>
        /// The amount of time that the stream will be open for.
        /// </summary>
        [DataMember]
        public double StreamTimeInSeconds
        {
            get => streamTimeInSeconds;
            set
            {
                // Setting the time recomputes the count by rounding up; for example, 0.55 s at 3
                // rows/s gives ceil(1.65) = 2 rows. The guard then stops RowCount from writing 2 /
                // 3 s back, so the entered 0.55 s stays.
                if (SetProperty(ref streamTimeInSeconds, value))
                    RecalculateRowCount();
            }
        }

        /// <summary>
        /// Sum of the <see cref="StreamDataItem"/> <see cref="StreamDataItem.NumberOfBytes"/>.
        /// </summary>
        public int RowSize { get; private set; }

        /// <summary>
        /// The amount of data in KB/s that will be returned.
        /// </summary>
        public double KByteRate { get; private set; }

        /// <summary>
        ///     Gets whether this instance has the default values for all properties serialized values.
        /// </summary>
        public override bool IsDefault
        {
            get
            {
                // The node counts as default only if the base does and then every value below
                // matches its constant. Floating values are compared with MathHelper.AreEqual
                // rather than ==.
                bool isBaseDefault = base.IsDefault;

                if (!isBaseDefault)
                    return false;

                // Source modules 1 to 3 are checked through their own IsDefault.
                bool sourceModulesAreDefault = SourceModules[1].IsDefault
                                               && SourceModules[2].IsDefault
                                               && SourceModules[3].IsDefault;

                bool realTimeTimingSettingsAreDefault =
                    MathHelper.AreEqual(CoordinatedTimingInitialDelayInSeconds, DefaultCoordinatedTimingInitialDelayInSeconds)
                    && MathHelper.AreEqual(CoordinatedTimingUserBlankingDelayInSeconds, DefaultCoordinatedTimingUserBlankingDelayInSeconds)
                    && CoordinatedTimingNumberOfPointsPerStep == DefaultCoordinatedTimingNumberOfPointsPerStep
                    && CoordinatedTimingSampleIntervalMode == DefaultCoordinatedTimingSampleIntervalMode
                    && CoordinatedTimingIndependentParameter == DefaultCoordinatedTimingIndependentParameter
                    && MathHelper.AreEqual(CoordinatedTimingMeasureAveragingTimeInNplc, DefaultCoordinatedTimingSweepAveragingTimeInNplc)
                    && MathHelper.AreEqual(CoordinatedTimingSourceDwellTimeInSeconds, DefaultCoordinatedTimingSourceDwellTimeInSeconds)
                    && MathHelper.AreEqual(CoordinatedTimingStreamRateInHz, DefaultCoordinatedTimingStreamRateInHz);

                // ShouldCreateTable must be true, its default, for the node to count as default.
                return StreamLengthMode == DefaultStreamLengthMode
                       && MathHelper.AreEqual(StreamTimeInSeconds, DefaultStreamTimeInSeconds)
                       && MathHelper.AreEqual(RowRate, DefaultRowRate)
                       && sourceModulesAreDefault
                       && realTimeTimingSettingsAreDefault
                       && ShouldCreateTable;
            }
        }

        public override void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            // SourceSweep mode creates no stream, so it adds no metadata.
            if (SweepStreamStepMode == SweepStreamStepMode.SourceSweep)
                // no results for source sweep
                return;

            string? variableName = GetMeasurementResultsVariableName();
            string description = $"M81 DC Sweep Measurement {CurrentAddress} results";
            // The columns come from the same BuildStreamDataItems list that AssembleSubroutine
            // adds to the stream, so the declared columns match the streamed items in count and
            // order.
            List<StreamDataItem> streamDataItems = BuildStreamDataItems();
            IEnumerable<ColumnInfo> custColumnInfos = BuildColumnInfoList(streamDataItems);

            // Combines the address, description, results variable name, the builder's loops and
            // the column list into one metadata entry, which is then added to the builder.
            MeasurementResultsMetadata measurementResultsMetadata = this.GetMeasurementResultsMetadata(ScriptFriendlyAddress,
                description, variableName!, metadataBuilder.Loops, custColumnInfos.ToArray());

            metadataBuilder.AddMetadata(measurementResultsMetadata);
        }

        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            base.BuildScript(scriptBuilder); // shows table and declares variable

            // One global per node, named from its address. It is registered below only in the
            // stream modes and is also the variable that CreateStream fills.
            VariableInfo globalMeasurementResults = new(GetMeasurementResultsVariableName(), "MeasurementResults", null, null, true);

            // Writes the init subroutine, which is called once from the start of main. In the
            // stream modes it declares the results variable with the columns just built and, if
            // ShouldCreateTable is set, shows the table.
            void DoInitM81Measurement()
            {
                string? initM81MeasurementSubName = "InitM81SweepStream_" + ScriptFriendlyAddress + "()";

                scriptBuilder.Subroutines.AppendLine();
                scriptBuilder.Subroutines.AppendLine($"Sub {initM81MeasurementSubName}");

                scriptBuilder.Indent();

                scriptBuilder.Subroutines.AppendLine(
                    $"Script.SetRunningStep(\"{CurrentAddress}\")".Indent(scriptBuilder.CurrentIndent));


                if (StreamModeSelected)
                {
                    // Passing the script builder as the metadata builder appends this node's
                    // metadata to it. That is why the next line can take the last entry as the one
                    // just added.
                    this.BuildMeasurementResultsMetadata(scriptBuilder);

                    // get the last added metadata subroutine:
                    MeasurementResultsMetadata metadata = scriptBuilder.MeasurementResultsMetadata.Last();

                    // Declares the results variable inside the init subroutine with the metadata's
                    // name and columns.
                    DeclareMeasurementResult(scriptBuilder, globalMeasurementResults.Name, metadata.Name, metadata.Columns);

                    if (ShouldCreateTable)
                    {
                        scriptBuilder.Subroutines.AppendLine();
                        scriptBuilder.Subroutines.Append($"Script.ShowTable({globalMeasurementResults.Name})".Indent(scriptBuilder.CurrentIndent));
                    }
                }

                scriptBuilder.UnIndent();

                scriptBuilder.Subroutines.AppendLine("End Sub");
            }

            if (StreamModeSelected)
                scriptBuilder.GlobalVariables.Add(globalMeasurementResults);

            // Built once here and handed to AssembleSubroutine. It is empty in SourceSweep mode,
            // where no stream items are added.
            List<StreamDataItem> streamDataItems = BuildStreamDataItems();

            DoInitM81Measurement();

            // The init call goes to the start of main. The run subroutine, whose parameters are
            // the enclosing loops' result columns, is called through Loops.AssembleSubCall below.
            scriptBuilder.StartOfMain.AppendLine("Call InitM81SweepStream_" + ScriptFriendlyAddress + "()");

            string? performM81SweepMeasStreamSubName = AssembleSubroutine(scriptBuilder, globalMeasurementResults, streamDataItems);

            string? scriptSubCall =
                scriptBuilder.Loops.AssembleSubCall(performM81SweepMeasStreamSubName);

            this.AssembleNodeCode(scriptBuilder, scriptSubCall);
        }

        public override void ClearResults()
        {
            base.ClearResults();
            // Leaves results mode and returns the setup view to the tab for the current mode.
            ResultsMode = false;

            SetDefaultSetupTab();
        }

        public override Node CopyNode()
        {
            return Copy();
        }

        public override bool Equals(Node? other)
        {
            // Only another M81StreamMeasurementNode that already equals this one on the base
            // comparison goes on to the private field-by-field Equals.
            if (other == null || !base.Equals(other) || other is not M81StreamMeasurementNode otherNode)
                return false;

            return Equals(otherNode);
        }

        public M81StreamMeasurementNode Copy()
        {
            // The new node starts from the constructor defaults with the mode already set, so
            // every later setter runs with the right mode flags.
            M81StreamMeasurementNode copy = new M81StreamMeasurementNode()
            {
                SweepStreamStepMode = SweepStreamStepMode
            };

            CopyHelper(copy);

            // Order matters here. Setting RowCount recomputes the time at the default rate of 10,
            // RowRate then recomputes according to StreamLengthMode, and StreamTimeInSeconds
            // recomputes RowCount as ceil(time × rate) when it changes. For example, 7 rows at 2
            // rows/s (3.5 s) in RowCount mode give a time of 0.7, then 3.5. Setting 3.5 is then no
            // change, so RowCount stays 7.
            copy.StreamLengthMode = StreamLengthMode;
            copy.RowCount = RowCount;
            copy.RowRate = RowRate;
            copy.StreamTimeInSeconds = StreamTimeInSeconds;

            // The default instances in the copy no longer take part in validation once replaced.
            foreach (int key in new[] { 1, 2, 3 })
            {
                // The constructor's module objects are taken out of ChildModels before being
                // replaced. InitializeSourceModules and InitializeMeasureModules then add the
                // copies.
                copy.ChildModels.Remove(copy.SourceModules[key]);
                copy.ChildModels.Remove(copy.MeasureModules[key]);
            }

            // Copy source module settings (populate or overwrite default instances in copy)
            copy.SourceModules[1] = SourceModules[1].Copy();
            copy.SourceModules[2] = SourceModules[2].Copy();
            copy.SourceModules[3] = SourceModules[3].Copy();

            // Copy measure module settings (populate or overwrite default instances in copy)
            copy.MeasureModules[1] = MeasureModules[1].Copy();
            copy.MeasureModules[2] = MeasureModules[2].Copy();
            copy.MeasureModules[3] = MeasureModules[3].Copy();

            // Wires the copied modules as the constructor wired the defaults: device metadata,
            // change handlers and child-model registration.
            copy.InitializeSourceModules();
            copy.InitializeMeasureModules();

            // Real-time timing settings
            copy.CoordinatedTimingInitialDelayInSeconds = CoordinatedTimingInitialDelayInSeconds;
            // Each timing setter pushes its value into the copied modules and rederives the trio.
            // The independent parameter is set last, so the final derivation starts from the
            // source node's chosen value.
            copy.CoordinatedTimingUserBlankingDelayInSeconds = CoordinatedTimingUserBlankingDelayInSeconds;
            copy.CoordinatedTimingNumberOfPointsPerStep = CoordinatedTimingNumberOfPointsPerStep;
            copy.CoordinatedTimingMeasureAveragingTimeInNplc = CoordinatedTimingMeasureAveragingTimeInNplc;
            copy.CoordinatedTimingSourceDwellTimeInSeconds = CoordinatedTimingSourceDwellTimeInSeconds;
            copy.CoordinatedTimingStreamRateInHz = CoordinatedTimingStreamRateInHz;
            copy.CoordinatedTimingSampleIntervalMode = CoordinatedTimingSampleIntervalMode;
            copy.CoordinatedTimingIndependentParameter = CoordinatedTimingIndependentParameter;

            // Assigning the instrument rebuilds the copy's device list, with the instrument first
            // and the copied modules' devices after it, and hooks the copy to the driver's
            // connection event.
            copy.SelectedInstrument = SelectedInstrument;

            // One validation after every value is in place.
            copy.ValidateModel();

            return copy;
        }

        /// <summary>
        /// The same name is used for the global variable, the metadata entry and the CreateStream
        /// argument.
        /// </summary>
        public string? GetMeasurementResultsVariableName() =>
            "m81StreamResults_" + ScriptFriendlyAddress;

        #region Private Methods

        protected override ValidationResult Validate()
        {
            // clear old errors, will get handled by the validator
            Errors.Clear();

            // The validator is null while data-contract deserialization sets the members, because
            // the constructor does not run then; OnDeserialized creates it.
            return validator?.Validate(this) ?? new ValidationResult();
        }

        protected override void FetchItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any add or remove of fetch items recomputes the row size in bytes and the data rate.
            base.FetchItems_CollectionChanged(sender, e);

            UpdateRowSizeAndDataRate(true);
        }

        private void SetDefaultSetupTab()
        {
            // MeasurementStream opens tab 2, SourceSweep tab 1 and SweptMeasurementStream tab 0;
            // any other value throws.
            switch (SweepStreamStepMode)
            {
                case SweepStreamStepMode.MeasurementStream:
                    IndexOfSelectedTab = 2;
                    break;

                case SweepStreamStepMode.SourceSweep:
                    IndexOfSelectedTab = 1;
                    break;

                case SweepStreamStepMode.SweptMeasurementStream:
                    IndexOfSelectedTab = 0;
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Rederives two of averaging time, dwell time and stream rate from the independent one,
        /// then refreshes the stream row count and duration and validates. The derived values are
        /// written through the public setters so they reach the modules; the in-progress flag makes
        /// those nested setter calls return here at once.
        /// </summary>
        private void UpdateCoordinatedTimingParameterValues()
        {
            if (coordinatedTimingCalculationInProgress)
                return;

            switch (CoordinatedTimingIndependentParameter)
            {
                case CoordinatedTimingIndependentParameter.AveragingTime:
                    UpdateBasedOnAveragingTime();

                    break;

                case CoordinatedTimingIndependentParameter.DwellTime:
                    UpdateBasedOnDwellTime();
                    
                    break;

                case CoordinatedTimingIndependentParameter.StreamRate:
                    UpdateBasedOnStreamRate();
                    
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Runs even when a helper returned early on a zero or NaN value, so the row count,
            // duration and validation still follow the latest edit.
            RecalculateCoordinatedTimingStreamRowCount();
            RecalculateCoordinatedTimingStreamTime();
            ValidateModel(); // manual validation

            return;

            // With the defaults, 3 NPLC at 60 Hz is 3 / 60 = 0.05 s per sample, the dwell is 1 ×
            // 0.05 = 0.05 s and the rate is 1 / 0.05 = 20 Hz. Because the rate is points / (points
            // × NPLC / frequency), it equals frequency / NPLC whatever the point count.
            void UpdateBasedOnAveragingTime()
            {
                try
                {
                    // A zero or NaN averaging time leaves dwell and rate as they are; a zero would
                    // make the dwell 0 and the rate points / 0.
                    if (double.IsNaN(CoordinatedTimingMeasureAveragingTimeInNplc))
                        return;

                    if (CoordinatedTimingMeasureAveragingTimeInNplc == 0)
                        return;

                    // Set only after the guards; the finally block clears it on every exit,
                    // including the early returns.
                    coordinatedTimingCalculationInProgress = true;

                    // Dividing cycles by the line frequency gives seconds; for example, 3 cycles
                    // at 50 Hz are 0.06 s.
                    double averagingTimeInPowerLineSeconds = CoordinatedTimingMeasureAveragingTimeInNplc / PowerlineFrequency;

                    CoordinatedTimingSourceDwellTimeInSeconds = CoordinatedTimingNumberOfPointsPerStep * averagingTimeInPowerLineSeconds;
                    CoordinatedTimingStreamRateInHz = CoordinatedTimingNumberOfPointsPerStep / CoordinatedTimingSourceDwellTimeInSeconds;
                }
                finally
                {
                    coordinatedTimingCalculationInProgress = false;
                }
            }

            // Dwell 0.1 s with 2 points per step at 60 Hz gives 60 × 0.1 / 2 = 3 NPLC and a rate
            // of 2 / 0.1 = 20 Hz.
            void UpdateBasedOnDwellTime()
            {
                try
                {
                    if (double.IsNaN(CoordinatedTimingSourceDwellTimeInSeconds))
                        return;

                    if (CoordinatedTimingSourceDwellTimeInSeconds == 0)
                        return;

                    coordinatedTimingCalculationInProgress = true;
                    CoordinatedTimingMeasureAveragingTimeInNplc = PowerlineFrequency * CoordinatedTimingSourceDwellTimeInSeconds / CoordinatedTimingNumberOfPointsPerStep;
                    CoordinatedTimingStreamRateInHz = CoordinatedTimingNumberOfPointsPerStep / CoordinatedTimingSourceDwellTimeInSeconds;
                }
                finally
                {
                    coordinatedTimingCalculationInProgress = false;
                }
            }

            // 50 Hz with 1 point per step gives a dwell of 1 / 50 = 0.02 s and 60 × 0.02 / 1 = 1.2
            // NPLC. The dwell is set first because the averaging time is computed from it.
            void UpdateBasedOnStreamRate()
            {
                try
                {
                    if (double.IsNaN(CoordinatedTimingStreamRateInHz))
                        return;

                    if (CoordinatedTimingStreamRateInHz == 0)
                        return;

                    coordinatedTimingCalculationInProgress = true;
                    CoordinatedTimingSourceDwellTimeInSeconds = CoordinatedTimingNumberOfPointsPerStep / CoordinatedTimingStreamRateInHz;
                    CoordinatedTimingMeasureAveragingTimeInNplc = PowerlineFrequency * CoordinatedTimingSourceDwellTimeInSeconds / CoordinatedTimingNumberOfPointsPerStep;
                }
                finally
                {
                    coordinatedTimingCalculationInProgress = false;
                }
            }
        }

        /// <summary>
        /// KByteRate is bytes per row times rows per second divided by 1000; for example, 24-byte
        /// rows at 10 rows/s give 0.24. Only a fetch-item change (rowSizeChanged true) recounts
        /// RowSize; rate changes reuse the stored size.
        /// </summary>
        private void UpdateRowSizeAndDataRate(bool rowSizeChanged)
        {
            // The swept mode streams at the coordinated rate, the other modes at RowRate.
            double rate = SweptMeasurementSelected ? CoordinatedTimingStreamRateInHz : RowRate;
            
            int size = RowSize;

            if (rowSizeChanged)
            {
                // if something was added or removed in the Add Parameters Dialog:
                size = FetchItems.Count == 0 ? 0 : FetchItems.Sum(fi => fi.ToStreamDataItem().NumberOfBytes);

                // Notices are raised only for a real change, here and for KByteRate below.
                if (size != RowSize)
                {
                    RowSize = size;
                    RaisePropertyChanged(nameof(RowSize));
                }
            }

            double dataRate = ((double)size) * rate / 1000.0;

            if (MathHelper.AreEqual(dataRate, KByteRate))
                return;

            KByteRate = dataRate;
            RaisePropertyChanged(nameof(KByteRate));
        }

        /// <summary>
        /// Outside swept-measurement mode the stored count is left untouched. The SourceModules
        /// check covers calls made while a load has not yet set the dictionary, since the timing
        /// setters can run then.
        /// </summary>
        private void RecalculateCoordinatedTimingStreamRowCount()
        {
            if (SourceModules == null)
                return;

            if (!SweptMeasurementSelected)
                return;

            List<int> GetListOfSweepPointCountValuesForAllSourceModules()
            {
                var pointCounts = new List<int>();

                foreach (KeyValuePair<int, M81SourceModuleSettings> pair in SourceModules)
                {
                    M81SourceModuleSettings sm = pair.Value;

                    // Counts only modules whose device is selected and whose sweep is enabled;
                    // fixed or unused modules add no points.
                    if (sm.SweepDeviceSelected && sm.SweepEnabled)
                        pointCounts.Add(sm.SweepTotalPoints.Count);
                }

                return pointCounts;
            }

            List<int> pointCountForEachModule = GetListOfSweepPointCountValuesForAllSourceModules();

            // No sweeping module gives a stream of 0 rows.
            if (pointCountForEachModule.Count == 0)
            {
                CoordinatedTimingStreamRowCount = 0;
                return;
            }

            // The number of rows in the measurement stream should be equal to the number of 
            // output points on the source with the largest sweep total points count:
            CoordinatedTimingStreamRowCount = pointCountForEachModule.Max() * CoordinatedTimingNumberOfPointsPerStep;
        }

        /// <summary>
        /// Duration is rows / rate, skipped at a zero rate, which leaves the last duration. For
        /// example, 42 rows at 20 Hz give 2.1 s.
        /// </summary>
        private void RecalculateCoordinatedTimingStreamTime()
        {
            if (!SweptMeasurementSelected)
                return;

            if (MathHelper.AreEqual(0, CoordinatedTimingStreamRateInHz))
                return;

            CoordinatedTimingStreamTimeInSeconds = CoordinatedTimingStreamRowCount / CoordinatedTimingStreamRateInHz;
        }

        /// <summary>
        /// Keeps the row count and derives the time. The flag is set before the zero-rate check, so
        /// the finally block clears it on that return too; at a zero rate the time keeps its last
        /// value.
        /// </summary>
        private void RecalculateStreamTimeInSeconds()
        {
            if (streamLengthCalculationInProgress)
                return;

            try
            {
                streamLengthCalculationInProgress = true;

                if (MathHelper.AreEqual(0, RowRate))
                    return;

                // RowCount is an int but RowRate is a double, so this is floating division: 5 rows
                // at 2 rows/s give 2.5 s, not 2.
                StreamTimeInSeconds = RowCount / RowRate;
            }
            finally
            {
                streamLengthCalculationInProgress = false;
            }
        }

        /// <summary>
        /// Keeps the time and derives the count; a zero rate gives 0 rows.
        /// </summary>
        private void RecalculateRowCount()
        {
            if (streamLengthCalculationInProgress)
                return;

            try
            {
                streamLengthCalculationInProgress = true;

                // Rounding up means rows / rate is never below the requested time: 0.5 s × 10
                // gives 5 rows, and 0.51 s × 10 = 5.1 gives 6.
                RowCount = (int)Math.Ceiling(StreamTimeInSeconds * RowRate);
            }
            finally
            {
                streamLengthCalculationInProgress = false;
            }
        }

        private bool Equals(M81StreamMeasurementNode other)
        {
            // Compares the stream length settings, all six module settings objects through their
            // own Equals and the mode. The timing values below use MathHelper.AreEqual for floats.
            bool sweepIsEqual =
                StreamLengthMode == other.StreamLengthMode
                && RowCount == other.RowCount
                && MathHelper.AreEqual(StreamTimeInSeconds, other.StreamTimeInSeconds)
                && MathHelper.AreEqual(RowRate, other.RowRate)
                && SourceModules[1].Equals(other.SourceModules[1])
                && SourceModules[2].Equals(other.SourceModules[2])
                && SourceModules[3].Equals(other.SourceModules[3])
                && MeasureModules[1].Equals(other.MeasureModules[1])
                && MeasureModules[2].Equals(other.MeasureModules[2])
                && MeasureModules[3].Equals(other.MeasureModules[3])
                && sweepStreamStepMode == other.sweepStreamStepMode;

            // real-time timing settings
            bool realTimeTimingSweepIsEqual =
                MathHelper.AreEqual(CoordinatedTimingInitialDelayInSeconds, other.CoordinatedTimingInitialDelayInSeconds)
                && MathHelper.AreEqual(CoordinatedTimingUserBlankingDelayInSeconds, other.CoordinatedTimingUserBlankingDelayInSeconds)
                && CoordinatedTimingNumberOfPointsPerStep == other.CoordinatedTimingNumberOfPointsPerStep
                && MathHelper.AreEqual(CoordinatedTimingMeasureAveragingTimeInNplc, other.CoordinatedTimingMeasureAveragingTimeInNplc)
                && MathHelper.AreEqual(CoordinatedTimingSourceDwellTimeInSeconds, other.CoordinatedTimingSourceDwellTimeInSeconds)
                && MathHelper.AreEqual(coordinatedTimingStreamRateInHz, other.coordinatedTimingStreamRateInHz)
                && CoordinatedTimingSampleIntervalMode == other.CoordinatedTimingSampleIntervalMode
                && CoordinatedTimingIndependentParameter == other.CoordinatedTimingIndependentParameter;

            return sweepIsEqual && realTimeTimingSweepIsEqual;
        }

        /// <summary>
        /// Writes the per-run subroutine: a status-bar line, then source configuration in modes
        /// with a sweep. In stream modes it adds measure configuration, stream items, stream
        /// creation, start and a read loop; a pure source sweep gets a wait on the sweeps instead.
        /// Returns the subroutine name for the loop call.
        /// </summary>
        private string AssembleSubroutine(IScriptBuilder scriptBuilder, VariableInfo globalMeasurementResults, ICollection<StreamDataItem> streamDataItems)
        {
            // The columns of every enclosing loop, in reverse of Loops' order. The same list
            // supplies the subroutine's parameters and the trailing CreateStream arguments, so
            // both follow one order.
            var currentLoopResults = new List<ColumnInfo>(scriptBuilder.Loops.Reverse().SelectMany(loop => loop.ResultsColumns));

            string? subName = "DoM81SweepStream_" + ScriptFriendlyAddress;

            // With no loop columns the text still ends in "(", which TrimEnd leaves alone, so the
            // declaration becomes the name followed by (). Each column adds "<variable> As <type>,
            // ", and the final comma and space are trimmed before ")".
            string? subDeclaration = subName + "(";

            // Append custom parameters to the fetch M81 SweepMeas subroutine.
            subDeclaration =
                currentLoopResults.Aggregate(subDeclaration, (current, column) =>
                    current + column.Name.ColumnNameToVariableName() + " As " + column.DataType.ToType() + ", ").TrimEnd(',', ' ') + ")";

            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.AppendLine("Sub " + subDeclaration);

            scriptBuilder.Indent();
            string line;

            // The status text names the mode; an undefined mode throws here.
            switch (SweepStreamStepMode)
            {
                case SweepStreamStepMode.MeasurementStream:
                    line = "Performing M81 measurement stream.";
                    break;

                case SweepStreamStepMode.SourceSweep:
                    line = "Performing M81 source sweep.";
                    break;

                case SweepStreamStepMode.SweptMeasurementStream:
                    line = "Performing M81 DC swept measurement stream.";
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            // In SourceSweep mode this yields Script.UpdateStatusBar($" Performing M81 source
            // sweep."), with a space before the text.
            line = FormattableString.Invariant($"Script.UpdateStatusBar($\" {line}\")");

            scriptBuilder.Subroutines.AppendLine(line.Indent(scriptBuilder.CurrentIndent));

            if (SweepModeSelected)
            {
                // SweepReset is written once for the instrument, and only if some module has a
                // device and sweeping enabled.
                if (SourceModules.Any(s => s.Value.SelectedSweepDeviceName != "[Unused]"
                                           && s.Value.SweepEnabled))
                {
                    line = $"{InstrumentName}.SweepReset";
                    scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                }

                foreach (KeyValuePair<int, M81SourceModuleSettings> pair in SourceModules)
                {
                    M81SourceModuleSettings sourceModule = pair.Value;
                    string name = sourceModule.SelectedSweepDeviceName;

                    // Unused modules get no configuration at all. Every used module, fixed or
                    // sweeping, ends with its output enabled.
                    if (name == "[Unused]")
                        continue;

                    scriptBuilder.Subroutines.AppendLine();

                    // ConfigureSourceMode writes nothing for a current-measure device. The range
                    // settings and the fixed or sweep settings still follow for every used module.
                    ConfigureSourceMode(sourceModule, scriptBuilder);
                    ConfigureSweepSpecificSettings(sourceModule, scriptBuilder);

                    switch (sourceModule.SweepMode)
                    {
                        case Enums.SweepMode.Fixed:
                            ConfigureFixedSpecificSettings(sourceModule, scriptBuilder);

                            break;

                        case Enums.SweepMode.Sweep:
                            ConfigureSweepingSpecificSettings(sourceModule, scriptBuilder);

                            break;

                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    line = $"{name}.OutputEnabled = True";
                    scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                }
            }

            // configure stream settings
            if (StreamModeSelected)
            {
                // Configure non-swept measure modules (Sweep fetch will still override measurements at runtime while the swept sources are enabled).
                foreach (KeyValuePair<int, M81MeasureModuleSettings> pair in MeasureModules)
                {
                    M81MeasureModuleSettings measureModule = pair.Value;
                    string name = measureModule.SelectedMeasureDeviceName;

                    if (name == "[Unused]")
                        continue;

                    scriptBuilder.Subroutines.AppendLine();

                    // For a module measuring voltage this writes <device>.MeasureFunction =
                    // MeasureFunction.Voltage; the enum member's own name follows the dot.
                    line = $"{name}.{nameof(M81MeasureModuleSettings.MeasureFunction)} = {nameof(MeasureFunction)}.{measureModule.MeasureFunction}";
                    scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                    line = $"{name}.{nameof(M81MeasureModuleSettings.MeasureMode)} = {nameof(MeasureMode)}.{measureModule.MeasureMode}";
                    scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                    // Range lines follow the function and mode lines, chosen by the module's
                    // sample-interval and auto-range settings.
                    ConfigureMeasureMode(measureModule, scriptBuilder);

                    // Swept mode uses the averaging time pushed in from
                    // CoordinatedTimingMeasureAveragingTimeInNplc; the other stream mode uses the
                    // module's own value.
                    double averagingTimeInNPLC = SweptMeasurementSelected ? measureModule.CoordinatedTimingMeasureAveragingTimeInNplc : measureModule.AveragingTimeInNplc;

                    // For example, 3 NPLC writes <device>.AveragingTime = 3; Invariant keeps 0.5
                    // written as 0.5 in any culture.
                    line = FormattableString.Invariant($"{name}.AveragingTime = {averagingTimeInNPLC}");
                    scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                }

                scriptBuilder.Subroutines.AppendLine();
                // The stream list is cleared before the items are added, so each run starts from
                // exactly this node's items in BuildStreamDataItems order.
                line = $"{InstrumentName}.{nameof(M81SourceMeasureSystemDriver.ClearStreamItems)}";
                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                foreach (StreamDataItem streamDataItem in streamDataItems)
                {
                    // BuildAddStatement builds the add call from each item's data item and
                    // channel. The column name, including any numeric suffix, is not part of that
                    // line.
                    line = $"{InstrumentName}.{M81DataItems.BuildAddStatement(streamDataItem.DataItem, streamDataItem.Channel)}";
                    scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                }

                scriptBuilder.Subroutines.AppendLine();
                double rate = SweptMeasurementSelected
                    ? CoordinatedTimingStreamRateInHz
                    : RowRate;
                // At RowRate 2.5 this starts <instrument>.CreateStream(2.5, <results variable>.
                // Each loop column then adds its variable name, and the closing parenthesis ends
                // the call.
                line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceMeasureSystemDriver.CreateStream)}({rate}, {globalMeasurementResults.Name}");

                line = currentLoopResults.Aggregate(line, (current, loopCol) =>
                        current + ", " + loopCol.Name.ColumnNameToVariableName()) + ")";
                
                scriptBuilder.Subroutines.AppendLine(line.Indent(scriptBuilder.CurrentIndent));

                // Only swept mode with a sweeping module sets SweepInitiateOnStream.
                if (SweepStreamStepMode == SweepStreamStepMode.SweptMeasurementStream)
                {
                    if (SourceModules.Any(s => s.Value.SelectedSweepDeviceName != "[Unused]"
                                               && s.Value.SweepEnabled))
                    {
                        line = $"{InstrumentName}.{nameof(M81SourceMeasureSystemDriver.SweepInitiateOnStream)} = True";
                        scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                    }
                }


                // The row limit passed to StartStream is the derived sweep row count in swept mode
                // and RowCount otherwise.
                int size = SweptMeasurementSelected ? CoordinatedTimingStreamRowCount : RowCount;

                line = $"{InstrumentName}.{nameof(M81SourceMeasureSystemDriver.StartStream)}({size})";
                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                // The script keeps reading while ReadStream is true. CalculateWaitTime returns 0,
                // so no Wait line goes inside the loop; a positive value such as 0.25 would be
                // written as Wait 0.250.
                line = $"While({InstrumentName}.ReadStream)";
                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                scriptBuilder.Indent();
                
                double seconds = CalculateWaitTime();
                if (seconds > 0)
                    scriptBuilder.Subroutines.Append(FormattableString.Invariant($"Wait {seconds:F3}").Indent(scriptBuilder.CurrentIndent));

                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append("End While".Indent(scriptBuilder.CurrentIndent));
            }
            else if(SweepDeviceSelected)
            {
                // Reached only in SourceSweep mode, the one mode without a stream, and only when
                // some module sweeps.
                scriptBuilder.Subroutines.AppendLine();
                line = $"{InstrumentName}.{nameof(M81SourceMeasureSystemDriver.SweepInitiate)}";
                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                // Builds the loop condition from every used, non-fixed module, for example
                // S1.SweepActive Or S3.SweepActive for modules named S1 and S3. The While written
                // below has an empty body, so the script waits until no sweep is active.
                var sweepActiveStatement = new StringBuilder();
                
                foreach (KeyValuePair<int, M81SourceModuleSettings> pair in SourceModules)
                {
                    M81SourceModuleSettings sourceModule = pair.Value;
                    string name = sourceModule.SelectedSweepDeviceName;

                    if (name == "[Unused]")
                        continue;

                    // A fixed module has no sweep to wait on, so it is left out of the condition.
                    if (sourceModule.SweepMode == Enums.SweepMode.Fixed)
                        continue;

                    if (sweepActiveStatement.Length > 0)
                        sweepActiveStatement.Append(" Or ");

                    sweepActiveStatement.Append(name + ".SweepActive");
                }

                line = $"While({sweepActiveStatement})";
                scriptBuilder.Subroutines.AppendLine();
                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append("End While".Indent(scriptBuilder.CurrentIndent));
            }

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End Sub");

            return subName;
        }

        /// <summary>
        ///     Builds a list of <see cref="StreamDataItem" /> based on the <see cref="FetchItems" />.
        /// </summary>
        /// <returns>The list of stream data items to be added.</returns>
        private List<StreamDataItem> BuildStreamDataItems()
        {
            // Capacity is the fetch item count, though items without a mnemonic are skipped below.
            var streamDataItems = new List<StreamDataItem>(FetchItems.Count);

            // Source-sweep mode returns the empty list, so that mode has no columns and no stream
            // items.
            if (!StreamModeSelected)
                return streamDataItems;

            // Repeated column names get a running suffix: three items named Voltage become
            // Voltage, Voltage 2 and Voltage 3, and the first keeps its plain name.
            var dataItemCountForColumnNameDict = new Dictionary<string, int>();

            foreach (M81SynchronousMeasurementParameter fi in FetchItems.Where(fi => fi.Mnemonic != null))
            {
                StreamDataItem sdi = fi.ToStreamDataItem();

                if (dataItemCountForColumnNameDict.TryGetValue(sdi.ColumnName, out int count))
                {
                    count++;
                    dataItemCountForColumnNameDict[sdi.ColumnName] = count;
                    sdi.ColumnName = sdi.ColumnName + " " + count;
                }
                else
                    dataItemCountForColumnNameDict.Add(sdi.ColumnName, 1);


                streamDataItems.Add(sdi);
            }

            return streamDataItems;
        }

        /// <summary>
        ///     Gets how many seconds the stream waits between reads; currently no wait is used.
        /// </summary>
        private double CalculateWaitTime()
        {
            double waitTime = 0;
            return waitTime;
        }

        /// <summary>
        /// Set the default values for this node.
        /// </summary>
        private void SetDefaultValues()
        {
            // The mode goes first, so the later setters see the default mode flags. RowRate goes
            // before StreamTimeInSeconds, so the final RowCount of 5 is derived from the default
            // time and rate.
            SweepStreamStepMode = DefaultSweepStreamStepMode;
            StreamLengthMode = DefaultStreamLengthMode;
            RowRate = DefaultRowRate;
            // RowSize and KByteRate have private setters and are assigned directly, without
            // notices.
            RowSize = DefaultRowSize;
            KByteRate = DefaultKByteRate;
            StreamTimeInSeconds = DefaultStreamTimeInSeconds;
            ShouldCreateTable = DefaultShouldCreateTable;

            // The count checks skip module resets when a dictionary is null or incomplete.
            if (SourceModules?.Count == 3)
            {
                SourceModules[1]?.SetDefaultValues();
                SourceModules[2]?.SetDefaultValues();
                SourceModules[3]?.SetDefaultValues();
            }


            if (MeasureModules?.Count == 3)
            {
                MeasureModules[1]?.SetDefaultValues();
                MeasureModules[2]?.SetDefaultValues();
                MeasureModules[3]?.SetDefaultValues();
            }

            // Each timing setter pushes its default into the modules and rederives the trio, so
            // the last derivation runs once the independent parameter is assigned.
            CoordinatedTimingInitialDelayInSeconds = DefaultCoordinatedTimingInitialDelayInSeconds;
            CoordinatedTimingUserBlankingDelayInSeconds = DefaultCoordinatedTimingUserBlankingDelayInSeconds;
            CoordinatedTimingNumberOfPointsPerStep = DefaultCoordinatedTimingNumberOfPointsPerStep;
            CoordinatedTimingMeasureAveragingTimeInNplc = DefaultCoordinatedTimingSweepAveragingTimeInNplc;
            CoordinatedTimingSourceDwellTimeInSeconds = DefaultCoordinatedTimingSourceDwellTimeInSeconds;
            CoordinatedTimingStreamRateInHz = DefaultCoordinatedTimingStreamRateInHz;
            CoordinatedTimingSampleIntervalMode = DefaultCoordinatedTimingSampleIntervalMode;
            CoordinatedTimingIndependentParameter = DefaultCoordinatedTimingIndependentParameter;
        }

        private void CreateSourceModules()
        {
            // The dictionary is built whole before InitializeSourceModules indexes keys 1 to 3.
            SourceModules = new Dictionary<int, M81SourceModuleSettings>
            {
                { 1, new M81SourceModuleSettings { SourceModuleOrdinalNumber = "first" } },
                { 2, new M81SourceModuleSettings { SourceModuleOrdinalNumber = "second" } },
                { 3, new M81SourceModuleSettings { SourceModuleOrdinalNumber = "third" } }
            };

            // During construction no instrument is selected yet, so this returns without changes.
            InitializeSourceModules();
            UpdateDeviceMetadataForModules();
        }

        /// <summary>
        /// Called from the constructor path, from Copy after the modules are replaced, and from
        /// OnDeserialized. Saved data replaces the dictionaries without their event handlers or
        /// child-model registrations, so these are set up again here.
        /// </summary>
        private void InitializeSourceModules()
        {
            // give modules access to device metadata
            SourceModules[1].DeviceMetadata = DeviceMetadata;
            SourceModules[2].DeviceMetadata = DeviceMetadata;
            SourceModules[3].DeviceMetadata = DeviceMetadata;

            // update list of available drivers when some module changes the selection
            SourceModules[1].PropertyChanged += SourceModule_PropertyChanged;
            SourceModules[2].PropertyChanged += SourceModule_PropertyChanged;
            SourceModules[3].PropertyChanged += SourceModule_PropertyChanged;

            // enable child models to ask for validation
            ChildModels.Add(SourceModules[1]);
            ChildModels.Add(SourceModules[2]);
            ChildModels.Add(SourceModules[3]);
        }

        private void CreateMeasureModules()
        {
            MeasureModules = new Dictionary<int, M81MeasureModuleSettings>
            {
                { 1, new M81MeasureModuleSettings { MeasureModuleOrdinalNumber = "first" } },
                { 2, new M81MeasureModuleSettings { MeasureModuleOrdinalNumber = "second" } },
                { 3, new M81MeasureModuleSettings { MeasureModuleOrdinalNumber = "third" } }
            };

            InitializeMeasureModules();
            // As with the source modules, no instrument is selected yet during construction, so
            // this returns at once.
            UpdateDeviceMetadataForModules();
        }

        private void InitializeMeasureModules()
        {
            // give modules access to device metadata
            MeasureModules[1].DeviceMetadata = DeviceMetadata;
            MeasureModules[2].DeviceMetadata = DeviceMetadata;
            MeasureModules[3].DeviceMetadata = DeviceMetadata;

            // update list of available drivers when some module changes the selection
            MeasureModules[1].PropertyChanged += MeasureModule_PropertyChanged;
            MeasureModules[2].PropertyChanged += MeasureModule_PropertyChanged;
            MeasureModules[3].PropertyChanged += MeasureModule_PropertyChanged;

            // enable child models to ask for validation
            ChildModels.Add(MeasureModules[1]);
            ChildModels.Add(MeasureModules[2]);
            ChildModels.Add(MeasureModules[3]);
        }

        /// <summary>
        /// Rebuilds DeviceMetadata as the instrument, then any selected sweep devices of source
        /// modules 1 to 3, then any selected measure devices, skipping nulls. With no instrument
        /// the list is left untouched, and an incomplete source dictionary stops the list after the
        /// instrument.
        /// </summary>
        private void UpdateDeviceMetadataForModules()
        {
            DeviceInfo instrument = SelectedInstrument;

            if (instrument == null)
                return;

            // instrument should be first:
            DeviceMetadata.Clear();
            DeviceMetadata.Add(instrument);

            if (SourceModules?.Count != 3)
                return;


            if (SourceModules[1].SelectedSweepDevice != null)
                DeviceMetadata.Add(SourceModules[1].SelectedSweepDevice);

            if (SourceModules[2].SelectedSweepDevice != null)
                DeviceMetadata.Add(SourceModules[2].SelectedSweepDevice);

            if (SourceModules[3].SelectedSweepDevice != null)
                DeviceMetadata.Add(SourceModules[3].SelectedSweepDevice);

            if (MeasureModules?.Count != 3)
                return;

            if (MeasureModules[1].SelectedMeasureDevice != null)
                DeviceMetadata.Add(MeasureModules[1].SelectedMeasureDevice);

            if (MeasureModules[2].SelectedMeasureDevice != null)
                DeviceMetadata.Add(MeasureModules[2].SelectedMeasureDevice);

            if (MeasureModules[3].SelectedMeasureDevice != null)
                DeviceMetadata.Add(MeasureModules[3].SelectedMeasureDevice);
        }

        /// <summary>
        /// A missing or disconnected driver leaves the current frequency, 60 by default, in place.
        /// </summary>
        private void StoreM81PowerlineFrequency(M81SourceMeasureSystemDriver? device)
        {
            if (device == null || !device.Connected)
                return;

            PowerlineFrequency = device.LineFrequency;
        }

        #endregion // Private Methods

        #region File IO

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            // Its initializer does not run on a load, and the timing setters that run while loading
            // derive their values from it.
            PowerlineFrequency = 60;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Applies only to data whose node name is still the legacy one. Both entries are read
            // into locals first, because assigning SelectedInstrument clears DeviceMetadata and
            // would lose the second entry.
            void HandleLegacyFiles()
            {
                if (Name != LegacyMeasurementName)
                    return;

                DeviceInfo source = DeviceMetadata.Count > 0 ? DeviceMetadata[0] : null;
                DeviceInfo sweep = DeviceMetadata.Count > 1 ? DeviceMetadata[1] : null;
                if (source != null)
                    SelectedInstrument = source;

                // This assignment raises the module's change event. SourceModule_PropertyChanged
                // then appends the device after the instrument; that handler exists because the
                // Initialize calls ran first.
                if (sweep != null)
                    SourceModules[1].SelectedSweepDevice = sweep;

                // Changing the mode also renames the node to the mode's description, so the legacy
                // name no longer matches on any later load.
                SweepStreamStepMode = SweepStreamStepMode.SweptMeasurementStream;
            }

            // Rewires the loaded modules before anything writes through them.
            InitializeSourceModules();
            InitializeMeasureModules();
            // The timing values were loaded before the modules, so they are handed on to them
            // again, as Copy does.
            CoordinatedTimingInitialDelayInSeconds = CoordinatedTimingInitialDelayInSeconds;
            CoordinatedTimingUserBlankingDelayInSeconds = CoordinatedTimingUserBlankingDelayInSeconds;
            CoordinatedTimingMeasureAveragingTimeInNplc = CoordinatedTimingMeasureAveragingTimeInNplc;
            CoordinatedTimingSourceDwellTimeInSeconds = CoordinatedTimingSourceDwellTimeInSeconds;
            CoordinatedTimingSampleIntervalMode = CoordinatedTimingSampleIntervalMode;
            HandleLegacyFiles();

            // The validator is created only after all the setters above, so their validation calls
            // return an empty result. This last call then validates the whole node once.
            validator = new M81StreamMeasurementNodeValidator();
            ValidateModel(); // manual validation
        }

        private void SelectedInstrument_ConnectionComplete(object sender, EventArgs e)
        {
            // Only M81 drivers are handled; the frequency read here feeds later timing
            // derivations.
            if (sender is M81SourceMeasureSystemDriver m81device)
                StoreM81PowerlineFrequency(m81device);
        }

        /// <summary>
        /// Any source-module property change recounts the swept stream rows, since sweep points,
        /// enable state and device all affect it. Only a sweep-device change rebuilds the device
        /// list.
        /// </summary>
        private void SourceModule_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(M81SourceModuleSettings.SelectedSweepDevice))
                UpdateDeviceMetadataForModules();

            RecalculateCoordinatedTimingStreamRowCount();
        }

        private void MeasureModule_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(M81MeasureModuleSettings.SelectedMeasureDevice))
                UpdateDeviceMetadataForModules();
        }

        #endregion // File IO

        /// <summary>
        /// A current-measure device has no source settings, so nothing is written for it. Every
        /// other device gets its source mode and a DC shape, for example &lt;device&gt;.SourceMode
        /// = SourceMode.Voltage and &lt;device&gt;.Shape = SourceShape.Dc.
        /// </summary>
        private void ConfigureSourceMode(M81SourceModuleSettings sourceModule, IScriptBuilder scriptBuilder)
        {
            if (sourceModule.SelectedSweepDevice.Device is M81CurrentMeasureDriver)
                return;

            string name = sourceModule.SelectedSweepDeviceName;
            string line;

            line = $"{name}.{nameof(M81SourceModuleSettings.SourceMode)} = {nameof(SourceMode)}.{sourceModule.SourceMode}";
            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

            line = $"{name}.{nameof(M81SourceDriverBase.Shape)} = {nameof(SourceShape)}.{SourceShape.Dc}";
            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Writes the source range settings. In swept mode with FixedIntervalData, auto-range is
        /// always off and the fixed-interval range is used. With HighQualityData, and outside swept
        /// mode, the module's auto-range flag chooses between auto-range on and a fixed range from
        /// VoltageRange or CurrentRange.
        /// </summary>
        private void ConfigureSweepSpecificSettings(M81SourceModuleSettings sourceModule, IScriptBuilder scriptBuilder)
        {
            M81SourceModuleSettings sm = sourceModule;
            string name = sm.SelectedSweepDeviceName;
            string line;

            if (SweptMeasurementSelected)
            {
                switch (sm.CoordinatedTimingSampleIntervalMode)
                {
                    case SampleIntervalMode.FixedIntervalData:
                        {
                            // Property names differ by driver. A voltage source uses
                            // AutoRangeEnabled and DcVoltageRange, and a balanced current source
                            // uses AutoRangeEnabled and CurrentRange. A source-measure unit uses
                            // SourceAutoRangeEnabled with VoltageSourceRange or
                            // CurrentSourceRange. Any other driver type gets no range lines.
                            switch (sm.SourceMode)
                            {
                                case SourceMode.Voltage:
                                    {
                                        if (sm.SelectedSweepDevice.Device is M81VoltageSourceDriver)
                                        {
                                            line = name + $".AutoRangeEnabled = False";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                            line = FormattableString.Invariant($"{name}.{nameof(M81VoltageSourceDriver.DcVoltageRange)} = {sm.FixedIntervalVoltageRange}");
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                        else if (sm.SelectedSweepDevice.Device is M81SourceMeasureUnitDriver)
                                        {
                                            line = name + ".SourceAutoRangeEnabled = False";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                            line = FormattableString.Invariant($"{name}.VoltageSourceRange = {sm.FixedIntervalVoltageRange}");
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }

                                        break;
                                    }

                                case SourceMode.Current:
                                    {
                                        if (sm.SelectedSweepDevice.Device is M81BcsBalancedCurrentSourceDriver)
                                        {
                                            line = name + $".AutoRangeEnabled = False";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                            line = FormattableString.Invariant($"{name}.{nameof(M81BcsBalancedCurrentSourceDriver.CurrentRange)} = {sm.FixedIntervalCurrentRange}");
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                        else if (sm.SelectedSweepDevice.Device is M81SourceMeasureUnitDriver)
                                        {
                                            line = name + ".SourceAutoRangeEnabled = False";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                            line = FormattableString.Invariant($"{name}.CurrentSourceRange = {sm.FixedIntervalCurrentRange}");
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }

                                        break;
                                    }

                                default:
                                    throw new ArgumentOutOfRangeException();
                            }

                            break;
                        }

                    // Writes the same lines as the non-swept branch below, so only
                    // FixedIntervalData changes how swept mode sets source ranges.
                    case SampleIntervalMode.HighQualityData:
                        {
                            switch (sm.SourceMode)
                            {
                                case SourceMode.Voltage:
                                    if (sm.VoltageAutoRangeEnabled)
                                    {
                                        if (sm.SelectedSweepDevice.Device is M81VoltageSourceDriver)
                                        {
                                            line = name + ".AutoRangeEnabled = True";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                        else if (sm.SelectedSweepDevice.Device is M81SourceMeasureUnitDriver)
                                        {
                                            line = name + ".SourceAutoRangeEnabled = True";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                    }
                                    else
                                    {
                                        if (sm.SelectedSweepDevice.Device is M81VoltageSourceDriver)
                                        {
                                            line = name + $".AutoRangeEnabled = False";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                            line = FormattableString.Invariant($"{name}.{nameof(M81VoltageSourceDriver.DcVoltageRange)} = {sm.VoltageRange}");
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                        else if (sm.SelectedSweepDevice.Device is M81SourceMeasureUnitDriver)
                                        {
                                            line = name + ".SourceAutoRangeEnabled = False";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                            line = FormattableString.Invariant($"{name}.VoltageSourceRange = {sm.VoltageRange}");
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                    }

                                    break;

                                case SourceMode.Current:
                                    if (sm.CurrentAutoRangeEnabled)
                                    {
                                        if (sm.SelectedSweepDevice.Device is M81BcsBalancedCurrentSourceDriver)
                                        {
                                            line = name + ".AutoRangeEnabled = True";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                        else if (sm.SelectedSweepDevice.Device is M81SourceMeasureUnitDriver)
                                        {
                                            line = name + ".SourceAutoRangeEnabled = True";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                    }
                                    else
                                    {
                                        if (sm.SelectedSweepDevice.Device is M81BcsBalancedCurrentSourceDriver)
                                        {
                                            line = name + $".AutoRangeEnabled = False";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                            line = FormattableString.Invariant($"{name}.{nameof(M81BcsBalancedCurrentSourceDriver.CurrentRange)} = {sm.CurrentRange}");
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                        else if (sm.SelectedSweepDevice.Device is M81SourceMeasureUnitDriver)
                                        {
                                            line = name + ".SourceAutoRangeEnabled = False";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                            line = FormattableString.Invariant($"{name}.CurrentSourceRange = {sm.CurrentRange}");
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                    }

                                    break;

                                default:
                                    throw new ArgumentOutOfRangeException();
                            }

                            break;
                        }

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            else
            {
                // Outside swept mode the coordinated sample-interval mode is not consulted.
                switch (sm.SourceMode)
                {
                    case SourceMode.Voltage:
                        if (sm.VoltageAutoRangeEnabled)
                        {
                            if (sm.SelectedSweepDevice.Device is M81VoltageSourceDriver)
                            {
                                line = name + ".AutoRangeEnabled = True";
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                            }
                            else if (sm.SelectedSweepDevice.Device is M81SourceMeasureUnitDriver)
                            {
                                line = name + ".SourceAutoRangeEnabled = True";
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                            }
                        }
                        else
                        {
                            if (sm.SelectedSweepDevice.Device is M81VoltageSourceDriver)
                            {
                                line = name + $".AutoRangeEnabled = False";
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                line = FormattableString.Invariant($"{name}.{nameof(M81VoltageSourceDriver.DcVoltageRange)} = {sm.VoltageRange}");
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                            }
                            else if (sm.SelectedSweepDevice.Device is M81SourceMeasureUnitDriver)
                            {
                                line = name + ".SourceAutoRangeEnabled = False";
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                line = FormattableString.Invariant($"{name}.VoltageSourceRange = {sm.VoltageRange}");
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                            }
                        }

                        break;

                    case SourceMode.Current:
                        if (sm.CurrentAutoRangeEnabled)
                        {
                            if (sm.SelectedSweepDevice.Device is M81BcsBalancedCurrentSourceDriver)
                            {
                                line = name + ".AutoRangeEnabled = True";
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                            }
                            else if (sm.SelectedSweepDevice.Device is M81SourceMeasureUnitDriver)
                            {
                                line = name + ".SourceAutoRangeEnabled = True";
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                            }
                        }
                        else
                        {
                            if (sm.SelectedSweepDevice.Device is M81BcsBalancedCurrentSourceDriver)
                            {
                                line = name + $".AutoRangeEnabled = False";
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                line = FormattableString.Invariant($"{name}.{nameof(M81BcsBalancedCurrentSourceDriver.CurrentRange)} = {sm.CurrentRange}");
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                            }
                            else if (sm.SelectedSweepDevice.Device is M81SourceMeasureUnitDriver)
                            {
                                line = name + ".SourceAutoRangeEnabled = False";
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                line = FormattableString.Invariant($"{name}.CurrentSourceRange = {sm.CurrentRange}");
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                            }
                        }
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Writes a linear amplitude sweep. Start and end come from the voltage or current pair
        /// according to SourceMode, followed by points, spacing and round trip. Initial delay and
        /// dwell come from the coordinated copies in swept mode and from the module's own values
        /// otherwise.
        /// </summary>
        private void ConfigureSweepingSpecificSettings(M81SourceModuleSettings sourceModule, IScriptBuilder scriptBuilder)
        {
            M81SourceModuleSettings sm = sourceModule;
            string name = sm.SelectedSweepDeviceName;
            string line;

            line = $"{name}.{nameof(IM81SourceSweepApi.AmplitudeSweepMode)} = {nameof(AmplitudeSweepMode)}.{AmplitudeSweepMode.Linear}";
            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));


            // A voltage module sweeping 0 to 5 writes SweepStart = 0 and SweepEnd = 5; a current
            // module uses CurrentSweepStart and CurrentSweepEnd instead.
            double curLoopStart = sm.SourceMode == SourceMode.Voltage ? sm.VoltageSweepStart! : sm.CurrentSweepStart!;
            double curLoopEnd = sm.SourceMode == SourceMode.Voltage ? sm.VoltageSweepEnd! : sm.CurrentSweepEnd!;

            line = FormattableString.Invariant($"{name}.{nameof(IM81SourceSweepApi.SweepStart)} = {curLoopStart}");
            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

            line = FormattableString.Invariant($"{name}.{nameof(IM81SourceSweepApi.SweepEnd)} = {curLoopEnd}");
            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

            line = $"{name}.{nameof(M81SourceModuleSettings.SweepPoints)} = {sm.SweepPoints!}";
            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

            line = $"{name}.{nameof(M81SourceModuleSettings.SweepSpacing)} = {nameof(SourceSweepSpacing)}.{sm.SweepSpacing}";
            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

            // Booleans are written as the script literals True and False.
            string setting = sm.SweepRoundTrip ? "True" : "False";
            line = name + ".SweepRoundTrip = " + setting;
            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

            double initialDelay = SweptMeasurementSelected
                ? sm.CoordinatedTimingSweepInitialDelayInSeconds
                : sm.SweepInitialDelayInSeconds;

            line = FormattableString.Invariant($"{name}.{nameof(IM81SourceSweepApi.InitialDelay)} = {initialDelay}");
            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

            // The same test as SweptMeasurementSelected; outside swept mode no user blanking delay
            // line is written.
            if (SweepStreamStepMode == SweepStreamStepMode.SweptMeasurementStream)
            {
                var blankingDelay = sm.CoordinatedTimingSweepUserBlankingDelayInSeconds;

                line =
                    FormattableString.Invariant($"{name}.{nameof(IM81SourceSweepApi.UserBlankingDelay)} = {blankingDelay}");
                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
            }

            double dwellTime
                = SweptMeasurementSelected
                    ? sm.CoordinatedTimingSweepDwellTimeInSeconds
                    : sm.SweepSourceDwellTimeInSeconds;
            line = FormattableString.Invariant($"{name}.{nameof(IM81SourceSweepApi.SweepDwell)} = {dwellTime}");
            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Sets a fixed output level. Devices that implement the sweep interface are first switched
        /// to Level amplitude mode, then the voltage or current amplitude is written according to
        /// SourceMode.
        /// </summary>
        private void ConfigureFixedSpecificSettings(M81SourceModuleSettings sourceModule, IScriptBuilder scriptBuilder)
        {
            M81SourceModuleSettings sm = sourceModule;
            string name = sm.SelectedSweepDeviceName;
            string line;

            // For DC Incremental sources, AmplitudeSweepMode must be configured appropriately in the Fixed mode:
            if (sm.SelectedSweepDevice.Device is IM81SourceSweepApi)
            {
                line = $"{name}.{nameof(IM81SourceSweepApi.AmplitudeSweepMode)} = {nameof(AmplitudeSweepMode)}." +
                       $"{AmplitudeSweepMode.Level}";
                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
            }

            switch (sm.SourceMode)
            {
                case SourceMode.Voltage:
                    line = FormattableString.Invariant($"{name}.{nameof(M81SourceModuleSettings.VoltageAmplitude)} = {sm.VoltageAmplitude}");
                    break;

                case SourceMode.Current:
                    line = FormattableString.Invariant($"{name}.{nameof(M81SourceModuleSettings.CurrentAmplitude)} = {sm.CurrentAmplitude}");
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            if (!string.IsNullOrEmpty(line))
                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Writes measure range settings, keyed on the module's own SweptMeasurementSelected copy
        /// and its MeasureFunction. A voltage or current measure driver uses AutoRangeEnabled and
        /// Range; a source-measure unit uses MeasureAutoRangeEnabled with VoltageMeasureRange or
        /// CurrentMeasureRange.
        /// </summary>
        private void ConfigureMeasureMode(M81MeasureModuleSettings measureModule, IScriptBuilder scriptBuilder)
        {
            M81MeasureModuleSettings mm = measureModule;
            string name = mm.SelectedMeasureDeviceName;
            string line;

            // The module's flag comes from the mode the node pushes in its SweepStreamStepMode
            // setter.
            if (mm.SweptMeasurementSelected)
            {
                switch (mm.CoordinatedTimingSampleIntervalMode)
                {
                    case SampleIntervalMode.FixedIntervalData:
                        {
                            switch (mm.MeasureFunction)
                            {
                                case MeasureFunction.Voltage:
                                    {
                                        // Fixed-interval sampling always switches auto-range off
                                        // and writes the module's fixed-interval range.
                                        if (mm.SelectedMeasureDevice.Device is M81VoltageMeasureDriver)
                                        {
                                            line = name + $".AutoRangeEnabled = False";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                            line = FormattableString.Invariant($"{name}.{nameof(M81VoltageMeasureDriver.Range)} = {mm.FixedIntervalVoltageRange}");
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                        else if (mm.SelectedMeasureDevice.Device is M81SourceMeasureUnitDriver)
                                        {
                                            line = name + ".MeasureAutoRangeEnabled = False";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                            line = FormattableString.Invariant($"{name}.VoltageMeasureRange = {mm.FixedIntervalVoltageRange}");
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }

                                        break;
                                    }

                                case MeasureFunction.Current:
                                    {
                                        if (mm.SelectedMeasureDevice.Device is M81CurrentMeasureDriver)
                                        {
                                            line = name + $".AutoRangeEnabled = False";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                            line = FormattableString.Invariant($"{name}.{nameof(M81CurrentMeasureDriver.Range)} = {mm.FixedIntervalCurrentRange}");
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                        else if (mm.SelectedMeasureDevice.Device is M81SourceMeasureUnitDriver)
                                        {
                                            line = name + ".MeasureAutoRangeEnabled = False";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                            line = FormattableString.Invariant($"{name}.CurrentMeasureRange = {mm.FixedIntervalCurrentRange}");
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }

                                        break;
                                    }

                                default:
                                    throw new ArgumentOutOfRangeException();
                            }

                            break;
                        }

                    // As on the source side, HighQualityData writes the same lines as the
                    // non-swept branch.
                    case SampleIntervalMode.HighQualityData:
                        {
                            switch (mm.MeasureFunction)
                            {
                                case MeasureFunction.Voltage:
                                    if (mm.VoltageAutoRangeEnabled)
                                    {
                                        if (mm.SelectedMeasureDevice.Device is M81VoltageMeasureDriver)
                                        {
                                            line = name + ".AutoRangeEnabled = True";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                        else if (mm.SelectedMeasureDevice.Device is M81SourceMeasureUnitDriver)
                                        {
                                            line = name + ".MeasureAutoRangeEnabled = True";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                    }
                                    else
                                    {
                                        if (mm.SelectedMeasureDevice.Device is M81VoltageMeasureDriver)
                                        {
                                            line = name + $".AutoRangeEnabled = False";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                            line = FormattableString.Invariant($"{name}.{nameof(M81VoltageMeasureDriver.Range)} = {mm.VoltageRange}");
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                        else if (mm.SelectedMeasureDevice.Device is M81SourceMeasureUnitDriver)
                                        {
                                            line = name + ".MeasureAutoRangeEnabled = False";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                            line = FormattableString.Invariant($"{name}.VoltageMeasureRange = {mm.VoltageRange}");
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                    }

                                    break;

                                case MeasureFunction.Current:
                                    if (mm.CurrentAutoRangeEnabled)
                                    {
                                        if (mm.SelectedMeasureDevice.Device is M81CurrentMeasureDriver)
                                        {
                                            line = name + ".AutoRangeEnabled = True";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                        else if (mm.SelectedMeasureDevice.Device is M81SourceMeasureUnitDriver)
                                        {
                                            line = name + ".MeasureAutoRangeEnabled = True";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                    }
                                    else
                                    {
                                        if (mm.SelectedMeasureDevice.Device is M81CurrentMeasureDriver)
                                        {
                                            line = name + $".AutoRangeEnabled = False";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                            line = FormattableString.Invariant($"{name}.{nameof(M81CurrentMeasureDriver.Range)} = {mm.CurrentRange}");
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                        else if (mm.SelectedMeasureDevice.Device is M81SourceMeasureUnitDriver)
                                        {
                                            line = name + ".MeasureAutoRangeEnabled = False";
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                            line = FormattableString.Invariant($"{name}.CurrentMeasureRange = {mm.CurrentRange}");
                                            scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                                        }
                                    }

                                    break;

                                default:
                                    throw new ArgumentOutOfRangeException();
                            }

                            break;
                        }

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            else
            {
                switch (mm.MeasureFunction)
                {
                    case MeasureFunction.Voltage:
                        if (mm.VoltageAutoRangeEnabled)
                        {
                            if (mm.SelectedMeasureDevice.Device is M81VoltageMeasureDriver)
                            {
                                line = name + ".AutoRangeEnabled = True";
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                            }
                            else if (mm.SelectedMeasureDevice.Device is M81SourceMeasureUnitDriver)
                            {
                                line = name + $".MeasureAutoRangeEnabled = True";
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                            }
                        }
                        else
                        {
                            if (mm.SelectedMeasureDevice.Device is M81VoltageMeasureDriver)
                            {
                                line = name + ".AutoRangeEnabled = False";
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                line = FormattableString.Invariant($"{name}.{nameof(M81VoltageMeasureDriver.Range)} = {mm.VoltageRange}");
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                            }
                            else if (mm.SelectedMeasureDevice.Device is M81SourceMeasureUnitDriver)
                            {
                                line = name + $".MeasureAutoRangeEnabled = False";
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                line = FormattableString.Invariant($"{name}.VoltageMeasureRange = {mm.VoltageRange}");
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                            }
                        }

                        break;

                    case MeasureFunction.Current:
                        if (mm.CurrentAutoRangeEnabled)
                        {
                            if (mm.SelectedMeasureDevice.Device is M81CurrentMeasureDriver)
                            {
                                line = name + ".AutoRangeEnabled = True";
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                            }
                            else if (mm.SelectedMeasureDevice.Device is M81SourceMeasureUnitDriver)
                            {
                                line = name + $".MeasureAutoRangeEnabled = True";
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                            }
                        }
                        else
                        {
                            if (mm.SelectedMeasureDevice.Device is M81CurrentMeasureDriver)
                            {
                                line = name + ".AutoRangeEnabled = False";
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                line = FormattableString.Invariant($"{name}.{nameof(M81CurrentMeasureDriver.Range)} = {mm.CurrentRange}");
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                            }
                            else if (mm.SelectedMeasureDevice.Device is M81SourceMeasureUnitDriver)
                            {
                                line = name + $".MeasureAutoRangeEnabled = False";
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));

                                line = FormattableString.Invariant($"{name}.CurrentMeasureRange = {mm.CurrentRange}");
                                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                            }
                        }

                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
    }
}
