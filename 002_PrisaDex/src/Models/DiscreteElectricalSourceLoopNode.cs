/*
 * Sweeps one setting of an electrical source (amplitude, frequency or DC offset) over a series of
 * points and emits VB loop script that applies each point to the instrument. Property setters keep
 * derived state in step: a change can refresh the source units, the title, the linear step size
 * and the validation result, and it marks the time estimate as stale. When a script is built,
 * BuildMeasurementResultsMetadata first pushes a LoopInfo with a setpoint column and, if enabled,
 * a measured-reading column. BuildScript then reads the builder's current loop and fills its
 * start, body and end code, with optional early exits on compliance or on a measured reading
 * crossing a cutoff. Copying and deserialization both assign through the public setters, so those
 * side effects also run there.
 */
using System;
using System.Linq;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using System.Runtime.Serialization;
using System.Text;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using Newtonsoft.Json;
using PrisaDex.Models.Validators;
using PrisaDex.MCSPlatform.Sequence;

namespace PrisaDex.Models
{
    /// <summary>
    /// The DataMember attributes sit on properties, not fields, so DataContract deserialization
    /// writes values through the setters and triggers their side effects. The step sizes and
    /// SourceModeUnits are not serialized. They change only when a setter recomputes them.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class DiscreteElectricalSourceLoopNode : Node
    {
        /// <summary>
        /// Public defaults are used by the constructor and by IsDefault, and the amplitude pair is
        /// also used by OnDeserialized for absent values. Changing a constant changes what a new
        /// node holds and what counts as default.
        /// </summary>
        public const SourceMode DefaultInstrumentSourceMode = SourceMode.Current;
        public const SourceSweepSpacing DefaultLoopSpacing = SourceSweepSpacing.Linear;
        public const int DefaultLoopNumberOfPoints = 5;
        public const bool DefaultLoopRoundTrip = false;
        public const bool DefaultTurnOffSourceAfterLoop = false;
        public const bool DefaultExitLoopOnCompliance = true;

        /// <summary>
        /// These values are in the source mode's units, so with the default Current mode they are
        /// 0.01 A and 0.08 A. With the default five points the linear step is (0.08 − 0.01) / (5 −
        /// 1) = 0.0175.
        /// </summary>
        public const double DefaultAmplitudeStartingValueInSourceModeUnits = 10.0E-3;
        public const double DefaultAmplitudeEndingValueInSourceModeUnits = 80.0E-3;

        private const string TitleText = "Discrete Electrical Source Loop";
        /// <summary>
        /// These private defaults are used only by the constructor and IsDefault, apart from the
        /// shape and AC value mode, which appear only in IsDefault here.
        /// </summary>
        private const SourceShape DefaultInstrumentSourceShape = SourceShape.Dc;
        private const AcValueMode DefaultInstrumentSourceAcValueMode = AcValueMode.Peak;

        private const SourceSweepParameter DefaultLoopParameter = SourceSweepParameter.Amplitude;

        private const double DefaultFrequencyStartingValueInHertz = 10.0;
        private const double DefaultFrequencyEndingValueInHertz = 100.0;

        private const double DefaultOffsetStartingValueInSourceModeUnits = 10.0E-3;
        private const double DefaultOffsetEndingValueInSourceModeUnits = 20.0E-3;

        /// <summary>
        /// With a zero delay and no cutoff, BuildPauseIfNeeded writes no pause line at all.
        /// </summary>
        private const int DefaultDelayInMilliseconds = 0;

        private SourceMode instrumentSourceMode;
        private SourceShape instrumentSourceShape;
        private AcValueMode instrumentSourceAcValMode;

        /// <summary>
        /// Selects which start/end pair drives the loop-values call, the step size and the display
        /// text. The other two pairs are used only as fixed starting settings.
        /// </summary>
        private SourceSweepParameter loopParameter;
        private SourceSweepSpacing loopSpacing;
        /// <summary>
        /// Nullable so that an empty entry can be held. UpdateLinearStepSize treats null like a
        /// count of one or less and does nothing.
        /// </summary>
        private int? loopNumberOfPoints;
        private bool loopRoundTrip;

        /// <summary>
        /// When its parameter is not the swept one, a set Use flag makes BuildLoopParameterSettings
        /// write that parameter's starting value once before the loop, but only for non-DC shapes.
        /// </summary>
        private bool useAmplitudeStartingValue;
        private double? amplitudeStartingValueInSourceModeUnits;
        private double? amplitudeEndingValueInSourceModeUnits;

        private bool useFrequencyStartingValue;
        private double? frequencyStartingValueInHertz;
        private double? frequencyEndingValueInHertz;

        private bool useOffsetStartingValue;
        private double? offsetStartingValueInSourceModeUnits;
        private double? offsetEndingValueInSourceModeUnits;

        /// <summary>
        /// Captured by the MeasurementResultsMetadataService setter so that LoopParameter changes
        /// can rebuild the results metadata. It stays null until that setter runs, which the
        /// null-conditional call tolerates.
        /// </summary>
        private IMeasurementResultsMetadataService measurementResultsMetadataService;

        /// <summary>
        /// On an instance created by DataContract deserialization this stays null until
        /// OnDeserialized assigns it. Validate returns an empty result in the meantime.
        /// </summary>
        private DiscreteElectricalSourceLoopNodeValidator validator;

        /// <summary>
        /// Written only by UpdateLinearStepSize, and only for the swept parameter. The other two
        /// keep whatever they last held.
        /// </summary>
        private double? amplitudeStepSizeInSourceModeUnits;
        private double? frequencyStepSizeInHertz;
        private double? offsetStepSizeInSourceModeUnits;

        /// <summary>
        /// The delay is stored twice. Each delay setter writes the other one's field directly, so
        /// the two stay in step without the setters calling each other.
        /// </summary>
        private int? delayInMilliseconds;
        private double? delayInSeconds;

        private bool turnOffSourceAfterLoop;

        private bool exitLoopIfSourceIsInCompliance;

        /// <summary>
        /// Holds an empty string rather than null after construction and after deserialization.
        /// Title falls back on null or empty, while the results column header also falls back on
        /// whitespace.
        /// </summary>
        private string loopName;

        /// <summary>
        /// The cutoff is applied in the script only when the flag is set and the limit is above
        /// zero. A null limit fails that comparison.
        /// </summary>
        private bool useAmplitudeMeasureCutoffLimit;
        private double? amplitudeMeasureCutoffLimit;

        /// <summary>
        /// Most settings are assigned through their setters, so units, title, step size and
        /// validation are computed as side effects. A few booleans and the cutoff fields go
        /// straight to their fields. The validator is created first because every setter path calls
        /// ValidateModel.
        /// </summary>
        public DiscreteElectricalSourceLoopNode()
        {
            validator = new DiscreteElectricalSourceLoopNodeValidator();

            Name = TitleText;

            LoopName = string.Empty;
            IsBranchNode = true;
            Icon = ImageResourceLoader.LoadBitmapFromAssembly("MCSPlatform.Sequence", "LoopNode.png");

            // Setter order matters here. UpdateLinearStepSize returns while LoopNumberOfPoints is
            // still null, so no step size exists until the point count is set below.
            InstrumentSourceMode = DefaultInstrumentSourceMode;
            InstrumentSourceShape = DefaultInstrumentSourceShape;
            // Matches the default amplitude sweep. UpdateStartingValues would set the same flags
            // if the LoopParameter setter saw a change.
            UseAmplitudeStartingValue = true;
            AmplitudeStartingValueInSourceModeUnits = DefaultAmplitudeStartingValueInSourceModeUnits;
            AmplitudeEndingValueInSourceModeUnits = DefaultAmplitudeEndingValueInSourceModeUnits;

            // Written to fields, so no validation or change notification runs for these. The
            // cutoff stays off with no limit.
            useAmplitudeMeasureCutoffLimit = false;
            amplitudeMeasureCutoffLimit = null;

            UseFrequencyStartingValue = false;
            FrequencyStartingValueInHertz = DefaultFrequencyStartingValueInHertz;
            FrequencyEndingValueInHertz = DefaultFrequencyEndingValueInHertz;

            UseOffsetStartingValue = false;
            OffsetStartingValueInSourceModeUnits = DefaultOffsetStartingValueInSourceModeUnits;
            OffsetEndingValueInSourceModeUnits = DefaultOffsetEndingValueInSourceModeUnits;

            DelayInMilliseconds = DefaultDelayInMilliseconds;

            turnOffSourceAfterLoop = DefaultTurnOffSourceAfterLoop;

            exitLoopIfSourceIsInCompliance = DefaultExitLoopOnCompliance;

            LoopParameter = DefaultLoopParameter;
            LoopSpacing = DefaultLoopSpacing;
            // LoopNumberOfPoints always changes from null to 5 here, so its setter runs
            // UpdateUnits and UpdateLinearStepSize whatever the enum fields started as. This fills
            // SourceModeUnits and, with the defaults, an amplitude step of 0.0175.
            LoopNumberOfPoints = DefaultLoopNumberOfPoints;
            loopRoundTrip = DefaultLoopRoundTrip;
        }

        [DataMember]
        public string LoopName
        {
            get => loopName;
            set
            {
                // Title is computed from LoopName and has no field of its own, so its change is
                // raised explicitly.
                if (SetProperty(ref loopName, value))
                {
                    ValidateModel();
                    RaisePropertyChanged(nameof(Title));
                }
            }
        }

        /// <summary>
        /// The source mode decides the unit string (A for Current, V for any other mode), the title
        /// text and the validation outcome. The shape, AC value mode and loop settings below run
        /// the same refresh sequence.
        /// </summary>
        [DataMember]
        public SourceMode InstrumentSourceMode
        {
            get => instrumentSourceMode;
            set
            {
                if (SetProperty(ref instrumentSourceMode, value))
                {
                    UpdateUnits();
                    UpdateTitle();
                    UpdateLinearStepSize();

                    TimeEstimateDirty = true;
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public SourceShape InstrumentSourceShape
        {
            get => instrumentSourceShape;
            set
            {
                if (SetProperty(ref instrumentSourceShape, value))
                {
                    UpdateUnits();
                    UpdateTitle();
                    UpdateLinearStepSize();

                    TimeEstimateDirty = true;
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Newtonsoft serialization uses a custom converter for this enum. DataContract
        /// serialization uses the DataMember attribute.
        /// </summary>
        [DataMember]
        [JsonConverter(typeof(AcValueModeJsonConverter))]
        public AcValueMode InstrumentSourceAcValueMode
        {
            get => instrumentSourceAcValMode;
            set
            {
                if (SetProperty(ref instrumentSourceAcValMode, value))
                {
                    UpdateUnits();
                    UpdateTitle();
                    UpdateLinearStepSize();

                    TimeEstimateDirty = true;
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Updates the seconds field directly rather than through its property, then raises
        /// DelayInSeconds so bindings refresh. For example, 250 ms gives 0.25 s, and null gives
        /// null.
        /// </summary>
        [DataMember]
        public int? DelayInMilliseconds
        {
            get => delayInMilliseconds;
            set
            {
                if (SetProperty(ref delayInMilliseconds, value))
                {
                    delayInSeconds = value == null ? (double?) null : value / 1000.0;

                    TimeEstimateDirty = true;
                    RaisePropertyChanged(nameof(DelayInSeconds));
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Converts back to whole milliseconds with Convert.ToInt32, which rounds to the nearest
        /// integer. For example, 1.5 s gives 1500 ms.
        /// </summary>
        [DataMember]
        public double? DelayInSeconds
        {
            get => delayInSeconds;
            set
            {
                if (SetProperty(ref delayInSeconds, value))
                {
                    // int.MaxValue / 1000 is integer division, giving 2147483, so only smaller
                    // values are copied. For null (the lifted comparison is false) and for larger
                    // values, the millisecond field keeps its previous value while the seconds
                    // field changes.
                    if (value < int.MaxValue / 1000)
                    {
                        delayInMilliseconds = Convert.ToInt32(value * 1000);
                    }

                    TimeEstimateDirty = true;
                    RaisePropertyChanged(nameof(DelayInMilliseconds));
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Turns off all three Use flags, then turns on only the flag for the swept parameter. Each
        /// flag setter validates on change, so this can validate up to four times. A parameter
        /// outside the three cases leaves all flags off.
        /// </summary>
        private void UpdateStartingValues()
        {
            UseAmplitudeStartingValue = false;
            UseFrequencyStartingValue = false;
            UseOffsetStartingValue = false;

            switch (LoopParameter)
            {
                case SourceSweepParameter.Amplitude:
                    UseAmplitudeStartingValue = true;
                    break;
                case SourceSweepParameter.Frequency:
                    UseFrequencyStartingValue = true;
                    break;
                case SourceSweepParameter.Offset:
                    UseOffsetStartingValue = true;
                    break;
            }
        }

        /// <summary>
        /// Besides the common refresh, this rebuilds the results metadata, because the setpoint
        /// column's header and data type depend on the swept parameter. The starting-value flags
        /// are reset last, so the ValidateModel call above still sees the old flags, and each flag
        /// that changes validates again.
        /// </summary>
        [DataMember]
        public SourceSweepParameter LoopParameter
        {
            get => loopParameter;
            set
            {
                if (SetProperty(ref loopParameter, value))
                {
                    UpdateUnits();
                    UpdateTitle();
                    UpdateLinearStepSize();

                    TimeEstimateDirty = true;
                    ValidateModel();
                    measurementResultsMetadataService?.RebuildMetadata(ScriptGroupId);
                    UpdateStartingValues();
                }
            }
        }

        [DataMember]
        public SourceSweepSpacing LoopSpacing
        {
            get => loopSpacing;
            set
            {
                if (SetProperty(ref loopSpacing, value))
                {
                    UpdateUnits();
                    UpdateTitle();
                    UpdateLinearStepSize();

                    TimeEstimateDirty = true;
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Changing the count changes the step size. For 10 to 100 Hz, 5 points give 22.5 Hz and 10
        /// points give 10 Hz.
        /// </summary>
        [DataMember]
        public int? LoopNumberOfPoints
        {
            get => loopNumberOfPoints;
            set
            {
                if (SetProperty(ref loopNumberOfPoints, value))
                {
                    UpdateUnits();
                    UpdateTitle();
                    UpdateLinearStepSize();

                    TimeEstimateDirty = true;
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Round trip changes only the travel argument of the generated loop call and the " (Round
        /// trip)" title suffix. The step size does not use it.
        /// </summary>
        [DataMember]
        public bool LoopRoundTrip
        {
            get => loopRoundTrip;
            set
            {
                if (SetProperty(ref loopRoundTrip, value))
                {
                    UpdateUnits();
                    UpdateTitle();
                    UpdateLinearStepSize();

                    TimeEstimateDirty = true;
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// The Use flags only revalidate. The title and step sizes do not depend on them.
        /// </summary>
        [DataMember]
        public bool UseAmplitudeStartingValue
        {
            get => useAmplitudeStartingValue;
            set
            {
                if (SetProperty(ref useAmplitudeStartingValue, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Start and end values refresh the title and step size even when another parameter is
        /// swept. UpdateLinearStepSize recomputes only the swept parameter's step, so during a
        /// frequency sweep these setters leave the amplitude step unchanged.
        /// </summary>
        [DataMember]
        public double? AmplitudeStartingValueInSourceModeUnits
        {
            get => amplitudeStartingValueInSourceModeUnits;
            set
            {
                if (SetProperty(ref amplitudeStartingValueInSourceModeUnits, value))
                {
                    ValidateModel();
                    UpdateTitle();
                    UpdateLinearStepSize();

                    TimeEstimateDirty = true;
                }
            }
        }

        [DataMember]
        public double? AmplitudeEndingValueInSourceModeUnits
        {
            get => amplitudeEndingValueInSourceModeUnits;
            set
            {
                if (SetProperty(ref amplitudeEndingValueInSourceModeUnits, value))
                {
                    ValidateModel();
                    UpdateTitle();
                    UpdateLinearStepSize();

                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Only validation follows. The extra results column and measured variable appear the next
        /// time BuildMeasurementResultsMetadata runs.
        /// </summary>
        [DataMember]
        public bool UseAmplitudeMeasureCutoffLimit
        {
            get => useAmplitudeMeasureCutoffLimit;
            set
            {
                if (SetProperty(ref useAmplitudeMeasureCutoffLimit, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Compared in the script with the absolute reading of the quantity that is not sourced, in
        /// A for a voltage source and in V otherwise.
        /// </summary>
        [DataMember]
        public double? AmplitudeMeasureCutoffLimit
        {
            get => amplitudeMeasureCutoffLimit;
            set
            {
                if (SetProperty(ref amplitudeMeasureCutoffLimit, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public bool UseFrequencyStartingValue
        {
            get => useFrequencyStartingValue;
            set
            {
                if (SetProperty(ref useFrequencyStartingValue, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double? FrequencyStartingValueInHertz
        {
            get => frequencyStartingValueInHertz;
            set
            {
                if (SetProperty(ref frequencyStartingValueInHertz, value))
                {
                    ValidateModel();
                    UpdateTitle();
                    UpdateLinearStepSize();

                    TimeEstimateDirty = true;
                }
            }
        }

        [DataMember]
        public double? FrequencyEndingValueInHertz
        {
            get => frequencyEndingValueInHertz;
            set
            {
                if (SetProperty(ref frequencyEndingValueInHertz, value))
                {
                    ValidateModel();
                    UpdateTitle();
                    UpdateLinearStepSize();

                    TimeEstimateDirty = true;
                }
            }
        }

        [DataMember]
        public bool UseOffsetStartingValue
        {
            get => useOffsetStartingValue;
            set
            {
                if (SetProperty(ref useOffsetStartingValue, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double? OffsetStartingValueInSourceModeUnits
        {
            get => offsetStartingValueInSourceModeUnits;
            set
            {
                if (SetProperty(ref offsetStartingValueInSourceModeUnits, value))
                {
                    ValidateModel();
                    UpdateTitle();
                    UpdateLinearStepSize();

                    TimeEstimateDirty = true;
                }
            }
        }

        [DataMember]
        public double? OffsetEndingValueInSourceModeUnits
        {
            get => offsetEndingValueInSourceModeUnits;
            set
            {
                if (SetProperty(ref offsetEndingValueInSourceModeUnits, value))
                {
                    ValidateModel();
                    UpdateTitle();
                    UpdateLinearStepSize();

                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Stores the value with change notification only, with no validation or time-estimate
        /// update. BuildSourceEnableScript reads it to decide whether to append the output
        /// turn-off.
        /// </summary>
        [DataMember]
        public bool TurnOffSourceAfterLoop
        {
            get => turnOffSourceAfterLoop;
            set
            {
                SetProperty(ref turnOffSourceAfterLoop, value);
            }
        }

        /// <summary>
        /// When true, BuildScript writes a compliance and output check into every loop iteration.
        /// </summary>
        [DataMember]
        public bool ExitLoopIfSourceIsInCompliance
        {
            get => exitLoopIfSourceIsInCompliance;
            set
            {
                SetProperty(ref exitLoopIfSourceIsInCompliance, value);
            }
        }

        /// <summary>
        /// Derived, not serialized, and set only through UpdateLinearStepSize. They always hold the
        /// linear spacing, whatever LoopSpacing is.
        /// </summary>
        public double? AmplitudeStepSizeInSourceModeUnits
        {
            get => amplitudeStepSizeInSourceModeUnits;
            private set
            {
                SetProperty(ref amplitudeStepSizeInSourceModeUnits, value);
            }
        }

        public double? FrequencyStepSizeInHertz
        {
            get => frequencyStepSizeInHertz;
            private set
            {
                SetProperty(ref frequencyStepSizeInHertz, value);
            }
        }

        public double? OffsetStepSizeInSourceModeUnits
        {
            get => offsetStepSizeInSourceModeUnits;
            private set
            {
                SetProperty(ref offsetStepSizeInSourceModeUnits, value);
            }
        }

        /// <summary>
        /// "A" or "V", set only by UpdateUnits.
        /// </summary>
        public string SourceModeUnits { get; private set; }

        /// <summary>
        /// Uses LoopName when it is non-empty and the base title otherwise, followed by one space
        /// and DisplayValue.
        /// </summary>
        public override string Title
        {
            get
            {
                var title = (string.IsNullOrEmpty(LoopName) ? base.Title : LoopName) + " " + DisplayValue;
                return title;
            }
        }

        public override bool CanDelete
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// True only when each listed setting equals its constant. Nullable doubles are compared
        /// with MathHelper.AreEqual. The amplitude start flag must be on, the frequency and offset
        /// flags off, and the cutoff off with a null limit.
        /// </summary>
        public bool IsDefault
        {
            get
            {
                return InstrumentSourceMode == DefaultInstrumentSourceMode &&
                       InstrumentSourceShape == DefaultInstrumentSourceShape &&
                       InstrumentSourceAcValueMode == DefaultInstrumentSourceAcValueMode &&
                       DelayInMilliseconds == DefaultDelayInMilliseconds &&
                       LoopParameter == DefaultLoopParameter &&
                       LoopSpacing == DefaultLoopSpacing &&
                       LoopNumberOfPoints == DefaultLoopNumberOfPoints &&
                       TurnOffSourceAfterLoop == DefaultTurnOffSourceAfterLoop &&
                       ExitLoopIfSourceIsInCompliance == DefaultExitLoopOnCompliance &&
                       UseAmplitudeStartingValue &&
                       UseAmplitudeMeasureCutoffLimit == false &&
                       AmplitudeMeasureCutoffLimit == null &&
                       UseFrequencyStartingValue == false &&
                       UseOffsetStartingValue == false &&
                       MathHelper.AreEqual(AmplitudeStartingValueInSourceModeUnits, DefaultAmplitudeStartingValueInSourceModeUnits) &&
                       MathHelper.AreEqual(AmplitudeEndingValueInSourceModeUnits, DefaultAmplitudeEndingValueInSourceModeUnits) &&
                       MathHelper.AreEqual(FrequencyStartingValueInHertz, DefaultFrequencyStartingValueInHertz) &&
                       MathHelper.AreEqual(FrequencyEndingValueInHertz, DefaultFrequencyEndingValueInHertz) &&
                       MathHelper.AreEqual(OffsetStartingValueInSourceModeUnits, DefaultOffsetStartingValueInSourceModeUnits) &&
                       MathHelper.AreEqual(OffsetEndingValueInSourceModeUnits, DefaultOffsetEndingValueInSourceModeUnits);
            }
        }

        /// <summary>
        /// Backed by DeviceMetadata, which this setter leaves with at most one entry: it clears the
        /// list, then adds the value unless it is null. The getter returns that entry or null.
        /// There is no backing field for SetProperty, so the change is raised by hand before
        /// validating and refreshing the title.
        /// </summary>
        public DeviceInfo SelectedInstrument
        {
            get => DeviceMetadata.FirstOrDefault();
            set
            {
                DeviceMetadata.Clear();
                if (value != null)
                {
                    DeviceMetadata.Add(value);
                }

                RaisePropertyChanged(nameof(SelectedInstrument));
                ValidateModel();
                UpdateTitle();
            }
        }

        /// <summary>
        /// A setter-only override that keeps a local copy for the LoopParameter setter and still
        /// forwards the value to the base.
        /// </summary>
        public override IMeasurementResultsMetadataService MeasurementResultsMetadataService
        {
            set
            {
                measurementResultsMetadataService = value;
                base.MeasurementResultsMetadataService = value;
            }
        }

        /// <summary>
        /// Picks the first matching text in this order. Validation errors give a fixed marker.
        /// StatusData that parses as a double in the current culture gives a formatted number.
        /// Other non-empty StatusData is shown as it stands. Otherwise the configured sweep is
        /// summarized.
        /// </summary>
        private string DisplayValue
        {
            get
            {
                if (HasErrors)
                {
                    return "[Invalid configuration]";
                }

                string value;
                if (double.TryParse(StatusData, out var statsValue))
                {
                    string units;
                    // Frequency keeps 3 digits. Amplitude and offset use the preferred current or
                    // voltage digits, depending on the source mode.
                    var decimals = 3;
                    switch (loopParameter)
                    {
                        case SourceSweepParameter.Amplitude:
                        case SourceSweepParameter.Offset:
                            units = SourceModeUnits;
                            decimals = InstrumentSourceMode == SourceMode.Current
                                ? UserPreferences.PreferredCurrentDigits
                                : UserPreferences.PreferredVoltageDigits;
                            break;
                        case SourceSweepParameter.Frequency:
                            units = "Hz";
                            break;
                        default:
                            throw new NotImplementedException("Missing enum value");
                    }

                    // The engineering-notation text is placed immediately before the unit string,
                    // inside "- [" and "]".
                    var units2 = EngineeringNotationWithUnitPrefix.ToEngineeringNotationWithUnitPrefix(statsValue, decimals,
                        EngineeringNotationWithUnitPrefix.OptionFlags.On |
                        EngineeringNotationWithUnitPrefix.OptionFlags.Significant);
                    value = $"- [{units2}{units}]";
                    return value;
                }

                if (!string.IsNullOrEmpty(StatusData)) return $"- [{StatusData}]";

                // Nullable doubles are interpolated with the current culture. With defaults, an
                // amplitude sweep ends in "Amplitude-description: 0.01 A to 0.08 A]" after the
                // shape and mode descriptions.
                switch (loopParameter)
                {
                    case SourceSweepParameter.Amplitude:
                        value =
                            $"[{InstrumentSourceShape.GetDescription()} {InstrumentSourceMode.GetDescription()}: " +
                            $"{LoopParameter.GetDescription()}: {AmplitudeStartingValueInSourceModeUnits} {SourceModeUnits} to {AmplitudeEndingValueInSourceModeUnits} {SourceModeUnits}]";
                        break;
                    case SourceSweepParameter.Frequency:
                        value =
                            $"[{InstrumentSourceShape.GetDescription()} {InstrumentSourceMode.GetDescription()}: {LoopParameter.GetDescription()}: {FrequencyStartingValueInHertz} Hz to {FrequencyEndingValueInHertz} Hz]";
                        break;
                    case SourceSweepParameter.Offset:
                        value =
                            $"[{InstrumentSourceShape.GetDescription()} {InstrumentSourceMode.GetDescription()}: " +
                            $"{LoopParameter.GetDescription()}: {OffsetStartingValueInSourceModeUnits} {SourceModeUnits} to {OffsetEndingValueInSourceModeUnits} {SourceModeUnits}]";
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // The suffix is added only to the configuration summary. The status-based texts
                // return earlier.
                if (LoopRoundTrip) value += " (Round trip)";

                return value;
            }
        }

        /// <summary>
        /// The script identifier for the instrument. It falls back to the literal Source when no
        /// instrument is selected, so the generated lines always name something.
        /// </summary>
        private string InstrumentName => SelectedInstrument?.Name ?? "Source";

        /// <summary>
        /// Null both when no instrument is selected and when its device does not implement the
        /// interface, so the settings builders below skip in either case.
        /// </summary>
        private ISource SourceDevice => SelectedInstrument?.Device as ISource;
        private IMeter MeterDevice => SelectedInstrument?.Device as IMeter;

        /// <summary>
        /// Names the quantity measured for the cutoff, which is the one not sourced: Current for a
        /// voltage source and Voltage for any other mode. The callback name, the measured-variable
        /// name and the abort message all build on it.
        /// </summary>
        private string CutoffReadingTypeName
        {
            get
            {
                if (InstrumentSourceMode == SourceMode.Voltage)
                {
                    return "Current";
                }
                else
                {
                    return "Voltage";
                }
            }
        }

        /// <summary>
        /// Writes the script in a fixed order. Results metadata comes first, since the loop and its
        /// variables are read from the builder afterwards. Then come the instrument setup in the
        /// loop start code, the output enable, the optional cutoff callback, the loop header, the
        /// per-point body and the closing code.
        /// </summary>
        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            string line;
            string callbackFunctionName;
            VariableInfo loopAbortedVar;

            // The builder is passed as the metadata builder, so the LoopInfo with the setpoint
            // column, and the measured variable when the flag is set, is pushed before the current
            // loop is read below.
            BuildMeasurementResultsMetadata(scriptBuilder);

            var loop = scriptBuilder.CurrentLoop;
            var nominalVar = loop.NominalValueVar;
            // With no recorded loops the current loop is used, otherwise the last entry of Loops.
            // The output enable and turn-off code go into that loop.
            var initialLoop = scriptBuilder.Loops.Count == 0 ? loop : scriptBuilder.Loops.Last();

            // This is a lifted comparison, so a null, zero or negative limit makes it false. A set
            // flag without a positive limit therefore adds no cutoff code.
            var useCutoff = UseAmplitudeMeasureCutoffLimit && AmplitudeMeasureCutoffLimit > 0;

            // Called before the local functions that use its result. When cutoff is active, the
            // loop's measured-value variable becomes a global, so the separate callback Function
            // can assign it.
            VariableInfo cutoffReadingGlobal = AddCutoffMeasurementGlobalVariable();

            // The local functions share line, callbackFunctionName and loopAbortedVar with the
            // method. C# requires captured variables to be definitely assigned before each call,
            // which fixes how early each function can be called.
            void BuildSourceModeSettings()
            {
                if (SourceDevice == null) return;

                // Build code only if we have both voltage and current as an option
                if (SourceDevice.IsVoltageSource && SourceDevice.IsCurrentSource)
                {
                    loop.StartLoopCode.AppendLine($"{InstrumentName}.{nameof(SourceMode)} = {nameof(SourceMode)}.{InstrumentSourceMode.ToString()}");
                }
            }

            void BuildSourceShapeSettings()
            {
                // Shape lines are written only for sources that report AC support. Other sources
                // get no shape line.
                if (SourceDevice is null) return;

                if (!SourceDevice.IsAcSupported) return;

                switch (InstrumentSourceShape)
                {
                    case SourceShape.Dc:
                        loop.StartLoopCode.AppendLine($"{InstrumentName}.Shape = SourceShape.Dc");
                        break;
                    case SourceShape.Sine:
                        loop.StartLoopCode.AppendLine($"{InstrumentName}.Shape = SourceShape.Sine");
                        break;
                    case SourceShape.Triangle:
                        loop.StartLoopCode.AppendLine($"{InstrumentName}.Shape = SourceShape.Triangle");
                        break;
                    case SourceShape.Square:
                        loop.StartLoopCode.AppendLine($"{InstrumentName}.Shape = SourceShape.Square");
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // The AC value mode is written only for the Sine shape. Triangle and Square get no
            // value-mode line.
            void BuildSourceAcValueModeSettings()
            {
                if (SourceDevice is null) return;
                if (!SourceDevice.IsAcSupported) return;

                // Set AC value mode only if Source shape is AC
                if (InstrumentSourceShape == SourceShape.Sine)
                {
                    switch (InstrumentSourceAcValueMode)
                    {
                        case AcValueMode.Peak:
                            loop.StartLoopCode.AppendLine($"{InstrumentName}.AcValueMode = AcValueMode.Peak");
                            break;
                        case AcValueMode.Rms:
                            loop.StartLoopCode.AppendLine($"{InstrumentName}.AcValueMode = AcValueMode.Rms");
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }

            // The measured quantity is the opposite of the sourced one. The line is written only
            // when the meter can measure both, so a meter limited to one function keeps its
            // setting.
            void BuildMeasureFunctionSettings()
            {
                if (MeterDevice is null) return;

                if (!MeterDevice.SupportsCurrentMeasurements || !MeterDevice.SupportsVoltageMeasurements)
                    return;

                var measureFunction = InstrumentSourceMode == SourceMode.Current
                                          ? MeasureFunction.Voltage
                                          : MeasureFunction.Current;

                line = $"{InstrumentName}.{"MeasureFunction"} = {nameof(MeasureFunction)}.{measureFunction.ToString()}";
                loop.StartLoopCode.Append(line.Indent(scriptBuilder.CurrentIndent));
            }

            // The measure mode follows the source shape: DC for Dc and AC for every other shape.
            void BuildMeasureModeSettings()
            {
                if (MeterDevice is null) return;

                var measureMode = InstrumentSourceShape == SourceShape.Dc
                    ? MeasureMode.Dc
                    : MeasureMode.Ac;

                line = $"{InstrumentName}.{"MeasureMode"} = {nameof(MeasureMode)}.{measureMode.ToString()}";
                loop.StartLoopCode.AppendLine(line.Indent(scriptBuilder.CurrentIndent));
            }

            // For non-DC shapes only, writes fixed starting values for the parameters that are not
            // swept and whose Use flag is on. Invariant formatting makes decimals use a dot. For
            // example, a frequency sweep of a Current source with the amplitude flag on and 0.01
            // writes Source.CurrentAmplitude = 0.01 when no instrument is selected. The swept
            // parameter is skipped because the loop body sets it at each point.
            void BuildLoopParameterSettings()
            {
                if (InstrumentSourceShape == SourceShape.Dc) return;

                if (LoopParameter != SourceSweepParameter.Amplitude)
                {
                    if (UseAmplitudeStartingValue)
                    {
                        if (AmplitudeStartingValueInSourceModeUnits != null)
                            loop.StartLoopCode.AppendLine(FormattableString.Invariant(
                                $"{InstrumentName}.{InstrumentSourceMode}Amplitude = {AmplitudeStartingValueInSourceModeUnits}"));
                    }
                }

                if (LoopParameter != SourceSweepParameter.Frequency)
                {
                    if (UseFrequencyStartingValue)
                    {
                        if (FrequencyStartingValueInHertz != null)
                            loop.StartLoopCode.AppendLine(FormattableString.Invariant(
                                $"{InstrumentName}.{nameof(ISource.Frequency)} = {FrequencyStartingValueInHertz}"));
                    }
                }

                if (LoopParameter != SourceSweepParameter.Offset)
                {
                    if (UseOffsetStartingValue)
                    {
                        if (OffsetStartingValueInSourceModeUnits != null)
                            loop.StartLoopCode.AppendLine(FormattableString.Invariant(
                                $"{InstrumentName}.{InstrumentSourceMode}DcOffset = {OffsetStartingValueInSourceModeUnits}"));
                    }
                }
            }

            // Returns the loop's measured variable, already added to the globals, only when cutoff
            // is active, and null otherwise. The code paths that read the result run only when
            // cutoff is active.
            VariableInfo AddCutoffMeasurementGlobalVariable()
            {
                if (useCutoff)
                {
                    var v = (VariableInfo)loop.MeasuredValueVar;
                    scriptBuilder.GlobalVariables.Add(v);
                    return v;
                }

                return null;
            }

            // The unit suffix for status texts: Hz for frequency, and A or V by source mode for
            // amplitude and offset.
            string DetermineLoopUnits()
            {
                string loopUnits;
                switch (LoopParameter)
                {
                    case SourceSweepParameter.Frequency:
                        loopUnits = "Hz";
                        break;
                    case SourceSweepParameter.Amplitude:
                    case SourceSweepParameter.Offset:
                        loopUnits = InstrumentSourceMode == SourceMode.Current ? "A" : "V";
                        break;
                    default:
                        throw new NotImplementedException("Missing loop parameter enum value");
                }

                return loopUnits;
            }

            // Has three outcomes. Without cutoff, it writes a plain Script.Pause when the delay is
            // positive. With cutoff and no delay, it takes one immediate absolute reading and
            // exits at or above the limit. With cutoff and a delay, it writes a pause that polls
            // the callback and exits when the pause returns false.
            void BuildPauseIfNeeded()
            {
                if (!useCutoff)
                {
                    // The comparison is false for null, so a null delay adds no pause line.
                    if (DelayInMilliseconds > 0)
                        loop.LoopCode.AppendLine(
                            $"{nameof(Script)}.{nameof(Script.Pause)}({DelayInMilliseconds})".Indent(scriptBuilder
                                .CurrentIndent));
                    return;
                }

                if (DelayInMilliseconds is null || DelayInMilliseconds == 0)
                {
                    // For a limit of 0.05 this writes Abs(...Read(1000)) into the global reading,
                    // then "If v >= 0.05 Then", where v is that global. The abort block goes
                    // between If and End If.
                    line = $"{cutoffReadingGlobal.Name} = Abs({InstrumentName}.Read(1000))";
                    loop.LoopCode.Append(line.Indent(scriptBuilder.CurrentIndent));
                    line = FormattableString.Invariant($"If {cutoffReadingGlobal.Name} >= {AmplitudeMeasureCutoffLimit} Then");
                    loop.LoopCode.Append(line.Indent(scriptBuilder.CurrentIndent));
                    BuildCutoffForLoopExitCode();
                    loop.LoopCode.AppendLine("End If".Indent(scriptBuilder.CurrentIndent));
                }
                else
                {
                    // use the callback function, since the pause waits the entire duration unless the callback returns false
                    line =
                        $"If Not {nameof(Script)}.{nameof(Script.PauseWithCallback)}({DelayInMilliseconds}, 100, AddressOf {callbackFunctionName}) Then";
                    loop.LoopCode.Append(line
                        .Indent(scriptBuilder.CurrentIndent));
                    BuildCutoffForLoopExitCode();
                    loop.LoopCode.AppendLine("End If".Indent(scriptBuilder.CurrentIndent));
                }
            }
            // Writes a VB Boolean Function into the builder's subroutines. It stores the absolute
            // reading in the global variable and returns whether that reading is at or below the
            // limit, so it returns false once the limit is exceeded. The name adds the measured
            // quantity and the node's script-friendly address, so functions from different nodes
            // get distinct names. The Indent and UnIndent calls are paired, which restores the
            // builder's indent.
            void BuildCallbackFunction()
            {
                callbackFunctionName = "ElectricalSourceLoopRead" + CutoffReadingTypeName + "_" + ScriptFriendlyAddress;

                scriptBuilder.Subroutines.AppendLine(string.Empty);
                scriptBuilder.Subroutines.Append(("Function " + callbackFunctionName
                    + " As Boolean")
                    .Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                line = $"{cutoffReadingGlobal.Name} = Abs({InstrumentName}.Read(1000))";
                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                line = FormattableString.Invariant($"Return {cutoffReadingGlobal.Name} <= {AmplitudeMeasureCutoffLimit}");
                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append("End Function".Indent(scriptBuilder.CurrentIndent));
            }

            // Writes the body of a cutoff If block: a step status naming the reading, loopAborted
            // set to True, then Exit For. It reads loopAbortedVar, so it may only be called after
            // that variable is created below. The two Indent calls are matched by two UnIndent
            // calls.
            void BuildCutoffForLoopExitCode()
            {
                scriptBuilder.Indent();
                // The trailing underscore is VB line continuation, so the SetStepStatus call spans
                // two script lines.
                line = "Script.SetStepStatus(\"" + base.CurrentAddress + "\", _";
                loop.LoopCode.Append(line.Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                // Units and digits are those of the measured quantity, the opposite of the source.
                // A voltage source therefore reports in A with the current digits.
                var loopUnits = InstrumentSourceMode == SourceMode.Voltage ? "A" : "V";
                var digitsBefore = InstrumentSourceMode == SourceMode.Voltage ? UserPreferences.PreferredCurrentDigits : UserPreferences.PreferredVoltageDigits;
                // Doubled braces in the C# string become single braces in the VB interpolated
                // string. For variable v and 4 digits this emits {v : g4}A, which formats the
                // reading with the g4 format.
                line = $"$\"Loop ended due to {CutoffReadingTypeName.ToLower()} reading of {{{cutoffReadingGlobal.Name} : g{digitsBefore}}}{loopUnits}\")";
                loop.LoopCode.Append(line.Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                loop.LoopCode.Append((loopAbortedVar.Name + " = " + true.ToVb()).Indent(scriptBuilder.CurrentIndent));
                loop.LoopCode.Append("Exit For".Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
            }

            // Reads ResultsColumns[0], so the loop must already hold a column. This is one reason
            // the metadata is built at the top of the method.
            this.SetLoopCodeToFormatVariableForDisplay(loop);

            // Setup lines go into the loop start code in this order: mode, shape, AC value mode,
            // fixed starting values, then the measurement settings when cutoff is on.
            BuildSourceModeSettings();
            BuildSourceShapeSettings();
            BuildSourceAcValueModeSettings();
            BuildLoopParameterSettings();

            if (useCutoff)
            {
                BuildMeasureFunctionSettings();
                BuildMeasureModeSettings();
            }

            // we only need to add the code to enable the source once
            BuildSourceEnableScript(scriptBuilder, initialLoop);

            // Must be assigned before BuildPauseIfNeeded reads it. It stays empty unless the
            // callback is generated just below.
            callbackFunctionName = string.Empty;
            if (useCutoff && DelayInMilliseconds > 0)
            {
                BuildCallbackFunction();
            }

            string loopValuesMethodCall;
            string[] loopBounds;
            // Every spacing produces the same argument list (start, end, points, travel) and fills
            // loopBounds with the start and end for the status-bar text. Only the script method
            // name differs.
            switch (LoopSpacing)
            {
                case SourceSweepSpacing.Linear:
                    loopValuesMethodCall = this.BuildLinearLoopValuesMethodCall(out loopBounds);
                    break;
                case SourceSweepSpacing.Logarithmic:
                    loopValuesMethodCall = this.BuildLogLoopValuesMethodCall(out loopBounds);
                    break;
                case SourceSweepSpacing.InverseParameter:
                    loopValuesMethodCall = this.BuildInverseParameterLoopValuesMethodCall(out loopBounds);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            string loopUnits = DetermineLoopUnits();

            // Digits follow the source mode for every parameter, including frequency, in the
            // status texts below.
            var digits = InstrumentSourceMode == SourceMode.Current ? UserPreferences.PreferredCurrentDigits : UserPreferences.PreferredVoltageDigits;

            loop.StartLoopCode.AppendLine();
            // The abort flag is declared before For Each with False and set to True by any early
            // exit. The node's address in its name keeps flags of different nodes apart.
            loopAbortedVar = new VariableInfo("loopAborted_" + ScriptFriendlyAddress, "Boolean", false.ToVb());
            loop.StartLoopCode.Append(loopAbortedVar.BuildCode(scriptBuilder.CurrentIndent, false));

            loop.StartLoopCode.AppendLine();
            // With default values and linear spacing, the header reads For Each <index> As <type>
            // in Script.LoopByPoints(0.01, 0.08, 5, LoopTravel.OneWay).
            loop.StartLoopCode.AppendLine(
                $"For Each {nominalVar.Name} As {nominalVar.Type} in {loopValuesMethodCall}");

            // Update the windows title to show the step being executed
            line =
                $"{nameof(Script)}.{nameof(Script.SetStepStatus)}(\"{CurrentAddress}\", $\"{{{nominalVar.Name} : g{digits}}} {loopUnits}\")";
            loop.LoopCode.AppendLine(line);

            // Update the status bar with the current loop value
            line =
                $"{nameof(Script)}.{nameof(Script.UpdateStatusBar)}($\"[Discrete Electrical Loop]: At {{{nominalVar.Name} : g{digits}}} {loopUnits} in {loopBounds[0]} {loopUnits} to {loopBounds[1]} {loopUnits} loop\")";
            loop.LoopCode.AppendLine(line);

            // The swept parameter is assigned from the loop variable on each iteration, after the
            // status updates and before the compliance check, so the check applies to the point
            // just set.
            switch (LoopParameter)
            {
                case SourceSweepParameter.Amplitude:
                    loop.LoopCode.AppendLine(
                        $"{InstrumentName}.{InstrumentSourceMode}Amplitude = {nominalVar.Name}".Indent(scriptBuilder.CurrentIndent));
                    break;
                case SourceSweepParameter.Frequency:
                    loop.LoopCode.AppendLine(
                        $"{InstrumentName}.{nameof(ISource.Frequency)} = {nominalVar.Name}".Indent(scriptBuilder.CurrentIndent));
                    break;
                case SourceSweepParameter.Offset:
                    loop.LoopCode.AppendLine(
                        $"{InstrumentName}.{InstrumentSourceMode}DcOffset = {nominalVar.Name}".Indent(scriptBuilder.CurrentIndent));
                    break;
                default:
                    //Should not happen
                    throw new NotImplementedException("Missing SourceSweepParameter value");
            }

            // After each point is applied, a disabled output or a source in compliance writes a
            // message with the current point, sets the abort flag and leaves the For loop.
            if (ExitLoopIfSourceIsInCompliance)
            {
                line = "If Not " + InstrumentName + ".OutputEnabled Or " + InstrumentName +
                       ".InCompliance Then";
                loop.LoopCode.Append(line.Indent(scriptBuilder.CurrentIndent));

                scriptBuilder.Indent();
                line = "Script.SetStepStatus(\"" + base.CurrentAddress + "\", _";
                loop.LoopCode.Append(line.Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                line = $"$\"Loop ended due to compliance or output status at {{{nominalVar.Name} : g{digits}}}{loopUnits}\")";
                loop.LoopCode.Append(line.Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                loop.LoopCode.Append((loopAbortedVar.Name + " = " + true.ToVb()).Indent(scriptBuilder.CurrentIndent));
                line = "Exit For";
                loop.LoopCode.Append(line.Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                line = "End If";
                loop.LoopCode.AppendLine(line.Indent(scriptBuilder.CurrentIndent));
            }

            // Placed last in the body, so any pause or cutoff reading comes after the point is set
            // and checked. It also needs loopAbortedVar and callbackFunctionName to be assigned
            // above.
            BuildPauseIfNeeded();

            // After Next, the step status is cleared with Nothing only when no early exit set the
            // abort flag, so an abort message stays visible.
            loop.EndLoopCode.AppendLine("Next".Indent(scriptBuilder.CurrentIndent));
            loop.EndLoopCode.Append(("If Not " + loopAbortedVar.Name + " Then").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            line = "Script.SetStepStatus(\"" + base.CurrentAddress + "\", Nothing)";
            loop.EndLoopCode.Append(line.Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            loop.EndLoopCode.Append("End If".Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Describes the loop's results as a Double For loop with an index variable named from the
        /// node address. The loop has one setpoint column and, when the cutoff flag is set, a
        /// second column for the measured reading plus the matching measured variable. The LoopInfo
        /// is pushed only after all columns are added.
        /// </summary>
        public override void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            var loopIndexVar = new VariableInfo("electricalSourceLoopIndex_" + ScriptFriendlyAddress, "Double");

            LoopInfo loop = new LoopInfo(this, LoopType.For, DataType.Double)
            {
                NominalValueVar = loopIndexVar,
                MeasuredValueVar = null
            };

            ColumnInfo c;
            if (!string.IsNullOrWhiteSpace(LoopName))
            {
                // A named loop uses its name together with the swept value's units for the setpoint
                // column header: hertz when frequency is swept, else the source units.
                bool frequency = LoopParameter == SourceSweepParameter.Frequency;
                // The data type follows the same split: Double for frequency and the source mode's
                // type otherwise. For example, LoopName Bias with a voltage source sweeping offset
                // gives the header Bias (V).
                string columnName = LoopName + " (" + (frequency ? "Hz" : SourceModeUnits) + ")";
                c = new ColumnInfo(Id, loopIndexVar.Name, frequency ? DataType.Double : InstrumentSourceMode.ToDataType(), loop, columnName);
            }
            else
            {
                // Unnamed loops get a header built from the mode's enum name, for example Current
                // Amplitude Setpoint (A) or Voltage Offset Setpoint (V).
                switch (LoopParameter)
                {
                    case SourceSweepParameter.Amplitude:
                        c = new ColumnInfo(Id, loopIndexVar.Name, InstrumentSourceMode.ToDataType(), loop,
                            $"{InstrumentSourceMode} Amplitude Setpoint ({SourceModeUnits})");
                        break;
                    case SourceSweepParameter.Frequency:
                        c = new ColumnInfo(Id, loopIndexVar.Name, DataType.Double, loop,
                            "Frequency Setpoint (Hz)");
                        break;
                    case SourceSweepParameter.Offset:
                        c = new ColumnInfo(Id, loopIndexVar.Name, InstrumentSourceMode.ToDataType(), loop,
                            $"{InstrumentSourceMode} Offset Setpoint ({SourceModeUnits})");
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            loop.ResultsColumns.Add(c);

            // Adds the reading column and measured variable whenever the flag is set.
            if (UseAmplitudeMeasureCutoffLimit)
            {
                void AddCutoffMeasurementColumn()
                {
                    string measColumnName, metadataColumnHeader; DataType dataType;
                    // the column data type is the inverse of the instrument source mode 
                    if (InstrumentSourceMode == SourceMode.Voltage)
                    {
                        measColumnName = "electricalSourceLoopLastCurrentReading_" + ScriptFriendlyAddress;
                        metadataColumnHeader = "Measured Loop Current (A)";
                        dataType = SourceMode.Current.ToDataType();
                    }
                    else
                    {
                        measColumnName = "electricalSourceLoopLastVoltageReading_" + ScriptFriendlyAddress;
                        metadataColumnHeader = "Measured Loop Voltage (V)";
                        dataType = SourceMode.Voltage.ToDataType();
                    }
                    var cColumn = new ColumnInfo(Id, measColumnName, dataType, metadataColumnHeader);
                    loop.ResultsColumns.Add(cColumn);
                }

                AddCutoffMeasurementColumn();

                // Built from the same parts as measColumnName above, because CutoffReadingTypeName
                // is Current for a voltage source and Voltage otherwise. The variable and the
                // column therefore share one name.
                var measuredValueVar = new VariableInfo("electricalSourceLoopLast" + CutoffReadingTypeName + "Reading_" + ScriptFriendlyAddress, "Double");
                loop.MeasuredValueVar = measuredValueVar;
            }

            metadataBuilder.PushLoop(loop);
        }

        /// <summary>
        /// After base equality, compares every persisted setting, including LoopName and the
        /// round-trip flag. Nullable doubles are compared with MathHelper.AreEqual.
        /// </summary>
        public override bool Equals(Node model)
        {
            if (!base.Equals(model))
            {
                return false;
            }

            DiscreteElectricalSourceLoopNode d = (DiscreteElectricalSourceLoopNode) model;
            if (InstrumentSourceMode == d.InstrumentSourceMode &&
                LoopName == d.LoopName &&
                InstrumentSourceShape == d.InstrumentSourceShape &&
                InstrumentSourceAcValueMode == d.InstrumentSourceAcValueMode &&
                DelayInMilliseconds == d.DelayInMilliseconds &&
                LoopParameter == d.LoopParameter &&
                LoopSpacing == d.LoopSpacing &&
                LoopNumberOfPoints == d.LoopNumberOfPoints &&
                LoopRoundTrip == d.LoopRoundTrip &&
                TurnOffSourceAfterLoop == d.TurnOffSourceAfterLoop &&
                ExitLoopIfSourceIsInCompliance == d.ExitLoopIfSourceIsInCompliance &&
                UseAmplitudeStartingValue == d.UseAmplitudeStartingValue &&
                UseAmplitudeMeasureCutoffLimit == d.UseAmplitudeMeasureCutoffLimit &&
                MathHelper.AreEqual(AmplitudeMeasureCutoffLimit, d.AmplitudeMeasureCutoffLimit) &&
                UseFrequencyStartingValue == d.UseFrequencyStartingValue &&
                UseOffsetStartingValue == d.UseOffsetStartingValue &&
                MathHelper.AreEqual(AmplitudeStartingValueInSourceModeUnits, d.AmplitudeStartingValueInSourceModeUnits) &&
                MathHelper.AreEqual(AmplitudeEndingValueInSourceModeUnits, d.AmplitudeEndingValueInSourceModeUnits) &&
                MathHelper.AreEqual(FrequencyStartingValueInHertz, d.FrequencyStartingValueInHertz) &&
                MathHelper.AreEqual(FrequencyEndingValueInHertz, d.FrequencyEndingValueInHertz) &&
                MathHelper.AreEqual(OffsetStartingValueInSourceModeUnits, d.OffsetStartingValueInSourceModeUnits) &&
                MathHelper.AreEqual(OffsetEndingValueInSourceModeUnits, d.OffsetEndingValueInSourceModeUnits))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// A typed overload that routes to the Node override.
        /// </summary>
        public bool Equals(DiscreteElectricalSourceLoopNode other)
        {
            return Equals((Node)other);
        }

        /// <summary>
        /// Builds the copy through property setters, so each assignment revalidates and refreshes
        /// title, units and step size. LoopParameter is assigned before the Use flags because its
        /// setter resets them, and the later assignments restore this node's flags. Children are
        /// copied next, then the copy is validated once more with everything in place.
        /// </summary>
        public DiscreteElectricalSourceLoopNode Copy()
        {
            var node = new DiscreteElectricalSourceLoopNode()
            {
                Id = this.Id,
                Pinned = this.Pinned,
                Name = this.Name,
                LoopName = this.LoopName,
                IsBranchNode = this.IsBranchNode,

                InstrumentSourceMode = this.InstrumentSourceMode,
                InstrumentSourceShape = this.InstrumentSourceShape,
                InstrumentSourceAcValueMode = this.InstrumentSourceAcValueMode,
                DelayInMilliseconds = this.DelayInMilliseconds,
                LoopParameter = this.LoopParameter,
                LoopSpacing = this.LoopSpacing,
                LoopNumberOfPoints = this.LoopNumberOfPoints,
                TurnOffSourceAfterLoop = this.TurnOffSourceAfterLoop,
                LoopRoundTrip = this.LoopRoundTrip,
                UseAmplitudeStartingValue = this.UseAmplitudeStartingValue,
                AmplitudeStartingValueInSourceModeUnits = this.AmplitudeStartingValueInSourceModeUnits,
                AmplitudeEndingValueInSourceModeUnits = this.AmplitudeEndingValueInSourceModeUnits,
                UseAmplitudeMeasureCutoffLimit = this.UseAmplitudeMeasureCutoffLimit,
                AmplitudeMeasureCutoffLimit = this.AmplitudeMeasureCutoffLimit,

                UseFrequencyStartingValue = this.UseFrequencyStartingValue,
                FrequencyStartingValueInHertz = this.FrequencyStartingValueInHertz,
                FrequencyEndingValueInHertz = this.FrequencyEndingValueInHertz,

                UseOffsetStartingValue = this.UseOffsetStartingValue,
                OffsetStartingValueInSourceModeUnits = this.OffsetStartingValueInSourceModeUnits,
                OffsetEndingValueInSourceModeUnits = this.OffsetEndingValueInSourceModeUnits,
                SelectedInstrument = this.SelectedInstrument,
                ExitLoopIfSourceIsInCompliance = this.ExitLoopIfSourceIsInCompliance,
            };

            CopyChildren(node);
            node.ValidateModel();

            return node;
        }

        public override Node CopyNode()
        {
            return this.Copy();
        }

        /// <summary>
        /// Returns an empty result, which FluentValidation reports as valid, while the validator is
        /// unassigned, as during DataContract deserialization before OnDeserialized runs.
        /// </summary>
        protected override FluentValidation.Results.ValidationResult Validate()
        {
            return validator?.Validate(this) ?? new FluentValidation.Results.ValidationResult();
        }

        /// <summary>
        /// A for Current and V for every other mode. The change is raised only when the string
        /// actually differs.
        /// </summary>
        private void UpdateUnits()
        {
            var units = instrumentSourceMode == SourceMode.Current ? "A" : "V";

            if (units != SourceModeUnits)
            {
                SourceModeUnits = units;
                RaisePropertyChanged(nameof(SourceModeUnits));
            }
        }

        /// <summary>
        /// Builds the script expression used to display the loop variable. For a current source
        /// with 4 preferred current digits it gives Script.FormatEngineeringWithUnits(v, 4, "A").
        /// Frequency always uses 3 digits and Hz. The variable name comes from the first results
        /// column through ColumnNameToVariableName.
        /// </summary>
        private void SetLoopCodeToFormatVariableForDisplay(LoopInfo loop)
        {
            var loopResultsVarName = loop.ResultsColumns[0].Name.ColumnNameToVariableName();

            var createDefaultFormatCode =
                $"{nameof(Script)}.{nameof(Script.FormatEngineeringWithUnits)}({loopResultsVarName}, ";

            if (LoopParameter == SourceSweepParameter.Frequency)
            {
                createDefaultFormatCode += "3, \"Hz\")";
            }
            else
            {
                createDefaultFormatCode +=
                    InstrumentSourceMode == SourceMode.Current
                        ? $"{UserPreferences.PreferredCurrentDigits}, \"A\")"
                        : $"{UserPreferences.PreferredVoltageDigits}, \"V\")";
            }

            loop.CodeToFormatVariableForDisplay = createDefaultFormatCode;
        }

        /// <summary>
        /// Writes the output enable at most once per target loop. If that loop's first code block
        /// does not already contain the enable line, an If Not ... OutputEnabled Then block is
        /// inserted at position 0, ahead of the existing code. The text check includes the
        /// instrument name, so loops on the same instrument share one enable. First() needs at
        /// least one code block.
        /// </summary>
        private void BuildSourceEnableScript(IScriptBuilder scriptBuilder, LoopInfo outermostLoop)
        {
            var loopStartCode = InstrumentName + ".OutputEnabled = True";
            if (!outermostLoop.LoopCodeNodeBlocks.First().LoopCode.ToString().Contains(loopStartCode))
            {
                StringBuilder builder = new StringBuilder();

                builder.Append(("If Not " + InstrumentName + ".OutputEnabled Then").Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                builder.Append(loopStartCode.Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                builder.AppendLine("End If".Indent(scriptBuilder.CurrentIndent));

                outermostLoop.LoopCodeNodeBlocks.First().LoopCode.Insert(0, builder);
            }

            // Add it in return to initial state only for the outer loop and if user selected to Turn off the Source After Loop

            var instrumentTurnOffCodeLine = InstrumentName + ".OutputEnabled = False";

            // The turn-off is appended to the return-to-initial-state code only when requested and
            // not already present, so several loops on one instrument add it once.
            if (TurnOffSourceAfterLoop && !outermostLoop.ReturnToInitialStateCode.ToString().Contains(instrumentTurnOffCodeLine))
            {
                outermostLoop.ReturnToInitialStateCode.Append(instrumentTurnOffCodeLine.Indent(scriptBuilder.CurrentIndent));
            }
        }

        /// <summary>
        /// Script arguments use invariant formatting, while loopBounds use the current culture
        /// because they only feed the status-bar text. With defaults this returns
        /// Script.LoopByPoints(0.01, 0.08, 5, LoopTravel.OneWay) and the bounds 0.01 and 0.08.
        /// </summary>
        private string BuildLinearLoopValuesMethodCall(out string[] loopBounds)
        {
            var travel = LoopRoundTrip ? "LoopTravel.RoundTrip" : "LoopTravel.OneWay";
            switch (loopParameter)
            {
                case SourceSweepParameter.Amplitude:
                    loopBounds = new[]
                    {
                        this.AmplitudeStartingValueInSourceModeUnits.ToString(),
                        AmplitudeEndingValueInSourceModeUnits.ToString()
                    };
                    return FormattableString.Invariant(
                        $"{nameof(Script)}.{nameof(Script.LoopByPoints)}({this.AmplitudeStartingValueInSourceModeUnits}, {AmplitudeEndingValueInSourceModeUnits}, {this.LoopNumberOfPoints}, {travel})");
                case SourceSweepParameter.Frequency:
                    loopBounds = new[]
                        {this.FrequencyStartingValueInHertz.ToString(), FrequencyEndingValueInHertz.ToString()};
                    return FormattableString.Invariant(
                        $"{nameof(Script)}.{nameof(Script.LoopByPoints)}({this.FrequencyStartingValueInHertz}, {FrequencyEndingValueInHertz}, {this.LoopNumberOfPoints}, {travel})");
                case SourceSweepParameter.Offset:
                    loopBounds = new[]
                    {
                        this.OffsetStartingValueInSourceModeUnits.ToString(),
                        OffsetEndingValueInSourceModeUnits.ToString()
                    };
                    return FormattableString.Invariant(
                        $"{nameof(Script)}.{nameof(Script.LoopByPoints)}({this.OffsetStartingValueInSourceModeUnits}, {OffsetEndingValueInSourceModeUnits}, {this.LoopNumberOfPoints}, {travel})");
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Follows the linear builder but calls Script.LoopLogSpacing. A frequency sweep with
        /// defaults gives Script.LoopLogSpacing(10, 100, 5, LoopTravel.OneWay).
        /// </summary>
        private string BuildLogLoopValuesMethodCall(out string[] loopBounds)
        {
            var travel = LoopRoundTrip ? "LoopTravel.RoundTrip" : "LoopTravel.OneWay";
            switch (loopParameter)
            {
                case SourceSweepParameter.Amplitude:
                    loopBounds = new[]
                    {
                        this.AmplitudeStartingValueInSourceModeUnits.ToString(),
                        AmplitudeEndingValueInSourceModeUnits.ToString()
                    };
                    return FormattableString.Invariant(
                        $"{nameof(Script)}.{nameof(Script.LoopLogSpacing)}({this.AmplitudeStartingValueInSourceModeUnits}, {AmplitudeEndingValueInSourceModeUnits}, {this.LoopNumberOfPoints}, {travel})");
                case SourceSweepParameter.Frequency:
                    loopBounds = new[]
                        {this.FrequencyStartingValueInHertz.ToString(), FrequencyEndingValueInHertz.ToString()};
                    return FormattableString.Invariant(
                        $"{nameof(Script)}.{nameof(Script.LoopLogSpacing)}({this.FrequencyStartingValueInHertz}, {FrequencyEndingValueInHertz}, {this.LoopNumberOfPoints}, {travel})");
                case SourceSweepParameter.Offset:
                    loopBounds = new[]
                    {
                        this.OffsetStartingValueInSourceModeUnits.ToString(),
                        OffsetEndingValueInSourceModeUnits.ToString()
                    };
                    return FormattableString.Invariant(
                        $"{nameof(Script)}.{nameof(Script.LoopLogSpacing)}({this.OffsetStartingValueInSourceModeUnits}, {OffsetEndingValueInSourceModeUnits}, {this.LoopNumberOfPoints}, {travel})");
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The same pattern with Script.LoopInverseParameterSpacing. Round trip again changes only
        /// the travel argument.
        /// </summary>
        private string BuildInverseParameterLoopValuesMethodCall(out string[] loopBounds)
        {
            var travel = LoopRoundTrip ? "LoopTravel.RoundTrip" : "LoopTravel.OneWay";
            switch (loopParameter)
            {
                case SourceSweepParameter.Amplitude:
                    loopBounds = new[]
                    {
                        this.AmplitudeStartingValueInSourceModeUnits.ToString(),
                        AmplitudeEndingValueInSourceModeUnits.ToString()
                    };
                    return FormattableString.Invariant(
                        $"{nameof(Script)}.{nameof(Script.LoopInverseParameterSpacing)}({this.AmplitudeStartingValueInSourceModeUnits}, {AmplitudeEndingValueInSourceModeUnits}, {this.LoopNumberOfPoints}, {travel})");
                case SourceSweepParameter.Frequency:
                    loopBounds = new[]
                        {this.FrequencyStartingValueInHertz.ToString(), FrequencyEndingValueInHertz.ToString()};
                    return FormattableString.Invariant(
                        $"{nameof(Script)}.{nameof(Script.LoopInverseParameterSpacing)}({this.FrequencyStartingValueInHertz}, {FrequencyEndingValueInHertz}, {this.LoopNumberOfPoints}, {travel})");
                case SourceSweepParameter.Offset:
                    loopBounds = new[]
                    {
                        this.OffsetStartingValueInSourceModeUnits.ToString(),
                        OffsetEndingValueInSourceModeUnits.ToString()
                    };
                    return FormattableString.Invariant(
                        $"{nameof(Script)}.{nameof(Script.LoopInverseParameterSpacing)}({this.OffsetStartingValueInSourceModeUnits}, {OffsetEndingValueInSourceModeUnits}, {this.LoopNumberOfPoints}, {travel})");

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Computes (end − start) / (points − 1) for the swept parameter only. It skips when the
        /// count is null or below 2, which also avoids dividing by zero, or when either bound is
        /// null, and the previous step then stays. For example, offset 0.01 to 0.02 with 5 points
        /// gives 0.0025, and a descending sweep gives a negative step.
        /// </summary>
        private void UpdateLinearStepSize()
        {
            if (!(LoopNumberOfPoints > 1)) return;
            switch (loopParameter)
            {
                case SourceSweepParameter.Amplitude:
                    if (AmplitudeStartingValueInSourceModeUnits is null ||
                        AmplitudeEndingValueInSourceModeUnits is null) break;

                    var amplitudeStartingValue = AmplitudeStartingValueInSourceModeUnits.Value;
                    var amplitudeEndingValue = AmplitudeEndingValueInSourceModeUnits.Value;

                    var amplitudeRange = amplitudeEndingValue - amplitudeStartingValue;
                    AmplitudeStepSizeInSourceModeUnits = amplitudeRange / (LoopNumberOfPoints - 1);
                    break;
                case SourceSweepParameter.Frequency:
                    if (frequencyStartingValueInHertz is null || frequencyEndingValueInHertz is null)
                        break;

                    var frequencyStartingValue = frequencyStartingValueInHertz.Value;
                    var frequencyEndingValue = frequencyEndingValueInHertz.Value;

                    var frequencyRange = frequencyEndingValue - frequencyStartingValue;
                    FrequencyStepSizeInHertz = frequencyRange / (LoopNumberOfPoints - 1);
                    break;
                case SourceSweepParameter.Offset:
                    if (OffsetStartingValueInSourceModeUnits is null ||
                        OffsetEndingValueInSourceModeUnits is null) break;

                    var offsetStartingValue = OffsetStartingValueInSourceModeUnits.Value;
                    var offsetEndingValue = OffsetEndingValueInSourceModeUnits.Value;

                    var offsetRange = offsetEndingValue - offsetStartingValue;
                    OffsetStepSizeInSourceModeUnits = offsetRange / (LoopNumberOfPoints - 1);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// DataContract deserialization skips the constructor, so the validator, the name, a missing
        /// loop name and any numeric settings that are missing are restored here to the constructor
        /// defaults.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext c)
        {
            if (validator is null)
            {
                validator = new DiscreteElectricalSourceLoopNodeValidator();
            }

            // Name is always reset to the fixed title, whatever was stored.
            Name = TitleText;
            // Assigns only when the value is null. An empty string stays as it is.
            loopName ??= string.Empty;

            // Restored through the setters, so each restored value revalidates, now with a
            // validator, refreshes the title and, for the swept parameter, recomputes the step.
            if (!this.AmplitudeStartingValueInSourceModeUnits.HasValue)
            {
                this.AmplitudeStartingValueInSourceModeUnits = DefaultAmplitudeStartingValueInSourceModeUnits;
            }

            if (!AmplitudeEndingValueInSourceModeUnits.HasValue)
            {
                AmplitudeEndingValueInSourceModeUnits = DefaultAmplitudeEndingValueInSourceModeUnits;
            }

            if (!FrequencyStartingValueInHertz.HasValue)
            {
                FrequencyStartingValueInHertz = DefaultFrequencyStartingValueInHertz;
            }

            if (!FrequencyEndingValueInHertz.HasValue)
            {
                FrequencyEndingValueInHertz = DefaultFrequencyEndingValueInHertz;
            }

            if (!OffsetStartingValueInSourceModeUnits.HasValue)
            {
                OffsetStartingValueInSourceModeUnits = DefaultOffsetStartingValueInSourceModeUnits;
            }

            if (!OffsetEndingValueInSourceModeUnits.HasValue)
            {
                OffsetEndingValueInSourceModeUnits = DefaultOffsetEndingValueInSourceModeUnits;
            }

            // A null delay becomes 0, and its setter also sets the seconds field to 0.
            if (!DelayInMilliseconds.HasValue)
            {
                DelayInMilliseconds = DefaultDelayInMilliseconds;
            }
        }
    }
}
