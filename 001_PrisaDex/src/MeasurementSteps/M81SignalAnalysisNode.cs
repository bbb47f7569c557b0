/*
 * Models one M81 signal-analysis step: it holds settings for acquisition, FFT, smoothing,
 * histogram, statistics, filters, gain and units. Its property setters keep the frequency-based
 * and time-based settings consistent, and BuildScript turns the settings into generated script
 * text. The script has an init subroutine that declares result sets, saves instrument state and
 * configures measurement. A main subroutine then builds result tabs, streams data until the
 * calculator's FFT completes, smooths, bins and summarises the data, and restores the saved state.
 * Within BuildScript the metadata build runs first, because it fills the stream column list that
 * later sections index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementSteps.Enums;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using PrisaDex.MeasurementSteps.Models;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MeasurementSteps.Validators;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Exceptions;
using PrisaDex.MLInfrastructure.Extensions;
using PrisaDex.Measures;
using PrisaDex.Sources;
using Prism.Ioc;
using PrisaDex.MLInfrastructure.Types;
using System.Windows.Media;
using PrisaDex.ResultsDisplay.Charts;



namespace PrisaDex.MeasurementSteps
{
    /// <summary>
    /// Defines the <see cref="M81SignalAnalysisNode" />.
    /// </summary>
    [DataContract(Namespace = "")]
    public class M81SignalAnalysisNode : NodeWithResults, IClipboardAware
    {
        #region constants

        /// <summary>
        /// Defines the MagnitudeColName
        /// </summary>
        public const string MagnitudeColName = "Magnitude";

        /// <summary>
        /// Defines the MagnitudeColHeader
        /// </summary>
        public const string MagnitudeColHeader = "Spectrum Magnitude";

        /// <summary>
        /// Defines the DensityColName
        /// </summary>
        public const string DensityColName = "Density";

        /// <summary>
        /// Defines the DensityColHeader
        /// </summary>
        public const string DensityColHeader = "Spectral Density";

        /// <summary>
        /// Defines the MinimumFrequencyInHzMin
        /// </summary>
        public const double MinimumFrequencyInHzMin = 0.010;

        /// <summary>
        /// Defines the MinimumFrequencyInHzMax
        /// </summary>
        public const double MinimumFrequencyInHzMax = 500;

        /// <summary>
        /// Defines the MaximumFrequencyInHzMin
        /// </summary>
        public const double MaximumFrequencyInHzMin = 1;

        /// <summary>
        /// Defines the MaximumFrequencyInHzMax
        /// </summary>
        public const double MaximumFrequencyInHzMax = 2500;

        /// <summary>
        /// Defines the StepFrequencyInHzMin
        /// </summary>
        public const double StepFrequencyInHzMin = 0.010;

        /// <summary>
        /// Defines the StepFrequencyInHzMax
        /// </summary>
        public const double StepFrequencyInHzMax = 100;

        /// <summary>
        /// Defines the FourierTransformAveragesMin
        /// </summary>
        public const int FourierTransformAveragesMin = 1;

        /// <summary>
        /// Defines the FourierTransformAveragesMax
        /// </summary>
        public const int FourierTransformAveragesMax = 1000;

        /// <summary>
        /// Defines the SamplingTimeInSecondsMin
        /// </summary>
        public const double SamplingTimeInSecondsMin = 2.0E-4;

        /// <summary>
        /// Defines the SamplingTimeInSecondsMax
        /// </summary>
        public const double SamplingTimeInSecondsMax = 0.5;

        /// <summary>
        /// Defines the MeasurementTimeInSecondsMin
        /// </summary>
        public const double MeasurementTimeInSecondsMin = 1.0E-3;

        /// <summary>
        /// Defines the MeasurementTimeInSecondsMax
        /// </summary>
        public const double MeasurementTimeInSecondsMax = 100000;

        /// <summary>
        /// Defines the FourierTransformSegmentsMin
        /// </summary>
        public const int FourierTransformSegmentsMin = 1;

        /// <summary>
        /// Defines the FourierTransformSegmentsMax
        /// </summary>
        public const int FourierTransformSegmentsMax = 1000;

        /// <summary>
        /// Defines the MovingAverageMin
        /// </summary>
        public const int MovingAverageMin = 1;

        /// <summary>
        /// Defines the MovingAverageMax
        /// </summary>
        public const int MovingAverageMax = 1000;

        /// <summary>
        /// Defines the BucketCountMin
        /// </summary>
        public const int BucketCountMin = 1;

        /// <summary>
        /// Defines the BucketCountMax
        /// </summary>
        public const int BucketCountMax = 1000;

        /// <summary>
        /// Defines the ExternalPreAmpGainMin
        /// </summary>
        public const double ExternalPreAmpGainMin = 1e-6;

        /// <summary>
        /// Defines the ExternalPreAmpGainMax
        /// </summary>
        public const double ExternalPreAmpGainMax = 1e6;

        /// <summary>
        /// Defines the TitleText
        /// </summary>
        private const string TitleText = "M81 Signal Analysis";

        #endregion

        #region fields

        /// <summary>
        /// Defines the systemConfigurationDataService
        /// </summary>
        private ISystemConfigurationDataService systemConfigurationDataService;

        /// <summary>
        /// Defines the measurementResultsMetadataService
        /// </summary>
        private IMeasurementResultsMetadataService measurementResultsMetadataService;

        /// <summary>
        /// Defines the validator
        /// </summary>
        private M81SignalAnalysisNodeValidator validator;

        /// <summary>
        /// Defines the signalUnitsDefault
        /// </summary>
        private string signalUnitsDefault;

        /// <summary>
        /// Defines the signalCollectionSettingType
        /// </summary>
        private SettingType signalCollectionSettingType;

        /// <summary>
        /// Defines the dataCollectionMode
        /// </summary>
        private DataCollectionMode dataCollectionMode;

        /// <summary>
        /// Defines the minimumFrequencyInHz
        /// </summary>
        private double minimumFrequencyInHz;

        /// <summary>
        /// Defines the maximumFrequencyInHz
        /// </summary>
        private double maximumFrequencyInHz;

        /// <summary>
        /// Defines the stepFrequencyInHz
        /// </summary>
        private double stepFrequencyInHz;

        /// <summary>
        /// Defines the fourierTransformAverages
        /// </summary>
        private int fourierTransformAverages;

        /// <summary>
        /// Defines the samplingTimeInSeconds
        /// </summary>
        private double samplingTimeInSeconds;

        /// <summary>
        /// Defines the measurementTimeInSeconds
        /// </summary>
        private double measurementTimeInSeconds;

        /// <summary>
        /// Defines the fourierTransformSegments
        /// </summary>
        private int fourierTransformSegments;

        /// <summary>
        /// Defines the acquisitionType
        /// </summary>
        private AcquisitionType acquisitionType;

        /// <summary>
        /// Defines the movingAverage
        /// </summary>
        private int movingAverage;

        /// <summary>
        /// Defines the bucketCount
        /// </summary>
        private int bucketCount;

        /// <summary>
        /// Defines the externalPreAmpGain
        /// </summary>
        private double externalPreAmpGain;

        /// <summary>
        /// Defines the filters
        /// </summary>
        private Filters filters;

        /// <summary>
        /// Defines the signalProcessingSettingType
        /// </summary>
        private SettingType signalProcessingSettingType;

        /// <summary>
        /// Defines the smoothData
        /// </summary>
        private bool smoothData;

        /// <summary>
        /// Defines the detrendData
        /// </summary>
        private bool detrendData;

        /// <summary>
        /// Defines the fourierTransformWindow
        /// </summary>
        private FourierTransformWindow fourierTransformWindow;

        /// <summary>
        /// Defines the fourierTransformScaling
        /// </summary>
        private FourierTransformScaling fourierTransformScaling;

        /// <summary>
        /// Defines the fourierTransformXAxisScale
        /// </summary>
        private XAxisScale fourierTransformXAxisScale;

        /// <summary>
        /// Defines the fourierTransformYAxisScale
        /// </summary>
        private YAxisScale fourierTransformYAxisScale;

        /// <summary>
        /// Defines the bucketGeneration
        /// </summary>
        private BucketGeneration bucketGeneration;

        /// <summary>
        /// Defines the displayStandardDeviation
        /// </summary>
        private bool displayStandardDeviation;

        /// <summary>
        /// Defines the displayAverage
        /// </summary>
        private bool displayAverage;

        /// <summary>
        /// Defines the displayMedian
        /// </summary>
        private bool displayMedian;

        /// <summary>
        /// Defines the displayPeakToPeak
        /// </summary>
        private bool displayPeakToPeak;

        /// <summary>
        /// Defines the otherSettingsSettingType
        /// </summary>
        private SettingType otherSettingsSettingType;

        /// <summary>
        /// Defines the signalUnits
        /// </summary>
        private string signalUnits;

        /// <summary>
        /// Defines the effectiveSamplingTimeInSeconds
        /// </summary>
        private double effectiveSamplingTimeInSeconds;

        /// <summary>
        /// Defines the effectiveMaximumFrequencyInHz
        /// </summary>
        private double effectiveMaximumFrequencyInHz;

        /// <summary>
        /// Defines the streamResultsMetadata
        /// </summary>
        private MeasurementResultsMetadata streamResultsMetadata;

        /// <summary>
        /// Defines the streamItemsColumns
        /// </summary>
        private List<ColumnInfo> streamItemsColumns;

        /// <summary>
        /// Defines the measureFunction
        /// </summary>
        private MeasureFunction? measureFunction;

        /// <summary>
        /// Defines the currentRange
        /// </summary>
        private double? currentRange;

        /// <summary>
        /// Defines the voltageRange
        /// </summary>
        private double? voltageRange;

        /// <summary>
        /// Defines the isDeserializing
        /// </summary>
        private bool isDeserializing;

        /// <summary>
        /// Defines the measureFunctionDeserialized
        /// </summary>
        private bool measureFunctionDeserialized;

        /// <summary>
        /// Defines the currentRangeDeserialized
        /// </summary>
        private bool currentRangeDeserialized;

        /// <summary>
        /// Defines the voltageRangeDeserialized
        /// </summary>
        private bool voltageRangeDeserialized;

        #endregion

        #region constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="M81SignalAnalysisNode"/> class.
        /// </summary>
        public M81SignalAnalysisNode()
        {
            Name = TitleText;
            IsBranchNode = false;
            IsTopLevelOnly = true;
            Pinned = true;

            // Defaults are applied before the configuration service is resolved. This works
            // because SetDefaultValues never assigns SelectedInstrument, and that setter is the
            // only path that calls ResolveHostDevice. The metadata service field is also still
            // null at this point. The two setters that rebuild metadata therefore skip that call
            // through their null-conditional, even though SetDefaultValues assigns both of them.
            SetDefaultValues();

            Icon = (ImageSource)ImageResourceLoader.LoadCallingAssemblyBitmap("M81SignalAnalysisNode.png");

            // Resolved through the Prism container locator, since the constructor takes no
            // parameters. ResolveHostDevice reads this service whenever SelectedInstrument is set.
            // OnDeserializing resolves it again for loaded nodes, because loading does not run
            // this constructor.
            systemConfigurationDataService = ContainerLocator.Container.Resolve<ISystemConfigurationDataService>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether CanDelete.
        /// </summary>
        public override bool CanDelete => true;

        /// <summary>
        /// Gets a value indicating whether this node produces a single row measurement.
        /// </summary>
        public override bool IsSingleRowMeasurement => false;

        /// <summary>
        /// Gets the MeasureFunctionDefault.
        /// </summary>
        public MeasureFunction MeasureFunctionDefault { get; private set; }

        /// <summary>
        /// Gets the CurrentRangeDefault.
        /// </summary>
        public double CurrentRangeDefault { get; private set; }

        /// <summary>
        /// Gets the VoltageRangeDefault.
        /// </summary>
        public double VoltageRangeDefault { get; private set; }

        /// <summary>
        /// Gets or sets the MeasureFunction.
        /// </summary>
        [DataMember]
        public MeasureFunction? MeasureFunction
        {
            get => measureFunction;
            set
            {
                // Unlike most setters here, this one does not use SetProperty. Every assignment,
                // even of the same value, therefore updates the default units, raises the change
                // and revalidates. It does not raise IsDefault, which leaves the measure function
                // out of its comparison.
                measureFunction = value;

                // While loading, this records that the stored data carried a measure function.
                // OnDeserialized then keeps it instead of deriving one from the driver type.
                if (isDeserializing)
                {
                    measureFunctionDeserialized = true;
                }

                // The unit default follows the function. SignalUnits is filled only when it is
                // blank, so units the user typed survive a later change of function. A null
                // function clears only the default and leaves SignalUnits as it was.
                if (measureFunction.HasValue)
                {
                    SignalUnitsDefault = measureFunction.Value.ToUnitString();

                    if (string.IsNullOrWhiteSpace(SignalUnits))
                    {
                        SignalUnits = measureFunction.Value.ToUnitString();
                    }
                }
                else
                {
                    SignalUnitsDefault = string.Empty;
                }

                RaisePropertyChanged(nameof(MeasureFunction));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the SignalUnitsDefault.
        /// </summary>
        public string SignalUnitsDefault
        {
            get => signalUnitsDefault;
            private set => SetProperty(ref signalUnitsDefault, value);
        }

        /// <summary>
        /// Gets or sets the CurrentRange.
        /// </summary>
        [DataMember]
        public double? CurrentRange
        {
            get => currentRange;
            set
            {
                currentRange = value;

                // Same pattern as MeasureFunction: there is no equality check. While loading, the
                // flag tells OnDeserialized that a stored current range was present, so it is not
                // reset to null.
                if (isDeserializing)
                {
                    currentRangeDeserialized = true;
                }

                RaisePropertyChanged(nameof(CurrentRange));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the VoltageRange.
        /// </summary>
        [DataMember]
        public double? VoltageRange
        {
            get => voltageRange;
            set
            {
                voltageRange = value;

                // Marks a loaded voltage range, so OnDeserialized keeps it instead of setting it
                // to null.
                if (isDeserializing)
                {
                    voltageRangeDeserialized = true;
                }

                RaisePropertyChanged(nameof(VoltageRange));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets the AcquisitionTypeDefault.
        /// </summary>
        public AcquisitionType AcquisitionTypeDefault { get; private set; }


        /// <summary>
        /// Gets the MinimumFrequencyInHzDefault.
        /// </summary>
        public double MinimumFrequencyInHzDefault { get; private set; }

        /// <summary>
        /// Gets the MaximumFrequencyInHzDefault.
        /// </summary>
        public double MaximumFrequencyInHzDefault { get; private set; }

        /// <summary>
        /// Gets the StepFrequencyInHzDefault.
        /// </summary>
        public double StepFrequencyInHzDefault { get; private set; }

        /// <summary>
        /// Gets the FourierTransformAveragesDefault.
        /// </summary>
        public int FourierTransformAveragesDefault { get; private set; }

        /// <summary>
        /// Gets the SamplingTimeInSecondsDefault.
        /// </summary>
        public double SamplingTimeInSecondsDefault { get; private set; }

        /// <summary>
        /// Gets the MeasurementTimeInSecondsDefault.
        /// </summary>
        public double MeasurementTimeInSecondsDefault { get; private set; }

        /// <summary>
        /// Gets the FourierTransformSegmentsDefault.
        /// </summary>
        public int FourierTransformSegmentsDefault { get; private set; }

        /// <summary>
        /// Gets the SignalProcessingSettingTypeDefault.
        /// </summary>
        public SettingType SignalProcessingSettingTypeDefault { get; private set; }

        /// <summary>
        /// Gets the SmoothDataDefault.
        /// </summary>
        public bool SmoothDataDefault { get; private set; }

        /// <summary>
        /// Gets the MovingAverageDefault.
        /// </summary>
        public int MovingAverageDefault { get; private set; }

        /// <summary>
        /// Gets the FourierTransformWindowDefault.
        /// </summary>
        public FourierTransformWindow FourierTransformWindowDefault { get; private set; }

        /// <summary>
        /// Gets the FourierTransformScalingDefault.
        /// </summary>
        public FourierTransformScaling FourierTransformScalingDefault { get; private set; }

        /// <summary>
        /// Gets the FourierTransformXAxisScaleDefault.
        /// </summary>
        public XAxisScale FourierTransformXAxisScaleDefault { get; private set; }

        /// <summary>
        /// Gets the FourierTransformYAxisScaleDefault.
        /// </summary>
        public YAxisScale FourierTransformYAxisScaleDefault { get; private set; }

        /// <summary>
        /// Gets the DetrendDataDefault.
        /// </summary>
        public bool DetrendDataDefault { get; private set; }

        /// <summary>
        /// Gets the BucketGenerationDefault.
        /// </summary>
        public BucketGeneration BucketGenerationDefault { get; private set; }

        /// <summary>
        /// Gets the BucketCountDefault.
        /// </summary>
        public int BucketCountDefault { get; private set; }

        /// <summary>
        /// Gets the DisplayStandardDeviationDefault.
        /// </summary>
        public bool DisplayStandardDeviationDefault { get; private set; }

        /// <summary>
        /// Gets the DisplayAverageDefault.
        /// </summary>
        public bool DisplayAverageDefault { get; private set; }

        /// <summary>
        /// Gets the DisplayMedianDefault.
        /// </summary>
        public bool DisplayMedianDefault { get; private set; }

        /// <summary>
        /// Gets the DisplayPeakToPeakDefault.
        /// </summary>
        public bool DisplayPeakToPeakDefault { get; private set; }

        /// <summary>
        /// Gets the SignalCollectionSettingTypeDefault.
        /// </summary>
        public SettingType SignalCollectionSettingTypeDefault { get; private set; }

        /// <summary>
        /// Gets the DataCollectionModeDefault.
        /// </summary>
        public DataCollectionMode DataCollectionModeDefault { get; private set; }

        /// <summary>
        /// Gets the FiltersDefault.
        /// </summary>
        public Filters FiltersDefault { get; private set; }

        /// <summary>
        /// Gets the OtherSettingsSettingTypeDefault.
        /// </summary>
        public SettingType OtherSettingsSettingTypeDefault { get; private set; }

        /// <summary>
        /// Gets the ExternalPreAmpGainDefault.
        /// </summary>
        public double ExternalPreAmpGainDefault { get; private set; }

        /// <summary>
        /// Gets the SelectedInstrument.
        /// </summary>
        public DeviceInfo SelectedInstrument
        {
            // Returns the first DeviceMetadata entry whose driver is an M81 measure driver, or
            // null when none is present. Script building dereferences this result without a null
            // check, for example in SetMeasureRange and when indexing the stream columns. A node
            // therefore needs an instrument before BuildScript runs.
            get => DeviceMetadata.FirstOrDefault(d => d.Device is IM81MeasureDriverBase);
            set
            {
                // DeviceMetadata is rebuilt from scratch: first the chosen module, then its host
                // mainframe when ResolveHostDevice finds one in the active configuration. Passing
                // null leaves the list empty, because ResolveHostDevice returns null for a null
                // module.
                DeviceMetadata.Clear();

                if (value != null)
                {
                    DeviceMetadata.Add(value);
                }

                if (ResolveHostDevice(value) is DeviceInfo hostDevice)
                {
                    DeviceMetadata.Add(hostDevice);
                }

                UpdateTitle();

                // SetDefaultUnits rederives the unit default from the current MeasureFunction and
                // throws for a function other than voltage, current or null. SignalUnits itself is
                // left unchanged.
                SetDefaultUnits();
                ValidateModel();

                RaisePropertyChanged(nameof(SelectedInstrument));
            }
        }

        /// <summary>
        /// Gets the HostInstrument.
        /// </summary>
        public DeviceInfo HostInstrument
        {
            // The host is found by driver type, not by position in DeviceMetadata. When nothing
            // matches, HostInstrumentName falls back to the literal M81 in the generated script
            // lines.
            get => DeviceMetadata.FirstOrDefault(d => d.Device is M81SourceMeasureSystemDriver);
        }

        /// <summary>
        /// Gets or sets the AcquisitionType.
        /// </summary>
        [DataMember]
        public AcquisitionType AcquisitionType
        {
            get => acquisitionType;
            set
            {
                // SetProperty returns false for an unchanged value, so the notifications and
                // validation below run only on real changes; the other setters here follow the
                // same pattern. Switching the acquisition type does not recalculate anything by
                // itself. The next change to a frequency or time setting does.
                if (!SetProperty(ref acquisitionType, value))
                {
                    return;
                }

                // IsDefault is computed from every setting and has no backing field. Each setter
                // therefore raises it explicitly so bound views re-read it.
                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the MinimumFrequencyInHz.
        /// </summary>
        [DataMember]
        public double MinimumFrequencyInHz
        {
            get => minimumFrequencyInHz;
            set
            {
                if (!SetProperty(ref minimumFrequencyInHz, value))
                {
                    return;
                }

                // Each new minimum frequency also becomes the step, capped at StepFrequencyInHzMax
                // (100 Hz). Setting 250 gives a step of 100, and setting 0.5 gives 0.5. Assigning
                // StepFrequencyInHz runs its own setter, so a time-based recalculation can already
                // happen here, before the one two lines below.
                StepFrequencyInHz = value.LessThanOrEqual(StepFrequencyInHzMax) ? value : StepFrequencyInHzMax;

                RaisePropertyChanged(nameof(IsDefault));
                // In frequency-based mode this recomputes sampling time, segments and measurement
                // time from the frequencies. In time-based mode it returns at once. That early
                // return is what stops the two update methods from re-triggering each other
                // through the setters they assign.
                UpdateTimeBasedSettings();
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the MaximumFrequencyInHz.
        /// </summary>
        [DataMember]
        public double MaximumFrequencyInHz
        {
            get => maximumFrequencyInHz;
            set
            {
                if (!SetProperty(ref maximumFrequencyInHz, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                // Maximum frequency sets the sampling time through UpdateTimeBasedSettings. For
                // example, 500 Hz gives 1 / (2 × 500) = 0.001 s, and the effective sampling time
                // is then rounded onto the 0.0002 s grid.
                UpdateTimeBasedSettings();
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets the EffectiveMaximumFrequencyInHz.
        /// </summary>
        public double EffectiveMaximumFrequencyInHz
        {
            get => effectiveMaximumFrequencyInHz;
            // Written only by UpdateEffectiveSignalAnalysisSettings and ApplyDefaultValues. Its
            // value is 1 / (2 × effective sampling time), so an effective 0.0002 s gives 2500 Hz
            // and an effective 0.001 s gives 500 Hz.
            private set => SetProperty(ref effectiveMaximumFrequencyInHz, value);
        }

        /// <summary>
        /// Gets or sets the StepFrequencyInHz.
        /// </summary>
        [DataMember]
        public double StepFrequencyInHz
        {
            get => stepFrequencyInHz;
            set
            {
                if (!SetProperty(ref stepFrequencyInHz, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                // The step enters the measurement time through Math.Min with the minimum
                // frequency. Changing it therefore recomputes that time in frequency-based mode,
                // though only when the step is the smaller of the two.
                UpdateTimeBasedSettings();
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the FourierTransformAverages.
        /// </summary>
        [DataMember]
        public int FourierTransformAverages
        {
            get => fourierTransformAverages;
            set
            {
                if (!SetProperty(ref fourierTransformAverages, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                // Averages feed both the segment count and the measurement time in frequency-based
                // mode. For example, 10 averages with a 1 Hz minimum and 1 Hz step give 10
                // segments and 10 / 1 = 10 s.
                UpdateTimeBasedSettings();
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the SamplingTimeInSeconds.
        /// </summary>
        [DataMember]
        public double SamplingTimeInSeconds
        {
            get => samplingTimeInSeconds;
            set
            {
                if (!SetProperty(ref samplingTimeInSeconds, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                // In time-based mode a new sampling time recomputes the frequency settings. In
                // frequency-based mode UpdateFrequencyBasedSettings returns at once, which lets
                // UpdateTimeBasedSettings assign this property without looping back.
                UpdateFrequencyBasedSettings();
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets the EffectiveSamplingTimeInSeconds.
        /// </summary>
        public double EffectiveSamplingTimeInSeconds
        {
            get => effectiveSamplingTimeInSeconds;
            // Holds the sampling time rounded onto the 0.0002 s grid by GetClosestValidSampleTime.
            // Script generation uses this value, not SamplingTimeInSeconds, for the stream rate,
            // the FFT setup, the Nplc value and the row count.
            private set => SetProperty(ref effectiveSamplingTimeInSeconds, value);
        }

        /// <summary>
        /// Gets or sets the MeasurementTimeInSeconds.
        /// </summary>
        [DataMember]
        public double MeasurementTimeInSeconds
        {
            get => measurementTimeInSeconds;
            set
            {
                if (!SetProperty(ref measurementTimeInSeconds, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                // In time-based mode, measurement time drives the minimum frequency and step as
                // segments divided by time. For example, 10 segments over 20 s give 0.5 Hz.
                UpdateFrequencyBasedSettings();
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the FourierTransformSegments.
        /// </summary>
        [DataMember]
        public int FourierTransformSegments
        {
            get => fourierTransformSegments;
            set
            {
                if (!SetProperty(ref fourierTransformSegments, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                // In time-based mode, segments also become the averages count, mirroring how
                // averages become segments in frequency-based mode. BuildCalculatorSection passes
                // this raw value to the FFT; no setting type selects a default for it.
                UpdateFrequencyBasedSettings();
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the SignalProcessingSettingType.
        /// </summary>
        [DataMember]
        public SettingType SignalProcessingSettingType
        {
            get => signalProcessingSettingType;
            set
            {
                if (!SetProperty(ref signalProcessingSettingType, value))
                {
                    return;
                }

                // When this is SettingType.Default, the Effective properties ignore the user's
                // processing values and use the defaults. The user values are kept, so switching
                // back to a non-default type brings them into effect again. IsDefault and Equals
                // compare the raw values, not the effective ones.
                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the SmoothData.
        /// </summary>
        [DataMember]
        public bool SmoothData
        {
            get => smoothData;
            set
            {
                if (!SetProperty(ref smoothData, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the MovingAverage.
        /// </summary>
        [DataMember]
        public int MovingAverage
        {
            get => movingAverage;
            set
            {
                if (!SetProperty(ref movingAverage, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the FourierTransformWindow.
        /// </summary>
        [DataMember]
        public FourierTransformWindow FourierTransformWindow
        {
            get => fourierTransformWindow;
            set
            {
                if (!SetProperty(ref fourierTransformWindow, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the FourierTransformScaling.
        /// </summary>
        [DataMember]
        public FourierTransformScaling FourierTransformScaling
        {
            get => fourierTransformScaling;
            set
            {
                if (!SetProperty(ref fourierTransformScaling, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the FourierTransformXAxisScale.
        /// </summary>
        [DataMember]
        public XAxisScale FourierTransformXAxisScale
        {
            get => fourierTransformXAxisScale;
            set
            {
                if (!SetProperty(ref fourierTransformXAxisScale, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the FourierTransformYAxisScale.
        /// </summary>
        [DataMember]
        public YAxisScale FourierTransformYAxisScale
        {
            get => fourierTransformYAxisScale;
            set
            {
                if (!SetProperty(ref fourierTransformYAxisScale, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the DetrendData.
        /// </summary>
        [DataMember]
        public bool DetrendData
        {
            get => detrendData;
            set
            {
                if (!SetProperty(ref detrendData, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the BucketGeneration.
        /// </summary>
        [DataMember]
        public BucketGeneration BucketGeneration
        {
            get => bucketGeneration;
            set
            {
                if (!SetProperty(ref bucketGeneration, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the BucketCount.
        /// </summary>
        [DataMember]
        public int BucketCount
        {
            get => bucketCount;
            set
            {
                if (!SetProperty(ref bucketCount, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the DisplayStandardDeviation.
        /// </summary>
        [DataMember]
        public bool DisplayStandardDeviation
        {
            get => displayStandardDeviation;
            set
            {
                if (!SetProperty(ref displayStandardDeviation, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the DisplayAverage.
        /// </summary>
        [DataMember]
        public bool DisplayAverage
        {
            get => displayAverage;
            set
            {
                if (!SetProperty(ref displayAverage, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the DisplayMedian.
        /// </summary>
        [DataMember]
        public bool DisplayMedian
        {
            get => displayMedian;
            set
            {
                if (!SetProperty(ref displayMedian, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the DisplayPeakToPeak.
        /// </summary>
        [DataMember]
        public bool DisplayPeakToPeak
        {
            get => displayPeakToPeak;
            set
            {
                if (!SetProperty(ref displayPeakToPeak, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the SignalCollectionSettingType.
        /// </summary>
        [DataMember]
        public SettingType SignalCollectionSettingType
        {
            get => signalCollectionSettingType;
            set
            {
                if (!SetProperty(ref signalCollectionSettingType, value))
                {
                    return;
                }

                // The stream column's caption and mnemonic depend on the effective collection
                // mode, so the results metadata for this node's script group is rebuilt. The
                // service stays null until the MeasurementResultsMetadataService setter runs, and
                // the call is skipped until then.
                measurementResultsMetadataService?.RebuildMetadata(ScriptGroupId);

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the DataCollectionMode.
        /// </summary>
        [DataMember]
        public DataCollectionMode DataCollectionMode
        {
            get => dataCollectionMode;
            set
            {
                if (!SetProperty(ref dataCollectionMode, value))
                {
                    return;
                }

                // The data collection mode picks the streamed data item and its caption, so the
                // metadata is rebuilt here as well.
                measurementResultsMetadataService?.RebuildMetadata(ScriptGroupId);

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the Filters.
        /// </summary>
        [DataMember]
        public Filters Filters
        {
            get => filters;
            set
            {
                // Filters decide which instrument settings BuildScript saves, overrides and
                // restores. Only the effective value, chosen by the signal-collection setting
                // type, is read there.
                if (!SetProperty(ref filters, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the OtherSettingsSettingType.
        /// </summary>
        [DataMember]
        public SettingType OtherSettingsSettingType
        {
            get => otherSettingsSettingType;
            set
            {
                if (!SetProperty(ref otherSettingsSettingType, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the ExternalPreAmpGain.
        /// </summary>
        [DataMember]
        public double ExternalPreAmpGain
        {
            get => externalPreAmpGain;
            set
            {
                // A gain other than 1 makes BuildScript emit an ApplyGain function that divides a
                // value by this gain. That function and the value column name are then passed to
                // CreateStream.
                if (!SetProperty(ref externalPreAmpGain, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the SignalUnits.
        /// </summary>
        [DataMember]
        public string SignalUnits
        {
            get => signalUnits;
            set
            {
                // Blank units suppress every unit label in column headers and chart titles. The
                // label helpers test this raw value even when the other-settings type puts the
                // default units in effect.
                if (!SetProperty(ref signalUnits, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        /// Gets value indicating whether all of the settings are at their default values.
        /// </summary>
        public bool IsDefault =>
            AcquisitionType == AcquisitionTypeDefault &&
            MinimumFrequencyInHz.AreEqual(MinimumFrequencyInHzDefault) &&
            MaximumFrequencyInHz.AreEqual(MaximumFrequencyInHzDefault) &&
            StepFrequencyInHz.AreEqual(StepFrequencyInHzDefault) &&
            FourierTransformAverages == FourierTransformAveragesDefault &&
            SamplingTimeInSeconds.AreEqual(SamplingTimeInSecondsDefault) &&
            MeasurementTimeInSeconds.AreEqual(MeasurementTimeInSecondsDefault) &&
            FourierTransformSegments == FourierTransformSegmentsDefault &&
            SignalProcessingSettingType == SignalProcessingSettingTypeDefault &&
            SmoothData == SmoothDataDefault &&
            MovingAverage == MovingAverageDefault &&
            FourierTransformWindow == FourierTransformWindowDefault &&
            FourierTransformScaling == FourierTransformScalingDefault &&
            FourierTransformXAxisScale == FourierTransformXAxisScaleDefault &&
            FourierTransformYAxisScale == FourierTransformYAxisScaleDefault &&
            DetrendData == DetrendDataDefault &&
            BucketGeneration == BucketGenerationDefault &&
            BucketCount == BucketCountDefault &&
            DisplayStandardDeviation == DisplayStandardDeviationDefault &&
            DisplayAverage == DisplayAverageDefault &&
            DisplayMedian == DisplayMedianDefault &&
            DisplayPeakToPeak == DisplayPeakToPeakDefault &&
            SignalCollectionSettingType == SignalCollectionSettingTypeDefault &&
            DataCollectionMode == DataCollectionModeDefault &&
            Filters == FiltersDefault &&
            OtherSettingsSettingType == OtherSettingsSettingTypeDefault &&
            ExternalPreAmpGain.AreEqual(ExternalPreAmpGainDefault) &&
            SignalUnits == SignalUnitsDefault;

        /// <summary>
        /// Gets or sets the MeasurementResultsMetadataService.
        /// </summary>
        public override IMeasurementResultsMetadataService MeasurementResultsMetadataService
        {
            set
            {
                // The service is stored locally as well as passed to the base.
                // SignalCollectionSettingType and DataCollectionMode use the local copy to call
                // RebuildMetadata.
                measurementResultsMetadataService = value;
                base.MeasurementResultsMetadataService = value;
            }
        }

        /// <summary>
        /// Gets the InstrumentName.
        /// </summary>
        protected string InstrumentName => SelectedInstrument?.Name ?? string.Empty;

        /// <summary>
        /// Gets the HostInstrumentName.
        /// </summary>
        protected string HostInstrumentName => HostInstrument?.Name ?? "M81";

        /// <summary>
        /// Gets the EffectiveSmoothData.
        /// </summary>
        private bool EffectiveSmoothData => SignalProcessingSettingType == SettingType.Default ? SmoothDataDefault : SmoothData;

        /// <summary>
        /// Gets the EffectiveMovingAverage.
        /// </summary>
        private int EffectiveMovingAverage => SignalProcessingSettingType == SettingType.Default ? MovingAverageDefault : MovingAverage;

        /// <summary>
        /// Gets the EffectiveFourierTransformWindow.
        /// </summary>
        private FourierTransformWindow EffectiveFourierTransformWindow => SignalProcessingSettingType == SettingType.Default ? FourierTransformWindowDefault : FourierTransformWindow;

        /// <summary>
        /// Gets the EffectiveFourierTransformScaling.
        /// </summary>
        private FourierTransformScaling EffectiveFourierTransformScaling => SignalProcessingSettingType == SettingType.Default ? FourierTransformScalingDefault : FourierTransformScaling;

        /// <summary>
        /// Gets the EffectiveFourierTransformXAxisScale.
        /// </summary>
        private XAxisScale EffectiveFourierTransformXAxisScale => SignalProcessingSettingType == SettingType.Default ? FourierTransformXAxisScaleDefault : FourierTransformXAxisScale;

        /// <summary>
        /// Gets the EffectiveFourierTransformYAxisScale.
        /// </summary>
        private YAxisScale EffectiveFourierTransformYAxisScale => SignalProcessingSettingType == SettingType.Default ? FourierTransformYAxisScaleDefault : FourierTransformYAxisScale;

        /// <summary>
        /// Gets the EffectiveDetrendData.
        /// </summary>
        private bool EffectiveDetrendData => SignalProcessingSettingType == SettingType.Default ? DetrendDataDefault : DetrendData;

        /// <summary>
        /// Gets the EffectiveBucketGeneration.
        /// </summary>
        private BucketGeneration EffectiveBucketGeneration => SignalProcessingSettingType == SettingType.Default ? BucketGenerationDefault : BucketGeneration;

        /// <summary>
        /// Gets the EffectiveBucketCount.
        /// </summary>
        private int EffectiveBucketCount => SignalProcessingSettingType == SettingType.Default ? BucketCountDefault : BucketCount;

        /// <summary>
        /// Gets the EffectiveDisplayAverage.
        /// </summary>
        private bool EffectiveDisplayAverage => SignalProcessingSettingType == SettingType.Default ? DisplayAverageDefault : DisplayAverage;

        /// <summary>
        /// Gets the EffectiveDisplayMedian.
        /// </summary>
        private bool EffectiveDisplayMedian => SignalProcessingSettingType == SettingType.Default ? DisplayMedianDefault : DisplayMedian;

        /// <summary>
        /// Gets the EffectiveDisplayStandardDeviation.
        /// </summary>
        private bool EffectiveDisplayStandardDeviation => SignalProcessingSettingType == SettingType.Default ? DisplayStandardDeviationDefault : DisplayStandardDeviation;

        /// <summary>
        /// Gets the EffectiveDisplayPeakToPeak.
        /// </summary>
        private bool EffectiveDisplayPeakToPeak => SignalProcessingSettingType == SettingType.Default ? DisplayPeakToPeakDefault : DisplayPeakToPeak;

        /// <summary>
        /// Gets a value indicating whether DisplayStatistics.
        /// </summary>
        private bool DisplayStatistics => EffectiveDisplayAverage || EffectiveDisplayMedian || EffectiveDisplayStandardDeviation || EffectiveDisplayPeakToPeak;

        /// <summary>
        /// Gets the EffectiveDataCollectionMode.
        /// </summary>
        private DataCollectionMode EffectiveDataCollectionMode => SignalCollectionSettingType == SettingType.Default ? DataCollectionModeDefault : DataCollectionMode;

        /// <summary>
        /// Gets the EffectiveFilters.
        /// </summary>
        private Filters EffectiveFilters => SignalCollectionSettingType == SettingType.Default ? FiltersDefault : Filters;

        /// <summary>
        /// Gets the EffectiveExternalPreAmpGain.
        /// </summary>
        private double EffectiveExternalPreAmpGain => OtherSettingsSettingType == SettingType.Default ? ExternalPreAmpGainDefault : ExternalPreAmpGain;

        /// <summary>
        /// Gets the EffectiveSignalUnits.
        /// </summary>
        private string EffectiveSignalUnits => OtherSettingsSettingType == SettingType.Default ? SignalUnitsDefault ?? string.Empty : SignalUnits;

        #endregion

        #region methods

        /// <summary>
        /// Copies the specified node.
        /// </summary>
        /// <returns>The <see cref="M81SignalAnalysisNode"/>.</returns>
        public M81SignalAnalysisNode Copy()
        {
            // Starts from a fresh node with its own defaults, then copies values through the
            // public setters. Each assignment therefore raises events, revalidates and may
            // recalculate linked settings before the next one lands.
            var copy = new M81SignalAnalysisNode();

            // CopyHelper assigns SelectedInstrument before the settings, so the host device and
            // unit default are in place before the settings that depend on them.
            CopyHelper(copy);
            // AcquisitionType goes first, so later assignments recalculate in the copy's final
            // mode. In frequency-based mode, the copied sampling time, measurement time and
            // segments overwrite what the frequency setters derived. In time-based mode, the later
            // time assignments recompute the frequencies from the copied segments and measurement
            // time.
            copy.AcquisitionType = AcquisitionType;
            copy.MinimumFrequencyInHz = MinimumFrequencyInHz;
            copy.MaximumFrequencyInHz = MaximumFrequencyInHz;
            copy.StepFrequencyInHz = StepFrequencyInHz;
            copy.FourierTransformAverages = FourierTransformAverages;
            copy.SamplingTimeInSeconds = SamplingTimeInSeconds;
            copy.MeasurementTimeInSeconds = MeasurementTimeInSeconds;
            copy.FourierTransformSegments = FourierTransformSegments;
            copy.SignalProcessingSettingType = SignalProcessingSettingType;
            copy.SmoothData = SmoothData;
            copy.MovingAverage = MovingAverage;
            copy.FourierTransformWindow = FourierTransformWindow;
            copy.FourierTransformScaling = FourierTransformScaling;
            copy.FourierTransformXAxisScale = FourierTransformXAxisScale;
            copy.FourierTransformYAxisScale = FourierTransformYAxisScale;
            copy.DetrendData = DetrendData;
            copy.BucketGeneration = BucketGeneration;
            copy.BucketCount = BucketCount;
            copy.DisplayStandardDeviation = DisplayStandardDeviation;
            copy.DisplayAverage = DisplayAverage;
            copy.DisplayMedian = DisplayMedian;
            copy.DisplayPeakToPeak = DisplayPeakToPeak;
            copy.SignalCollectionSettingType = SignalCollectionSettingType;
            copy.DataCollectionMode = DataCollectionMode;
            copy.Filters = Filters;
            copy.OtherSettingsSettingType = OtherSettingsSettingType;
            copy.ExternalPreAmpGain = ExternalPreAmpGain;
            copy.SignalUnits = SignalUnits;
            // MeasureFunction is copied after SignalUnits, so the copied units are already in
            // place and the setter keeps them. Only when the source's units are blank does the
            // setter fill them from the function. Null ranges copy as null.
            copy.MeasureFunction = MeasureFunction;
            copy.CurrentRange = CurrentRange;
            copy.VoltageRange = VoltageRange;
            // Validation runs once more after all settings are in, because the per-setter
            // validations saw partly copied states.
            copy.ValidateModel();

            return copy;
        }

        /// <summary>
        /// Copies this node so the copy can be used elsewhere in the sequence.
        /// </summary>
        /// <returns>A copy of this node.</returns>
        public override Node CopyNode()
        {
            return Copy();
        }

        /// <summary>
        /// Builds the code for this node which is added to the sequence's main function.
        /// </summary>
        /// <param name="scriptBuilder">An instance of <see cref="IScriptBuilder"/> to which the code is to be added.</param>
        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            // The base class emits its part first. Everything below appends to the builder's
            // global variables, its Subroutines text and the start of main.
            base.BuildScript(scriptBuilder);

            // Result sets are declared as internal global variables, so both the init subroutine
            // and the main subroutine reach them by name. Every name ends with
            // ScriptFriendlyAddress, which keeps several signal-analysis nodes apart in one
            // script.
            var globalStreamResultsVar = new VariableInfo(GetStreamMeasurementResultsVariableName(), nameof(DataType.MeasurementResults), isInternalVariable: true);
            scriptBuilder.GlobalVariables.Add(globalStreamResultsVar);
            var globalSmoothResultsVar = new VariableInfo(GetSmoothingMeasurementResultsVariableName(), nameof(DataType.MeasurementResults), isInternalVariable: true);

            // The smoothed result variable is declared only when smoothing is in effect.
            // BuildSmoothSection assigns it under the same EffectiveSmoothData test.
            if (EffectiveSmoothData)
            {
                scriptBuilder.GlobalVariables.Add(globalSmoothResultsVar);
            }

            var globalHistogramResultsVar = new VariableInfo(GetHistogramMeasurementResultsVariableName(), nameof(DataType.MeasurementResults), isInternalVariable: true);
            scriptBuilder.GlobalVariables.Add(globalHistogramResultsVar);
            var globalFourierTransformResultsVar = new VariableInfo(GetFourierTransformMeasurementResultsVariableName(), nameof(DataType.MeasurementResults), isInternalVariable: true);
            scriptBuilder.GlobalVariables.Add(globalFourierTransformResultsVar);
            // These variables hold instrument settings captured before measuring, so the main
            // subroutine can write them back afterwards. Each is created here, but the switch
            // below decides which ones are declared.
            var globalMeasurementModeSaveVar = new VariableInfo(GetMeasurementModeSaveVariableName(), nameof(DataType.MeasureMode), isInternalVariable: true);
            var globalMeasurementFunctionSaveVar = new VariableInfo(GetMeasurementFunctionSaveVariableName(), nameof(DataType.MeasureFunction), isInternalVariable: true);
            var globalAutoRangeEnabledSaveVar = new VariableInfo(GetAutoRangeEnabledSaveVariableName(), nameof(DataType.Boolean), isInternalVariable: true);
            var globalManualRangeSaveVar = new VariableInfo(GetManualRangeSaveVariableName(), nameof(DataType.Double), isInternalVariable: true);
            var globalAveragingTimeSaveVar = new VariableInfo(GetAveragingTimeSaveVariableName(), nameof(DataType.Double), isInternalVariable: true);
            var globalFilterEnabledSaveVar = new VariableInfo(GetFilterEnabledSaveVariableName(), nameof(DataType.Boolean), isInternalVariable: true);
            var globalLockInHighpassDigitalFilterEnabledSaveVar = new VariableInfo(GetLockInHighpassDigitalFilterEnabledSaveVariableName(), nameof(DataType.Boolean), isInternalVariable: true);
            var globalLockInAveragingFilterEnabledSaveVar = new VariableInfo(GetLockInAveragingFilterEnabledSaveVariableName(), nameof(DataType.Boolean), isInternalVariable: true);
            var globalLockInLowpassEnabledSaveVar = new VariableInfo(GetLockInLowpassFilterEnabledSaveVariableName(), nameof(DataType.Boolean), isInternalVariable: true);

            // This switch is repeated in BuildSaveSection, BuildCallSubSection and
            // BuildRestorationSection, and the four must stay in step: declare, save, reconfigure,
            // restore. Auto with DC saves mode, function, range and averaging time. Off adds the
            // filter flag for DC; for lock-in modes it swaps averaging time for the filter flag
            // and three lock-in filter flags. The guarded Auto case must stay above the plain Auto
            // case.
            switch (EffectiveFilters)
            {
                case Filters.Auto when EffectiveDataCollectionMode == DataCollectionMode.DC:
                    scriptBuilder.GlobalVariables.Add(globalMeasurementModeSaveVar);
                    scriptBuilder.GlobalVariables.Add(globalMeasurementFunctionSaveVar);
                    scriptBuilder.GlobalVariables.Add(globalAutoRangeEnabledSaveVar);
                    scriptBuilder.GlobalVariables.Add(globalManualRangeSaveVar);
                    scriptBuilder.GlobalVariables.Add(globalAveragingTimeSaveVar);
                    break;
                case Filters.Off:
                    switch (EffectiveDataCollectionMode)
                    {
                        case DataCollectionMode.DC:
                            scriptBuilder.GlobalVariables.Add(globalMeasurementModeSaveVar);
                            scriptBuilder.GlobalVariables.Add(globalMeasurementFunctionSaveVar);
                            scriptBuilder.GlobalVariables.Add(globalAutoRangeEnabledSaveVar);
                            scriptBuilder.GlobalVariables.Add(globalManualRangeSaveVar);
                            scriptBuilder.GlobalVariables.Add(globalAveragingTimeSaveVar);
                            scriptBuilder.GlobalVariables.Add(globalFilterEnabledSaveVar);
                            break;
                        case DataCollectionMode.LockInX:
                        case DataCollectionMode.LockInY:
                            scriptBuilder.GlobalVariables.Add(globalMeasurementModeSaveVar);
                            scriptBuilder.GlobalVariables.Add(globalMeasurementFunctionSaveVar);
                            scriptBuilder.GlobalVariables.Add(globalAutoRangeEnabledSaveVar);
                            scriptBuilder.GlobalVariables.Add(globalManualRangeSaveVar);
                            scriptBuilder.GlobalVariables.Add(globalFilterEnabledSaveVar);
                            scriptBuilder.GlobalVariables.Add(globalLockInHighpassDigitalFilterEnabledSaveVar);
                            scriptBuilder.GlobalVariables.Add(globalLockInAveragingFilterEnabledSaveVar);
                            scriptBuilder.GlobalVariables.Add(globalLockInLowpassEnabledSaveVar);
                            break;
                        default:
                            // No save plan exists for another collection mode, so script building
                            // stops here.
                            throw new ArgumentOutOfRangeException();
                    }

                    break;
                // Auto filtering in a lock-in mode lands here together with UserDefined. For
                // these, nothing is declared, saved, changed or restored.
                case Filters.Auto:
                case Filters.UserDefined:
                    break;
                default:
                    throw new InvalidOperationException("Invalid filter setting.");
            }

            // The init subroutine name carries the node's script address, so each node gets its
            // own subroutine.
            var initSubName = $"InitSignalAnalysis_{ScriptFriendlyAddress}";

            void BuildMeasurementResultsMetadataSubSection()
            {
                // This call rebuilds the metadata through the script builder and refreshes
                // streamItemsColumns and streamResultsMetadata. The main-subroutine sections later
                // index those fields, so this must run before BuildMainSubroutine.
                BuildMeasurementResultsMetadata(scriptBuilder);

                // First throws if no metadata carries this variable name, so these names must
                // match the ones given in BuildMeasurementResultsMetadata. The smoothed set is not
                // declared here. MovingWindowAverage assigns it whole in the main subroutine.
                var metadata = scriptBuilder.MeasurementResultsMetadata.First(mr => mr.VariableName == GetStreamMeasurementResultsVariableName());
                DeclareMeasurementResult(scriptBuilder, globalStreamResultsVar.Name, metadata.Name, metadata.Columns);

                scriptBuilder.Subroutines.AppendLine();

                metadata = scriptBuilder.MeasurementResultsMetadata.First(mr => mr.VariableName == GetHistogramMeasurementResultsVariableName());
                DeclareMeasurementResult(scriptBuilder, globalHistogramResultsVar.Name, metadata.Name, metadata.Columns);

                scriptBuilder.Subroutines.AppendLine();

                metadata = scriptBuilder.MeasurementResultsMetadata.First(mr => mr.VariableName == GetFourierTransformMeasurementResultsVariableName());
                DeclareMeasurementResult(scriptBuilder, globalFourierTransformResultsVar.Name, metadata.Name, metadata.Columns);
            }


            void BuildCallSubSection()
            {
                scriptBuilder.Subroutines.AppendLine();

                switch (EffectiveFilters)
                {
                    case Filters.Auto when EffectiveDataCollectionMode == DataCollectionMode.DC:
                        // With automatic filtering in DC mode, the module is configured from the
                        // Nplc variable: host line frequency times effective sampling time. At 60
                        // Hz and 0.001 s that is 0.06. FormattableString.Invariant keeps a dot as
                        // the decimal separator whatever the machine culture.
                        var nplcVar = new VariableInfo("Nplc", nameof(DataType.Double), FormattableString.Invariant($"{HostInstrumentName}.{nameof(M81SourceMeasureSystemDriver.LineFrequency)} * {EffectiveSamplingTimeInSeconds}"), isInternalVariable: true);
                        scriptBuilder.Subroutines.Append(nplcVar.BuildCode((int)scriptBuilder.CurrentIndent));
                        var line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.ConfigureDcMeasurement)}({nplcVar.Name})";
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                        break;
                    case Filters.Off:
                        switch (EffectiveDataCollectionMode)
                        {
                            case DataCollectionMode.DC:
                                // With filters off in DC mode, the value passed is the host line
                                // frequency divided by 500, for example 60 / 500 = 0.12. The
                                // module's filter is then switched off.
                                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.ConfigureDcMeasurement)}({HostInstrumentName}.{nameof(M81SourceMeasureSystemDriver.LineFrequency)} / 500.0)";
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.FilterEnabled)} = {ScpiUtilities.ToVb(false)}";
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                                break;
                            case DataCollectionMode.LockInX:
                            case DataCollectionMode.LockInY:
                                // For the lock-in modes, the module is put into Lia measure mode,
                                // and the general filter plus the three lock-in filters are all
                                // disabled.
                                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureMode)} = {nameof(MeasureMode)}.{nameof(MeasureMode.Lia)}";
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.FilterEnabled)} = {ScpiUtilities.ToVb(false)}";
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.LockInHighpassDigitalFilterEnabled)} = {ScpiUtilities.ToVb(false)}";
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.LockInAveragingFilterEnabled)} = {ScpiUtilities.ToVb(false)}";
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.LockInLowPassFilterEnabled)} = {ScpiUtilities.ToVb(false)}";
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }

                        break;
                    case Filters.Auto:
                    case Filters.UserDefined:
                        break;
                    default:
                        throw new InvalidOperationException("Invalid filter setting.");
                }
            }


            void BuildSaveRangeSection()
            {
                string line;

                // Which range properties exist depends on the driver type of the selected module,
                // so a null SelectedInstrument fails here. The BNC adapter is matched before the
                // two interfaces and saves nothing. Any other driver type also saves nothing,
                // leaving both range variables unassigned.
                switch (SelectedInstrument.Device)
                {
                    case M81SourceMeasureUnitDriver sourceMeasureUnitDriver:
                        line = $"{globalAutoRangeEnabledSaveVar.Name} = {InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureAutoRangeEnabled)}";
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                        // The saved range follows the driver object's LastMeasureFunction at build
                        // time. BuildRestoreRangeSection reads the same value, so save and restore
                        // address the same range property.
                        switch (sourceMeasureUnitDriver.LastMeasureFunction)
                        {
                            case MCSPlatformCommon.Drivers.MeasureFunction.Voltage:
                                line = $"{globalManualRangeSaveVar.Name} = {InstrumentName}.{nameof(M81SourceMeasureUnitDriver.VoltageMeasureRange)}";
                                break;
                            case MCSPlatformCommon.Drivers.MeasureFunction.Current:
                                line = $"{globalManualRangeSaveVar.Name} = {InstrumentName}.{nameof(M81SourceMeasureUnitDriver.CurrentMeasureRange)}";
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }

                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                        break;
                    case M81BncAdapterVoltageMeasureDriver _:
                        break;
                    case IM81CurrentMeasureDriver _:
                        line = $"{globalAutoRangeEnabledSaveVar.Name} = {InstrumentName}.{nameof(IM81CurrentMeasureDriver.AutoRangeEnabled)}";
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                        line = $"{globalManualRangeSaveVar.Name} = {InstrumentName}.{nameof(IM81CurrentMeasureDriver.Range)}";
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                        break;
                    case IM81VoltageMeasureDriver _:
                        line = $"{globalAutoRangeEnabledSaveVar.Name} = {InstrumentName}.{nameof(IM81VoltageMeasureDriver.AutoRangeEnabled)}";
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                        line = $"{globalManualRangeSaveVar.Name} = {InstrumentName}.{nameof(IM81VoltageMeasureDriver.Range)}";
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                        break;
                }
            }


            void BuildSaveSection()
            {
                // Copies the current instrument state into the globals declared above. It runs in
                // the init subroutine before BuildCallSubSection changes that state.
                switch (EffectiveFilters)
                {
                    case Filters.Auto when EffectiveDataCollectionMode == DataCollectionMode.DC:
                        var line = $"{globalMeasurementModeSaveVar.Name} = {InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureMode)}";
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                        line = $"{globalMeasurementFunctionSaveVar.Name} = {InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureFunction)}";
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                        BuildSaveRangeSection();

                        line = $"{globalAveragingTimeSaveVar.Name} = {InstrumentName}.{nameof(M81SourceMeasureUnitDriver.AveragingTime)}";
                        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                        break;
                    case Filters.Off:
                        switch (EffectiveDataCollectionMode)
                        {
                            case DataCollectionMode.DC:
                                line = $"{globalMeasurementModeSaveVar.Name} = {InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureMode)}";
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                line = $"{globalMeasurementFunctionSaveVar.Name} = {InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureFunction)}";
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                BuildSaveRangeSection();

                                line = $"{globalAveragingTimeSaveVar.Name} = {InstrumentName}.{nameof(M81SourceMeasureUnitDriver.AveragingTime)}";
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                line = $"{globalFilterEnabledSaveVar.Name} = {InstrumentName}.{nameof(M81SourceMeasureUnitDriver.FilterEnabled)}";
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                                break;
                            case DataCollectionMode.LockInX:
                            case DataCollectionMode.LockInY:
                                line = $"{globalMeasurementModeSaveVar.Name} = {InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureMode)}";
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                line = $"{globalMeasurementFunctionSaveVar.Name} = {InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureFunction)}";
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                BuildSaveRangeSection();

                                line = $"{globalFilterEnabledSaveVar.Name} = {InstrumentName}.{nameof(M81SourceMeasureUnitDriver.FilterEnabled)}";
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                line = $"{globalLockInHighpassDigitalFilterEnabledSaveVar.Name} = {InstrumentName}.{nameof(M81SourceMeasureUnitDriver.LockInHighpassDigitalFilterEnabled)}";
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                line = $"{globalLockInAveragingFilterEnabledSaveVar.Name} = {InstrumentName}.{nameof(M81SourceMeasureUnitDriver.LockInAveragingFilterEnabled)}";
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                line = $"{globalLockInLowpassEnabledSaveVar.Name} = {InstrumentName}.{nameof(M81SourceMeasureUnitDriver.LockInLowPassFilterEnabled)}";
                                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                        break;
                    case Filters.Auto:
                    case Filters.UserDefined:
                        break;
                    default:
                        throw new InvalidOperationException("Invalid filter setting.");
                }
            }

            // The init subroutine marks the running step, declares the result sets, saves the
            // instrument state, then configures it. Saving must come before configuring, or the
            // saved values would be the ones this node sets.
            scriptBuilder.Subroutines.AppendLine();

            scriptBuilder.Subroutines.AppendLine($"Sub {initSubName}");
            scriptBuilder.Indent();

            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"Script.SetRunningStep(\"{CurrentAddress}\")", (int)scriptBuilder.CurrentIndent));

            BuildMeasurementResultsMetadataSubSection();
            scriptBuilder.Subroutines.AppendLine();
            BuildSaveSection();
            BuildCallSubSection();

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End Sub");

            var call = NodeExtensions.AssembleSubCall(this, scriptBuilder, initSubName);
            // The init call is placed at the start of main, so declarations and saves happen
            // before this node's main call runs.
            scriptBuilder.StartOfMain.AppendLine($"Call {call}");

            var transformFunctionName = $"ApplyGain_{ScriptFriendlyAddress}";

            // Built once here and reused by the stream-configuration section to add each data item
            // to the host. The list is empty when no instrument is selected.
            var streamDataItems = BuildStreamDataItems();

            var mainSubName = $"DoSignalAnalysis_{ScriptFriendlyAddress}";

            Func<LoopInfo, IEnumerable<ColumnInfo>> selector = loop => loop.ResultsColumns;
            // Collects the results columns of every enclosing loop, taken in reverse of the
            // builder's Loops order. The same list, in the same order, forms the main subroutine's
            // parameters and the trailing arguments of CreateStream, so the two must be built from
            // it alike.
            var loopColumnList = scriptBuilder.Loops.AsEnumerable().Reverse().SelectMany(selector).ToList();

            // These hold the generated tab, chart and axis variables. The chart sections assign
            // them and later sections read them, so BuildMainSubroutine must run the chart
            // sections before the loop, smoothing, histogram and statistics sections. Otherwise
            // those sections dereference null.
            VariableInfo timeTabVar = null;
            VariableInfo timeChartVar = null;
            VariableInfo timeChartXVar = null;
            VariableInfo timeChartYVar = null;
            VariableInfo frequencyTabVar = null;
            VariableInfo fourierTransformChartVar = null;
            VariableInfo histogramTabVar = null;
            VariableInfo histogramChartVar = null;
            VariableInfo statisticsDisplayVar = null;

            void BuildDataTabSubSection()
            {
                // The Data tab is created with arguments 2, 1. The stream table is added at 0, 0
                // and the FFT table at 1, 0.
                var dataTabVar = new VariableInfo("dataTab", nameof(DataType.ResultsTab), "Script.CreateResultsTab(\"Data\", 2, 1)", isInternalVariable: true);
                scriptBuilder.Subroutines.Append(dataTabVar.BuildCode((int)scriptBuilder.CurrentIndent));

                var streamTableVar = new VariableInfo("streamTable", nameof(DataType.Table), $"Script.CreateTable({GetStreamMeasurementResultsVariableName()})", isInternalVariable: true);
                scriptBuilder.Subroutines.Append(streamTableVar.BuildCode((int)scriptBuilder.CurrentIndent));
                var addLine = $"{dataTabVar.Name}.Add({streamTableVar.Name}, 0, 0)";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(addLine, (int)scriptBuilder.CurrentIndent));

                var fftTableVar = new VariableInfo("fourierTransformTable", nameof(DataType.Table), $"Script.CreateTable({GetFourierTransformMeasurementResultsVariableName()})", isInternalVariable: true);
                scriptBuilder.Subroutines.Append(fftTableVar.BuildCode((int)scriptBuilder.CurrentIndent));
                addLine = $"{dataTabVar.Name}.Add({fftTableVar.Name}, 1, 0)";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(addLine, (int)scriptBuilder.CurrentIndent));

                addLine = $"{dataTabVar.Name}.Show";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(addLine, (int)scriptBuilder.CurrentIndent));
            }
           
            void BuildTimeDomainChartSubSection()
            {
                // Index 0 is the Relative Time column and index 1 the streamed value column, as
                // BuildStreamDataColumnInfoList lays them out. With no instrument only index 0
                // exists, and reading index 1 throws.
                var relativeTimeColumnInfo = streamItemsColumns[0];
                var timeDomainValueColumnInfo = streamItemsColumns[1];

                timeTabVar = new VariableInfo("timeTab", nameof(DataType.ResultsTab), "Script.CreateResultsTab(\"Time Domain Chart\", 1, 1)", isInternalVariable: true);
                scriptBuilder.Subroutines.Append(timeTabVar.BuildCode((int)scriptBuilder.CurrentIndent));

                timeChartVar = new VariableInfo("timeChart", nameof(DataType.Chart), "Script.CreateChart", isInternalVariable: true);
                scriptBuilder.Subroutines.Append(timeChartVar.BuildCode((int)scriptBuilder.CurrentIndent));

                var line = $"{timeChartVar.Name}.Title = \"Signal vs. Time\"";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"{timeChartVar.Name}.BorderThickness = 1.0";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"{timeChartVar.Name}.Background = Color.FromRgb({255}, {255}, {255})";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                // The time-domain axes are always linear. Only the FFT chart uses the user's axis
                // scales.
                timeChartXVar = new VariableInfo("timeChartX", nameof(DataType.XAxis), $"{timeChartVar.Name}.AddXAxis(\"{relativeTimeColumnInfo.Header}\", {nameof(DataType)}.{nameof(DataType.Double)}, {nameof(XAxisScale)}.{XAxisScale.Linear})", isInternalVariable: true);
                scriptBuilder.Subroutines.Append(timeChartXVar.BuildCode((int)scriptBuilder.CurrentIndent));

                line = $"{timeChartXVar.Name}.DrawMajorGridLines = {false.ToVb()}";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"{timeChartXVar.Name}.DrawBands = {false.ToVb()}";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                timeChartYVar = new VariableInfo("timeChartY", nameof(DataType.YAxis), $"{timeChartVar.Name}.AddYAxis(\"{timeDomainValueColumnInfo.Header}\", {nameof(DataType)}.{nameof(DataType.Double)}, {nameof(YAxisScale)}.{YAxisScale.Linear})", isInternalVariable: true);
                scriptBuilder.Subroutines.Append(timeChartYVar.BuildCode((int)scriptBuilder.CurrentIndent));

                line = $"{timeChartYVar.Name}.DrawMajorGridLines = {false.ToVb()}";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"{timeChartYVar.Name}.DrawBands = {false.ToVb()}";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                // The series plots the stream result set's time column against its value column,
                // titled with the stream metadata name.
                line = $"{timeChartVar.Name}.AddSeries({GetStreamMeasurementResultsVariableName()}, \"{streamResultsMetadata.Name?.ToVb()}\", {timeChartXVar.Name}, \"{relativeTimeColumnInfo.Name?.ToVb()}\", {timeChartYVar.Name}, \"{timeDomainValueColumnInfo.Name.ToVb()}\")";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"{timeTabVar.Name}.Add({timeChartVar.Name})";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"{timeTabVar.Name}.Show";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
            }

            void BuildFrequencyDomainChartSubSection()
            {
                frequencyTabVar = new VariableInfo("frequencyTab", nameof(DataType.ResultsTab), "Script.CreateResultsTab(\"Frequency Domain Chart\", 1, 1)", isInternalVariable: true);
                scriptBuilder.Subroutines.Append(frequencyTabVar.BuildCode((int)scriptBuilder.CurrentIndent));

                fourierTransformChartVar = new VariableInfo("frequencyChart", nameof(DataType.Chart), "Script.CreateChart", isInternalVariable: true);
                scriptBuilder.Subroutines.Append(fourierTransformChartVar.BuildCode((int)scriptBuilder.CurrentIndent));

                // FourierTransformWindow.None is shown as No, giving "FFT:  No window transform".
                // Other windows use their enum description.
                var windowName = EffectiveFourierTransformWindow == FourierTransformWindow.None ? "No" : EffectiveFourierTransformWindow.GetDescription();

                var chartTitle = $"FFT:  {windowName} window transform";

                var line = $"{fourierTransformChartVar.Name}.Title = \"{chartTitle}\"";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"{fourierTransformChartVar.Name}.BorderThickness = 1.0";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"{fourierTransformChartVar.Name}.Background = Color.FromRgb({255}, {255}, {255})";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                string magnitudeColumnName, yAxisTitle;

                // The effective scaling picks which FFT column is plotted and the axis title. The
                // FFT metadata always defines both the Magnitude and Density columns, so either
                // choice finds its column.
                switch (EffectiveFourierTransformScaling)
                {
                    case FourierTransformScaling.Magnitude:
                        magnitudeColumnName = MagnitudeColName;
                        yAxisTitle = $"{MagnitudeColHeader}{GetSignalUnitsLabelString()}";
                        break;
                    case FourierTransformScaling.Density:
                        magnitudeColumnName = DensityColName;
                        yAxisTitle = $"{DensityColHeader}{GetSpectralDensityUnitsLabelString()}";
                        break;
                    default:
                        throw new OperationFailedException($"Invalid fourier transform scaling value: {EffectiveFourierTransformScaling}");
                }

                // fftX and fftY are literal script names, not VariableInfo objects. The AddSeries
                // line below refers to them by those names.
                var line1 = $"Dim fftX As XAxis = {fourierTransformChartVar.Name}.AddXAxis(\"Frequency(Hz)\", " +
                                 $"{nameof(DataType)}.{nameof(DataType.Double)}, {nameof(XAxisScale)}.{EffectiveFourierTransformXAxisScale})";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line1, (int)scriptBuilder.CurrentIndent));

                line1 = $"fftX.DrawMajorGridLines = {false.ToVb()}";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line1, (int)scriptBuilder.CurrentIndent));

                // Minor ticks are enabled only on a log10 axis, here and for the Y axis below.
                if (EffectiveFourierTransformXAxisScale == XAxisScale.Log10)
                {
                    line1 = $"fftX.DrawMinorTicks = {true.ToVb()}";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line1, (int)scriptBuilder.CurrentIndent));
                }

                line1 = $"fftX.DrawBands = {false.ToVb()}";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line1, (int)scriptBuilder.CurrentIndent));

                line1 = $"Dim fftY As YAxis = {fourierTransformChartVar.Name}.AddYAxis(\"{yAxisTitle}\", " +
                                 $"{nameof(DataType)}.{nameof(DataType.Double)}, {nameof(YAxisScale)}.{EffectiveFourierTransformYAxisScale})";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line1, (int)scriptBuilder.CurrentIndent));
                line1 = $"fftY.DrawMajorGridLines = {false.ToVb()}";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line1, (int)scriptBuilder.CurrentIndent));

                if (EffectiveFourierTransformYAxisScale == YAxisScale.Log10)
                {
                    line1 = $"fftY.DrawMinorTicks = {true.ToVb()}";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line1, (int)scriptBuilder.CurrentIndent));
                }

                line1 = $"fftY.DrawBands = {false.ToVb()}";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line1, (int)scriptBuilder.CurrentIndent));

                line1 = $"{fourierTransformChartVar.Name}.AddSeries({globalFourierTransformResultsVar.Name}, \"FFT\", fftX, \"Frequency\", fftY, \"{magnitudeColumnName}\")";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line1, (int)scriptBuilder.CurrentIndent));

                line1 = $"{frequencyTabVar.Name}.Add({fourierTransformChartVar.Name})";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line1, (int)scriptBuilder.CurrentIndent));

                line1 = $"{frequencyTabVar.Name}.Show";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line1, (int)scriptBuilder.CurrentIndent));
            }

            void BuildHistogramChartSubSection()
            {
                var magnitudeColumnInfo = streamItemsColumns[1];
                // With statistics shown, the histogram tab is created with 16 as its last
                // argument. The statistics panel is added at 0, 0 with 1, 3, and the chart at 0, 3
                // with 1, 13; 3 + 13 = 16. Without statistics the chart is added alone.
                var numberOfTabsToUse = DisplayStatistics ? 16 : 1;

                histogramTabVar = new VariableInfo("histogramTab", nameof(DataType.ResultsTab), $"Script.CreateResultsTab(\"Histogram\", 1, {numberOfTabsToUse})", isInternalVariable: true);
                scriptBuilder.Subroutines.Append(histogramTabVar.BuildCode((int)scriptBuilder.CurrentIndent));

                histogramChartVar = new VariableInfo("histogramChart", nameof(DataType.Chart), "Script.CreateChart", isInternalVariable: true);
                scriptBuilder.Subroutines.Append(histogramChartVar.BuildCode((int)scriptBuilder.CurrentIndent));

                var line = $"{histogramChartVar.Name}.BorderThickness = 1.0";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"{histogramChartVar.Name}.Background = Color.FromRgb({255}, {255}, {255})";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                // colPen, histX and histY are script-level names declared here.
                // BuildHistogramSection's AddSeries uses them, so the two sections are tied by
                // these names.
                line = $"Dim colPen As ChartPen = {histogramChartVar.Name}.GetColumnPen(100.0)";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"Dim histX As XAxis = {histogramChartVar.Name}.AddXAxis(\"{magnitudeColumnInfo.Header}\", {nameof(DataType)}.{nameof(DataType.Double)}, {nameof(XAxisScale)}.{XAxisScale.Linear})";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"histX.DrawMajorGridLines = {false.ToVb()}";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"histX.DrawBands = {false.ToVb()}";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"Dim histY As YAxis = {histogramChartVar.Name}.AddYAxis(\"Counts\", {nameof(DataType)}.{nameof(DataType.Integer)}, {nameof(YAxisScale)}.{YAxisScale.Linear})";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"histY.DrawMajorGridLines = {false.ToVb()}";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"histY.DrawBands = {false.ToVb()}";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = DisplayStatistics ? $"{histogramTabVar.Name}.Add({histogramChartVar.Name}, 0, 3, 1, 13)" : $"{histogramTabVar.Name}.Add({histogramChartVar.Name})";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                // The VariableInfo is always created, because BuildStatisticsSection uses its
                // name. Its declaration is emitted only when statistics are shown, and
                // BuildStatisticsSection returns early under the same DisplayStatistics test.
                statisticsDisplayVar = new VariableInfo("statisticsDisplay", nameof(DataType.CalculatedValues), "Script.CreateValues", isInternalVariable: true);

                if (DisplayStatistics)
                {
                    scriptBuilder.Subroutines.Append(statisticsDisplayVar.BuildCode((int)scriptBuilder.CurrentIndent));
                    line = $"{statisticsDisplayVar.Name}.Title = \"Streamed Data Statistics\"";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                    line = $"{histogramTabVar.Name}.Add({statisticsDisplayVar.Name}, 0, 0, 1, 3)";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                }

                line = $"{histogramTabVar.Name}.Show";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
            }

            void BuildCalculatorSection()
            {
                var relativeTimeColumnInfo = streamItemsColumns[0];

                var magnitudeColumnInfo = streamItemsColumns[1];
                // The row count is measurement time over effective sampling time, for example 10 s
                // / 0.001 s = 10000 rows. StartStream later receives the same count.
                var numberOfRows = CalculateNumberOfRows();

                // Earlier FFT results held by the calculator are cleared before it is set up for
                // this stream.
                var line = "Script.Calculator.ClearFourierTransformResults()";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.AppendLine();

                line = "Script.Calculator.InitializeFastFourierTransform(";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();

                line = $"{GetStreamMeasurementResultsVariableName()}, ";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"\"{relativeTimeColumnInfo.Name}\", ";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"\"{magnitudeColumnInfo.Name}\", ";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                // FFT arguments, in order: stream result set, time column, value column, effective
                // sampling time, row count, segment count, window, detrend flag. The window and
                // detrend flag are the effective values; the segment count is the raw property.
                line = FormattableString.Invariant($"{EffectiveSamplingTimeInSeconds}, ");
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"{numberOfRows}, ";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"{FourierTransformSegments}, ";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"{nameof(FourierTransformWindow)}.{EffectiveFourierTransformWindow}, ";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                line = $"{EffectiveDetrendData.ToVb()})";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                scriptBuilder.UnIndent();
            }

            void BuildConfigureStreamSection()
            {
                string line;

                void SetMeasureRange()
                {
                    // The range is set from the node's MeasureFunction and stored ranges, not from
                    // the driver's last function. For a source measure unit, a null
                    // MeasureFunction falls through to default and throws. For the BNC adapter
                    // only an empty line is written.
                    switch (SelectedInstrument.Device)
                    {
                        case M81SourceMeasureUnitDriver _:
                            line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureAutoRangeEnabled)} = {false.ToVb()}";
                            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                            switch (MeasureFunction)
                            {
                                case MCSPlatformCommon.Drivers.MeasureFunction.Voltage:
                                    line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.VoltageMeasureRange)} = {VoltageRange}");
                                    break;
                                case MCSPlatformCommon.Drivers.MeasureFunction.Current:
                                    line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.CurrentMeasureRange)} = {CurrentRange}");
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }

                            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                            break;
                        case M81BncAdapterVoltageMeasureDriver _:
                            scriptBuilder.Subroutines.AppendLine();
                            break;
                        case IM81CurrentMeasureDriver _:
                            // Current and voltage measure modules use plain AutoRangeEnabled and
                            // Range names written as literals. These match the names the save and
                            // restore sections take through nameof.
                            line = $"{InstrumentName}.AutoRangeEnabled = {false.ToVb()}";
                            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                            line = FormattableString.Invariant($"{InstrumentName}.Range = {CurrentRange}");
                            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                            break;
                        case IM81VoltageMeasureDriver _:
                            line = $"{InstrumentName}.AutoRangeEnabled = {false.ToVb()}";
                            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                            line = FormattableString.Invariant($"{InstrumentName}.Range = {VoltageRange}");
                            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                            break;
                    }
                }

                // A null MeasureFunction writes no function line. OnDeserialized sets it to null
                // for source measure unit drivers when no function was stored.
                if (MeasureFunction.HasValue)
                {
                    line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureFunction)} = {nameof(MeasureFunction)}.{MeasureFunction}";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                }

                SetMeasureRange();

                var magnitudeColumnInfo = streamItemsColumns[1];

                line = "Script.UpdateStatusBar(\"Signal analysis:  Streaming data.\")";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                // SweepReset and ClearStreamItems run on the host before this node's data items
                // are added. The stream is then created from only the items added below.
                line = $"{HostInstrumentName}.SweepReset";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                line = $"{HostInstrumentName}.ClearStreamItems";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                foreach (var item in streamDataItems)
                {
                    // BuildAddStatement builds each add line from the item's data item and
                    // channel. BuildStreamDataItems supplies at most one item.
                    line = $"{HostInstrumentName}.{M81DataItems.BuildAddStatement(item.DataItem, item.Channel)}";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                }

                // When the effective gain differs from 1, CreateStream also receives AddressOf the
                // ApplyGain function and the value column name. BuildTransformScale emits that
                // function under the same AreEqual(1) test, so the call and the function always
                // appear together.
                line = EffectiveExternalPreAmpGain.AreEqual(1) == false
                    ? FormattableString.Invariant($"{HostInstrumentName}.{nameof(M81SourceMeasureSystemDriver.CreateStream)}({globalStreamResultsVar.Name}, {EffectiveSamplingTimeInSeconds}, AddressOf {transformFunctionName}, \"{magnitudeColumnInfo.Name}\"")
                    : FormattableString.Invariant($"{HostInstrumentName}.{nameof(M81SourceMeasureSystemDriver.CreateStream)}({globalStreamResultsVar.Name}, {EffectiveSamplingTimeInSeconds}");
                // Each loop column is appended through ColumnNameToVariableName, the same
                // conversion used for the main subroutine's parameter names. The arguments
                // therefore name those parameters.
                line = loopColumnList.Aggregate(line, (current, loopCol) => current + ", " + loopCol.Name.ColumnNameToVariableName());
                line = $"{line})";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
            }

            void BuildRunMeasurementLoopSection()
            {
                void SelectTimeChartSection()
                {
                    var numberOfRows = CalculateNumberOfRows();

                    // The time-domain tab is selected, then StartStream receives the same row
                    // count given to InitializeFastFourierTransform.
                    var line = $"Script.SelectResultsTab({timeTabVar.Name})";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                    scriptBuilder.Subroutines.AppendLine();

                    line = $"{HostInstrumentName}.{nameof(M81SourceMeasureSystemDriver.StartStream)}({numberOfRows})";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                }

                void StreamingDataSection()
                {
                    // The generated loop reads the stream until the calculator reports the FFT
                    // complete. The calculator, not a row counter, decides when streaming ends.
                    var line = "While(Not Script.Calculator.IsFourierTransformComplete)";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                    _ = scriptBuilder.Indent();

                    line = $"{HostInstrumentName}.{nameof(M81SourceMeasureSystemDriver.ReadStream)}";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                    line = "If Script.Calculator.UpdateFourierTransformResults() Then";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                    _ = scriptBuilder.Indent();

                    // Only when the first segment has been processed does the view switch to the
                    // frequency tab. Later updates leave the selected tab alone.
                    line = "If Script.Calculator.ProcessedFourierTransformSegments.Count = 1 Then";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                    _ = scriptBuilder.Indent();

                    line = $"Script.SelectResultsTab({frequencyTabVar.Name})";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                    _ = scriptBuilder.UnIndent();
                    line = "End If";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                    scriptBuilder.Subroutines.AppendLine();

                    // On each update the FFT result set is emptied and refilled from the
                    // calculator, so it holds only the rows from the latest update.
                    line = $"{GetFourierTransformMeasurementResultsVariableName()}.ClearData()";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                    line = $"{GetFourierTransformMeasurementResultsVariableName()}.AddRows(Script.Calculator.FourierTransformResults)";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                    scriptBuilder.Subroutines.AppendLine();

                    var windowName = EffectiveFourierTransformWindow == FourierTransformWindow.None ? "No" : EffectiveFourierTransformWindow.GetDescription();
                    // Doubled braces make C# emit literal braces, so the generated title line is
                    // itself an interpolated string. The segment count is read when the script
                    // runs, not when it is built.
                    var chartTitle = $"FFT:  {windowName} window transform (segments processed: {{Script.Calculator.ProcessedFourierTransformSegments.Count}})";
                    line = $"{fourierTransformChartVar.Name}.Title = $\"{chartTitle}\"";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                    _ = scriptBuilder.UnIndent();
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End If", (int)scriptBuilder.CurrentIndent));

                    _ = scriptBuilder.UnIndent();
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End While", (int)scriptBuilder.CurrentIndent));

                    scriptBuilder.Subroutines.AppendLine();

                    // The stream is reset after the loop ends, before smoothing, histogram and
                    // statistics are computed from the collected stream set.
                    line = $"{HostInstrumentName}.{nameof(M81SourceMeasureSystemDriver.ResetStream)}";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                }


                SelectTimeChartSection();
                StreamingDataSection();
            }


            void BuildSmoothSection()
            {
                // Emits nothing when smoothing is not in effect, matching the conditional
                // declaration of the smoothed global.
                if (EffectiveSmoothData == false)
                {
                    return;
                }

                var relativeTimeColumnInfo = streamItemsColumns[0];
                var magnitudeColumnInfo = streamItemsColumns[1];


                var line = "Script.UpdateStatusBar(\"Signal analysis:  Smoothing data.\")";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                var titleArg = $"\"{streamResultsMetadata.Name.ToVb()} (smoothed)\"";
                // MovingWindowAverage receives the stream set, a title ending in (smoothed), the
                // effective window length and the value column. The result is assigned to the
                // smoothed global and drawn as a second series on the time chart.
                line = $"{globalSmoothResultsVar.Name} = Script.Calculator.MovingWindowAverage _";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                line = $"({streamResultsMetadata.VariableName}, {titleArg}, {EffectiveMovingAverage}, \"{magnitudeColumnInfo.Name?.ToVb()}\")";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();

                line = $"{timeChartVar.Name}.AddSeries({GetSmoothingMeasurementResultsVariableName()}, \"{streamResultsMetadata.Name?.ToVb()} (Smoothed)\", {timeChartXVar.Name}, \"{relativeTimeColumnInfo.Name?.ToVb()}\", {timeChartYVar.Name}, \"{magnitudeColumnInfo.Name.ToVb()}\")";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
            }


            void BuildHistogramSection()
            {
                var magnitudeColumnInfo = streamItemsColumns[1];

                var line = "Script.UpdateStatusBar(\"Signal analysis:  Calculating histogram.\")";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                line = "Dim histogramBuckets As IReadOnlyCollection(Of HistogramBucket)";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                // Auto bucket generation omits the count argument, so the calculator chooses it.
                // Otherwise the effective count is appended, for example ", 10".
                var bucketCountArg = EffectiveBucketGeneration == BucketGeneration.Auto ? string.Empty : $", {EffectiveBucketCount}";
                line = $"histogramBuckets = Script.Calculator.CreateHistogram({GetStreamMeasurementResultsVariableName()}, \"{magnitudeColumnInfo.Name}\"{bucketCountArg})";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                line = "Dim bucket As HistogramBucket";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                line = "For Each bucket In histogramBuckets";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                // AddRow writes Min, Median, Max and Count in the column order set in
                // BuildMetadataForHistogram.
                line = $"{globalHistogramResultsVar.Name}.AddRow(bucket.Min, bucket.Median, bucket.Max, bucket.Count)";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Next", (int)scriptBuilder.CurrentIndent));
                // bucket is declared before the For Each above, so after its Next it holds the last
                // bucket, whose width the title gives.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Dim bucketWidth As Double = Abs(bucket.Max - bucket.Min)", (int)scriptBuilder.CurrentIndent));
                // The title reports the bucket count and the last bucket's width in G5 format,
                // followed by the units string. For example, a width of 0.5 with units V reads
                // "each 0.5 V wide".
                line = $"{histogramChartVar.Name}.Title = $\"Histogram with {{histogramBuckets.Count}} buckets, each {{bucketWidth : G5}}{GetSignalUnitsString()} wide\"";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                // The histogram is drawn as Median against Count, using the column pen created in
                // the chart section.
                line = $"{histogramChartVar.Name}.AddSeries({globalHistogramResultsVar.Name}, \"Histogram\", histX, \"Median\", histY, \"Count\", colPen)";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
            }


            void BuildStatisticsSection()
            {
                if (DisplayStatistics == false)
                {
                    return;
                }

                var magnitudeColumnInfo = streamItemsColumns[1];
                var line = "Script.UpdateStatusBar(\"Signal analysis:  Calculating statistical data.\")";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                // Each enabled statistic is computed from the stream set's value column. It is
                // then added to the statistics panel with the effective units in its label and
                // formatted with Scientific.
                if (EffectiveDisplayAverage)
                {
                    var meanVar = new VariableInfo("mean", nameof(DataType.Double), $"Script.Calculator.Mean({globalStreamResultsVar.Name}, \"{magnitudeColumnInfo.Name}\")", isInternalVariable: true);
                    scriptBuilder.Subroutines.Append(meanVar.BuildCode((int)scriptBuilder.CurrentIndent));
                    line = $"{statisticsDisplayVar.Name}.Add(\"Mean ({EffectiveSignalUnits})\", Format({meanVar.Name}, \"Scientific\"))";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                }

                if (EffectiveDisplayMedian)
                {
                    var medianVar = new VariableInfo("median", nameof(DataType.Double), $"Script.Calculator.Median({globalStreamResultsVar.Name}, \"{magnitudeColumnInfo.Name}\")", isInternalVariable: true);
                    scriptBuilder.Subroutines.Append(medianVar.BuildCode((int)scriptBuilder.CurrentIndent));
                    line = $"{statisticsDisplayVar.Name}.Add(\"Median ({EffectiveSignalUnits})\", Format({medianVar.Name}, \"Scientific\"))";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                }

                if (EffectiveDisplayStandardDeviation)
                {
                    var standardDeviationVar = new VariableInfo("standardDeviation", nameof(DataType.Double), $"Script.Calculator.StandardDeviation({globalStreamResultsVar.Name}, \"{magnitudeColumnInfo.Name}\")", isInternalVariable: true);
                    scriptBuilder.Subroutines.Append(standardDeviationVar.BuildCode((int)scriptBuilder.CurrentIndent));
                    line = $"{statisticsDisplayVar.Name}.Add(\"Standard deviation ({EffectiveSignalUnits})\", Format({standardDeviationVar.Name}, \"Scientific\"))";
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                }

                // Peak-to-peak is the last statistic, so an early return takes the place of the if
                // block used for the others.
                if (EffectiveDisplayPeakToPeak == false)
                {
                    return;
                }

                var peakToPeakVar = new VariableInfo("peakToPeak", nameof(DataType.Double), $"Script.Calculator.PeakToPeak({globalStreamResultsVar.Name}, \"{magnitudeColumnInfo.Name}\")", isInternalVariable: true);
                scriptBuilder.Subroutines.Append(peakToPeakVar.BuildCode((int)scriptBuilder.CurrentIndent));
                line = $"{statisticsDisplayVar.Name}.Add(\"Peak-to-peak ({EffectiveSignalUnits})\", Format({peakToPeakVar.Name}, \"Scientific\"))";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
            }

            void BuildMainSubroutine()
            {
                // The signature comes from loopColumnList, ending in a trailing comma and space
                // that TrimEnd strips before ")" is added. With no loops the result is the sub
                // name followed by "()", since TrimEnd removes only commas and spaces. With one
                // Double loop column it ends in "As Double)".
                var subSignature = loopColumnList.Aggregate($"{mainSubName}(", (current, column) => $"{current}{column.Name.ColumnNameToVariableName()} As {column.DataType.ToType()}, ").TrimEnd(',', ' ') + ")";

                scriptBuilder.Subroutines.AppendLine();
                scriptBuilder.Subroutines.AppendLine($"Sub {subSignature}");
                scriptBuilder.Indent();

                // Sections run in this order because later ones read variables the earlier ones
                // assign. Tabs and charts come first, then the calculator setup, stream setup and
                // read loop. Smoothing, histogram and statistics then work on the finished stream
                // set.
                BuildDataTabSubSection();
                scriptBuilder.Subroutines.AppendLine();

                BuildTimeDomainChartSubSection();
                scriptBuilder.Subroutines.AppendLine();

                BuildFrequencyDomainChartSubSection();
                scriptBuilder.Subroutines.AppendLine();

                BuildHistogramChartSubSection();
                scriptBuilder.Subroutines.AppendLine();

                BuildCalculatorSection();
                scriptBuilder.Subroutines.AppendLine();

                BuildConfigureStreamSection();

                BuildRunMeasurementLoopSection();
                scriptBuilder.Subroutines.AppendLine();

                BuildSmoothSection();
                scriptBuilder.Subroutines.AppendLine();

                BuildHistogramSection();
                scriptBuilder.Subroutines.AppendLine();

                BuildStatisticsSection();

                void BuildRestoreRangeSection()
                {
                    string line;

                    // Restores the range first and auto-range second, the reverse of the save
                    // order. The branch again follows the driver type and its LastMeasureFunction
                    // at build time, matching BuildSaveRangeSection.
                    switch (SelectedInstrument.Device)
                    {
                        case M81SourceMeasureUnitDriver sourceMeasureUnitDriver:
                            switch (sourceMeasureUnitDriver.LastMeasureFunction)
                            {
                                case MCSPlatformCommon.Drivers.MeasureFunction.Voltage:
                                    line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.VoltageMeasureRange)} = {globalManualRangeSaveVar.Name}";
                                    break;
                                case MCSPlatformCommon.Drivers.MeasureFunction.Current:
                                    line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.CurrentMeasureRange)} = {globalManualRangeSaveVar.Name}";
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }

                            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                            line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureAutoRangeEnabled)} = {globalAutoRangeEnabledSaveVar.Name}";
                            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                            break;
                        case M81BncAdapterVoltageMeasureDriver _:
                            break;
                        case IM81CurrentMeasureDriver _:
                            line = $"{InstrumentName}.{nameof(IM81CurrentMeasureDriver.Range)} = {globalManualRangeSaveVar.Name}";
                            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                            line = $"{InstrumentName}.{nameof(IM81CurrentMeasureDriver.AutoRangeEnabled)} = {globalAutoRangeEnabledSaveVar.Name}";
                            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                            break;
                        case IM81VoltageMeasureDriver _:
                            line = $"{InstrumentName}.{nameof(IM81VoltageMeasureDriver.Range)} = {globalManualRangeSaveVar.Name}";
                            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                            line = $"{InstrumentName}.{nameof(IM81VoltageMeasureDriver.AutoRangeEnabled)} = {globalAutoRangeEnabledSaveVar.Name}";
                            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                            break;
                    }
                }

                void BuildRestorationSection()
                {
                    scriptBuilder.Subroutines.AppendLine();

                    // Mirrors BuildSaveSection case for case, writing each saved global back to
                    // the property it was read from. A case added to one must also be added to the
                    // other and to the declarations at the top of BuildScript.
                    switch (EffectiveFilters)
                    {
                        case Filters.Auto when EffectiveDataCollectionMode == DataCollectionMode.DC:
                            var line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureMode)} = {globalMeasurementModeSaveVar.Name}";
                            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                            line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureFunction)} = {globalMeasurementFunctionSaveVar.Name}";
                            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                            BuildRestoreRangeSection();

                            line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.AveragingTime)} = {globalAveragingTimeSaveVar.Name}";
                            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                            break;
                        case Filters.Off:
                            switch (EffectiveDataCollectionMode)
                            {
                                case DataCollectionMode.DC:
                                    line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureMode)} = {globalMeasurementModeSaveVar.Name}";
                                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                    line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureFunction)} = {globalMeasurementFunctionSaveVar.Name}";
                                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                    BuildRestoreRangeSection();

                                    line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.AveragingTime)} = {globalAveragingTimeSaveVar.Name}";
                                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                    line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.FilterEnabled)} = {globalFilterEnabledSaveVar.Name}";
                                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                                    break;
                                case DataCollectionMode.LockInX:
                                case DataCollectionMode.LockInY:
                                    line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureMode)} = {globalMeasurementModeSaveVar.Name}";
                                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                    line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureFunction)} = {globalMeasurementFunctionSaveVar.Name}";
                                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                    BuildRestoreRangeSection();

                                    line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.FilterEnabled)} = {globalFilterEnabledSaveVar.Name}";
                                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                    line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.LockInHighpassDigitalFilterEnabled)} = {globalLockInHighpassDigitalFilterEnabledSaveVar.Name}";
                                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                    line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.LockInAveragingFilterEnabled)} = {globalLockInAveragingFilterEnabledSaveVar.Name}";
                                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                                    line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.LockInLowPassFilterEnabled)} = {globalLockInLowpassEnabledSaveVar.Name}";
                                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }
                            break;
                        case Filters.Auto:
                        case Filters.UserDefined:
                            break;
                        default:
                            throw new InvalidOperationException("Invalid filter setting.");
                    }
                }


                // Restoration runs after statistics, at the end of the main subroutine. The
                // instrument returns to its saved state only once all results are computed.
                BuildRestorationSection();
                scriptBuilder.Subroutines.AppendLine();
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("Script.UpdateStatusBar(\"Signal analysis:  Measurement complete.\")", (int)scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("End Sub", (int)scriptBuilder.CurrentIndent));
            }

            void BuildTransformFunctionSubroutine()
            {
                scriptBuilder.Subroutines.AppendLine();

                var line = $"Function {transformFunctionName}(value As Double) As Double";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();

                // The generated function divides by the effective gain, so with a gain of 100 a
                // value of 5 becomes 0.05. Invariant formatting keeps a dot in the gain literal.
                line = FormattableString.Invariant($"Return value / {EffectiveExternalPreAmpGain}");
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));

                scriptBuilder.UnIndent();
                line = "End Function";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, (int)scriptBuilder.CurrentIndent));
            }


            void BuildTransformScale()
            {
                // A gain of 1 needs no function, and CreateStream is then built without the
                // AddressOf argument.
                if (EffectiveExternalPreAmpGain.AreEqual(1))
                {
                    return;
                }

                BuildTransformFunctionSubroutine();
            }


            // The main subroutine text is appended first. Its call is then assembled into the
            // node's place in main, and the ApplyGain function, when needed, is appended after
            // both.
            BuildMainSubroutine();

            var mainCall = NodeExtensions.AssembleSubCall(this, scriptBuilder, mainSubName);
            NodeExtensions.AssembleNodeCode(this, scriptBuilder, mainCall);

            BuildTransformScale();
        }


        /// <summary>
        /// Equals the other object.
        /// </summary>
        /// <param name="other">The other object.</param>
        /// <returns>True or false indicating whether this object equals the other object.</returns>
        public override bool Equals(Node other)
        {
            // Checks base equality and type here, then hands off to the typed overload. That
            // overload checks base equality again before comparing every setting.
            if (other == null || base.Equals(other) == false)
            {
                return false;
            }

            if (!(other is M81SignalAnalysisNode node))
            {
                return false;
            }

            var theyAreEqual = Equals(node);

            return theyAreEqual;
        }

        /// <summary>
        /// Equals the other M81SignalAnalysisNode.
        /// </summary>
        /// <param name="other">The other M81SignalAnalysisNode.</param>
        /// <returns>True or false indicating whether the M81SignalAnalysisNode's should be considered equal.</returns>
        public bool Equals(M81SignalAnalysisNode other)
        {
            if (other == null || base.Equals(other) == false)
            {
                return false;
            }

            // Compares stored values, not effective ones. Two nodes that behave alike under a
            // Default setting type still differ if their hidden user values differ. Unlike
            // IsDefault, the measure function and both ranges are included. Doubles and nullable
            // ranges go through AreEqual.
            var stuffIsTheSame = other.AcquisitionType == AcquisitionType &&
                                 other.MinimumFrequencyInHz.AreEqual(MinimumFrequencyInHz) &&
                                 other.MaximumFrequencyInHz.AreEqual(MaximumFrequencyInHz) &&
                                 other.StepFrequencyInHz.AreEqual(StepFrequencyInHz) &&
                                 other.FourierTransformAverages == FourierTransformAverages &&
                                 other.SamplingTimeInSeconds.AreEqual(SamplingTimeInSeconds) &&
                                 other.MeasurementTimeInSeconds.AreEqual(MeasurementTimeInSeconds) &&
                                 other.FourierTransformSegments == FourierTransformSegments &&
                                 other.SignalProcessingSettingType == SignalProcessingSettingType &&
                                 other.SmoothData == SmoothData &&
                                 other.MovingAverage == MovingAverage &&
                                 other.FourierTransformWindow == FourierTransformWindow &&
                                 other.FourierTransformScaling == FourierTransformScaling &&
                                 other.FourierTransformXAxisScale == FourierTransformXAxisScale &&
                                 other.FourierTransformYAxisScale == FourierTransformYAxisScale &&
                                 other.DetrendData == DetrendData &&
                                 other.BucketGeneration == BucketGeneration &&
                                 other.BucketCount == BucketCount &&
                                 other.DisplayStandardDeviation == DisplayStandardDeviation &&
                                 other.DisplayAverage == DisplayAverage &&
                                 other.DisplayMedian == DisplayMedian &&
                                 other.DisplayPeakToPeak == DisplayPeakToPeak &&
                                 other.SignalCollectionSettingType == SignalCollectionSettingType &&
                                 other.DataCollectionMode == DataCollectionMode &&
                                 other.Filters == Filters &&
                                 other.OtherSettingsSettingType == OtherSettingsSettingType &&
                                 other.ExternalPreAmpGain.AreEqual(ExternalPreAmpGain) &&
                                 other.SignalUnits == SignalUnits &&
                                 other.MeasureFunction == MeasureFunction &&
                                 other.CurrentRange.AreEqual(CurrentRange) &&
                                 other.VoltageRange.AreEqual(VoltageRange);

            return stuffIsTheSame;
        }

        /// <summary>
        /// Clears this node's results.
        /// </summary>
        public override void ClearResults()
        {
            base.ClearResults();

            InitializeDataAcquisitionResult();

            ResultsTabManager.ClearTabs();
        }

        /// <summary>
        /// Custom logic for the node paste event.
        /// </summary>
        public void OnNodePaste()
        {
            UpdateMeasurementResultsMetadata();
        }

        /// <summary>
        /// Builds measurement results metadata for all variables which are being generated and declared to store measurement results.
        /// </summary>
        /// <param name="metadataBuilder">An instance of <see cref="IMeasurementResultsMetadataBuilder"/>.</param>
        public override void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            void BuildMetadataForStreamResults()
            {
                // Besides adding metadata, this stores streamItemsColumns and
                // streamResultsMetadata on the node. BuildScript's sections index those fields, so
                // they reflect the settings as of the last call here.
                var resultsVarName = GetStreamMeasurementResultsVariableName();
                var resultsName = $"Signal Analysis Stream {CurrentAddress}";
                var dataItems = BuildStreamDataItems();
                streamItemsColumns = BuildStreamDataColumnInfoList(dataItems).ToList();
                streamResultsMetadata = this.GetMeasurementResultsMetadata(ScriptFriendlyAddress, resultsName, resultsVarName, metadataBuilder.Loops, streamItemsColumns.ToArray());
                metadataBuilder.AddMetadata(streamResultsMetadata);
            }


            void BuildMetadataForHistogram()
            {
                var resultsVarName = GetHistogramMeasurementResultsVariableName();
                var resultsName = $"Signal Analysis Histogram {CurrentAddress}";
                // Column order here is the order in which AddRow fills the histogram set in
                // BuildHistogramSection: Min, Median, Max, Count.
                var minColInfo = new ColumnInfo(Id, "Min", DataType.Double);
                var medianColInfo = new ColumnInfo(Id, "Median", DataType.Double);
                var maxColInfo = new ColumnInfo(Id, "Max", DataType.Double);
                var countColInfo = new ColumnInfo(Id, "Count", DataType.Integer);
                var measurementResults = this.GetMeasurementResultsMetadata(ScriptFriendlyAddress, resultsName, resultsVarName, metadataBuilder.Loops, minColInfo, medianColInfo, maxColInfo, countColInfo);
                metadataBuilder.AddMetadata(measurementResults);
            }


            void BuildMetadataForFourierTransform()
            {
                var resultsVarName = GetFourierTransformMeasurementResultsVariableName();
                var resultsName = $"Signal Analysis FFT {CurrentAddress}";
                var relativeTimeColInfo = new ColumnInfo(Id, "Frequency", DataType.Double, "Frequency (Hz)");
                // Both the Magnitude and Density columns are always defined, with unit labels such
                // as " (V)" and " (V/√Hz)" when units are set. The frequency chart picks one of
                // them by the effective scaling.
                var magnitudeColInfo = new ColumnInfo(Id, MagnitudeColName, DataType.Double, $"{MagnitudeColHeader}{GetSignalUnitsLabelString()}");
                var magnitudeDensityColInfo = new ColumnInfo(Id, DensityColName, DataType.Double, $"{DensityColHeader}{GetSpectralDensityUnitsLabelString()}");
                var measurementResults = this.GetMeasurementResultsMetadata(ScriptFriendlyAddress, resultsName, resultsVarName, metadataBuilder.Loops, relativeTimeColInfo, magnitudeColInfo, magnitudeDensityColInfo);
                metadataBuilder.AddMetadata(measurementResults);
            }


            // All three result sets are added on every call, in stream, histogram, FFT order.
            BuildMetadataForStreamResults();
            BuildMetadataForHistogram();
            BuildMetadataForFourierTransform();
        }

        /// <summary>
        /// Provides a way for derived classes to override the copy method.
        /// </summary>
        /// <param name="copy">The deep copy.</param>
        protected override void CopyHelper(Node copy)
        {
            // After the base copy, SelectedInstrument is assigned on the copy. The cast expects a
            // node of this type. Assigning through the setter rebuilds the copy's DeviceMetadata
            // and resolves its host again.
            base.CopyHelper(copy);

            ((M81SignalAnalysisNode)copy).SelectedInstrument = SelectedInstrument;
        }

        /// <summary>
        /// Validates this instance.
        /// </summary>
        /// <returns>A <see cref="ValidationResult"/> from validating this instance.</returns>
        protected override ValidationResult Validate()
        {
            // The validator is created on first use and reused for every later validation of this
            // node.
            validator ??= new M81SignalAnalysisNodeValidator();
            return validator.Validate(this);
        }

        /// <summary>
        /// Updates measurement results metadata.
        /// </summary>
        private void UpdateMeasurementResultsMetadata()
        {
        }

        /// <summary>
        /// Builds a list of <see cref="StreamDataItem"/> containing items to be streamed.
        /// </summary>
        /// <returns>A list of <see cref="StreamDataItem"/>.</returns>
        private List<StreamDataItem> BuildStreamDataItems()
        {
            var streamDataItems = new List<StreamDataItem>();

            // With no instrument the list is empty, and the stream metadata then has only the
            // Relative Time column.
            if (SelectedInstrument is null)
            {
                return streamDataItems;
            }

            // Repeats EffectiveDataCollectionMode inline: the default mode applies whenever the
            // signal-collection setting type is Default.
            var dataCollectionModeValue = SignalCollectionSettingType == SettingType.Default ? DataCollectionModeDefault : DataCollectionMode;
            string mnemonic, caption;

            switch (dataCollectionModeValue)
            {
                case DataCollectionMode.DC:
                    // Each mode gives one data item with its own mnemonic and a caption carrying
                    // the units label, for example "DC Measurement (V)".
                    mnemonic = "MDC";
                    caption = $"DC Measurement{GetSignalUnitsLabelString()}";
                    break;
                case DataCollectionMode.LockInX:
                    mnemonic = "MX";
                    caption = $"LIA-X Measurement{GetSignalUnitsLabelString()}";
                    break;
                case DataCollectionMode.LockInY:
                    mnemonic = "MY";
                    caption = $"LIA-Y Measurement{GetSignalUnitsLabelString()}";
                    break;
                default: throw new InvalidOperationException("Invalid data collection mode.");
            }

            // The item carries the module's measure channel on the host. ToStreamDataItem turns it
            // into the stream item whose column becomes index 1 of the stream columns.
            var streamDataItem = new M81SynchronousMeasurementParameter
            {
                Channel = GetMeasureChannel(SelectedInstrument),
                Mnemonic = mnemonic,
                Caption = caption
            }.ToStreamDataItem();
            streamDataItems.Add(streamDataItem);

            return streamDataItems;
        }

        /// <summary>
        /// Resolves the host device given the current measure module.
        /// </summary>
        /// <param name="measureModule">The measure module.</param>
        /// <returns>The host device <see cref="DeviceInfo"/>.</returns>
        private DeviceInfo ResolveHostDevice(DeviceInfo measureModule)
        {
            if (measureModule is null)
            {
                return null;
            }

            // The cast expects hosted interface settings; another settings type throws
            // InvalidCastException. The host is found by matching the device name against the
            // active configuration. Null comes back when there is no configuration, no device list
            // or no match.
            var hostedSettings = (M81HostedSettings)measureModule.DeviceSettings.CurrentInterfaceSettings;

            return systemConfigurationDataService.ActiveConfiguration?.Devices?.FirstOrDefault(d => d.Device.Name == hostedSettings.HostDeviceName);
        }

        /// <summary>
        /// Gets the measure channel associated with the measure instrument in the given position in the M81 host.
        /// </summary>
        /// <param name="measureModule">The measure module for which to get the measure channel.</param>
        /// <returns>The M81 mainframe's measure channel corresponding to the measure module in the given positon.</returns>
        private string GetMeasureChannel(DeviceInfo measureModule)
        {
            var hostedSettings = (M81HostedSettings)measureModule.DeviceSettings.CurrentInterfaceSettings;

            // The hosted channel number is prefixed with M, so channel 2 gives M2.
            return $"M{hostedSettings.Channel}";
        }

        /// <summary>
        /// Builds a list of <see cref="ColumnInfo"/> given a list of <see cref="StreamDataItem"/>.
        /// </summary>
        /// <param name="streamDataItems">A list of <see cref="StreamDataItem"/>.</param>
        /// <returns>A list of <see cref="ColumnInfo"/> built from the specified list of <see cref="StreamDataItem"/>.</returns>
        private IEnumerable<ColumnInfo> BuildStreamDataColumnInfoList(IEnumerable<StreamDataItem> streamDataItems)
        {
            // Relative Time is always first, and the data item columns follow in order; script
            // building relies on this for indices 0 and 1. A null caption falls back to the column
            // name.
            var result = new List<ColumnInfo>
            {
                new ColumnInfo(this.Id, "Relative Time", DataType.Double, "Relative Time (s)")
            };
            result.AddRange(streamDataItems.Select(sdi => new ColumnInfo(this.Id, sdi.ColumnName, sdi.DataItemDataType, sdi.Caption?.ToVb() ?? sdi.ColumnName)));

            return result;
        }

        /// <summary>
        /// Sets the default units based on the measure function.
        /// </summary>
        private void SetDefaultUnits()
        {
            // Only voltage, current and null are handled, and any other function throws. Only the
            // unit default changes here; SignalUnits keeps whatever it holds.
            switch (MeasureFunction)
            {
                case MCSPlatformCommon.Drivers.MeasureFunction.Voltage:
                    SignalUnitsDefault = "V";
                    break;
                case MCSPlatformCommon.Drivers.MeasureFunction.Current:
                    SignalUnitsDefault = "A";
                    break;
                case null:
                    SignalUnitsDefault = string.Empty;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Sets the default values.
        /// </summary>
        private void SetDefaultValues()
        {
            // Defaults are filled in before they are applied, because ApplyDefaultValues reads
            // every one of them.
            void InitializeDefaultValues()
            {
                AcquisitionTypeDefault = AcquisitionType.FrequencyBased;
                MinimumFrequencyInHzDefault = 1;
                MaximumFrequencyInHzDefault = 500;
                StepFrequencyInHzDefault = 1;
                FourierTransformAveragesDefault = 10;
                // The default sampling time equals MeasurementTimeInSecondsMin, 0.001 s, which is
                // 1 / (2 × 500) for the 500 Hz default maximum. The 10 s default measurement time
                // is 10 averages over the 1 Hz minimum and step, so the defaults agree with both
                // recalculations.
                SamplingTimeInSecondsDefault = MeasurementTimeInSecondsMin;
                MeasurementTimeInSecondsDefault = 10;
                // Default segments equal default averages, since both recalculation methods keep
                // the two equal.
                FourierTransformSegmentsDefault = FourierTransformAveragesDefault;
                SignalProcessingSettingTypeDefault = SettingType.Default;
                SmoothDataDefault = true;
                MovingAverageDefault = 10;
                FourierTransformWindowDefault = FourierTransformWindow.Hann;
                FourierTransformScalingDefault = FourierTransformScaling.Density;
                FourierTransformXAxisScaleDefault = XAxisScale.Linear;
                FourierTransformYAxisScaleDefault = YAxisScale.Log10;
                DetrendDataDefault = true;
                BucketGenerationDefault = BucketGeneration.Auto;
                BucketCountDefault = 10;
                DisplayStandardDeviationDefault = true;
                DisplayAverageDefault = true;
                DisplayMedianDefault = true;
                DisplayPeakToPeakDefault = true;
                SignalCollectionSettingTypeDefault = SettingType.Default;
                DataCollectionModeDefault = DataCollectionMode.DC;
                FiltersDefault = Filters.Auto;
                OtherSettingsSettingTypeDefault = SettingType.Default;
                ExternalPreAmpGainDefault = 1;
                MeasureFunctionDefault = MCSPlatformCommon.Drivers.MeasureFunction.Voltage;
                CurrentRangeDefault = 0.1;
                VoltageRangeDefault = 10;
            }

            void ApplyDefaultValues()
            {
                // Each assignment runs its setter, so linked settings recalculate along the way.
                // On a new instance EffectiveSamplingTimeInSeconds is still zero, so
                // UpdateEffectiveSignalAnalysisSettings returns at every recalculation until the
                // two effective values are written directly below.
                AcquisitionType = AcquisitionTypeDefault;
                MinimumFrequencyInHz = MinimumFrequencyInHzDefault;
                // When the minimum frequency was assigned above, the maximum was still zero, so
                // recalculation was skipped. From this assignment on, sampling time becomes 0.001
                // s. The averages assignment then yields 10 segments and a 10 s measurement time.
                MaximumFrequencyInHz = MaximumFrequencyInHzDefault;
                StepFrequencyInHz = StepFrequencyInHzDefault;
                FourierTransformAverages = FourierTransformAveragesDefault;
                SamplingTimeInSeconds = SamplingTimeInSecondsDefault;
                MeasurementTimeInSeconds = MeasurementTimeInSecondsDefault;
                FourierTransformSegments = FourierTransformSegmentsDefault;
                // The effective values are written directly, without rounding, because the zero
                // guard blocked every earlier attempt. From now on, recalculations update them
                // through GetClosestValidSampleTime.
                EffectiveMaximumFrequencyInHz = MaximumFrequencyInHzDefault;
                EffectiveSamplingTimeInSeconds = SamplingTimeInSecondsDefault;
                SignalProcessingSettingType = SignalProcessingSettingTypeDefault;
                SmoothData = SmoothDataDefault;
                MovingAverage = MovingAverageDefault;
                FourierTransformWindow = FourierTransformWindowDefault;
                FourierTransformScaling = FourierTransformScalingDefault;
                FourierTransformXAxisScale = FourierTransformXAxisScaleDefault;
                FourierTransformYAxisScale = FourierTransformYAxisScaleDefault;
                DetrendData = DetrendDataDefault;
                BucketGeneration = BucketGenerationDefault;
                BucketCount = BucketCountDefault;
                DisplayStandardDeviation = DisplayStandardDeviationDefault;
                DisplayAverage = DisplayAverageDefault;
                DisplayMedian = DisplayMedianDefault;
                DisplayPeakToPeak = DisplayPeakToPeakDefault;
                SignalCollectionSettingType = SignalCollectionSettingTypeDefault;
                DataCollectionMode = DataCollectionModeDefault;
                Filters = FiltersDefault;
                OtherSettingsSettingType = OtherSettingsSettingTypeDefault;
                ExternalPreAmpGain = ExternalPreAmpGainDefault;
                // SignalUnits is not assigned in this list, so on a new node it is still null. The
                // MeasureFunction setter then fills it from the default function.
                MeasureFunction = MeasureFunctionDefault;
                CurrentRange = CurrentRangeDefault;
                VoltageRange = VoltageRangeDefault;
            }

            InitializeDefaultValues();
            ApplyDefaultValues();
        }

        /// <summary>
        /// Calculates the number of rows that will be returned from the streaming operation.
        /// </summary>
        /// <returns>The number of rows that will be returned from the streaming operation.</returns>
        private int CalculateNumberOfRows()
        {
            // Uses the raw measurement time over the effective, rounded sampling time. Math.Round
            // rounds halves to even by default. For example, 10 s / 0.0012 s = 8333.3, giving 8333
            // rows.
            return (int)Math.Round(MeasurementTimeInSeconds / EffectiveSamplingTimeInSeconds);
        }

        /// <summary>
        /// Updates time-based settings from the current frequency-based settings.
        /// </summary>
        private void UpdateTimeBasedSettings()
        {
            // Only frequency-based mode derives time settings, and a zero maximum frequency would
            // divide by zero in the next step.
            if (AcquisitionType != AcquisitionType.FrequencyBased)
            {
                return;
            }

            if (MaximumFrequencyInHz.AreEqual(0))
            {
                return;
            }

            // Sampling time is 1 / (2 × maximum frequency): 2000 Hz gives 0.00025 s, which the
            // effective update rounds to 0.0002 s, that is 2500 Hz. Segments then copy the
            // averages. Measurement time is averages over the smaller of minimum frequency and
            // step: 20 averages, a 2 Hz minimum and a 0.5 Hz step give 40 s.
            SamplingTimeInSeconds = 1 / (2 * MaximumFrequencyInHz);
            UpdateEffectiveSignalAnalysisSettings();
            FourierTransformSegments = FourierTransformAverages;
            MeasurementTimeInSeconds = FourierTransformAverages / Math.Min(MinimumFrequencyInHz, StepFrequencyInHz);
        }

        /// <summary>
        /// Updates frequency-based settings from the current time-based settings.
        /// </summary>
        private void UpdateFrequencyBasedSettings()
        {
            // Only time-based mode derives frequency settings. A zero measurement time or sampling
            // time would divide by zero below, so either one returns.
            if (AcquisitionType != AcquisitionType.TimeBased)
            {
                return;
            }

            if (MeasurementTimeInSeconds.AreEqual(0))
            {
                return;
            }

            if (SamplingTimeInSeconds.AreEqual(0))
            {
                return;
            }

            // Minimum frequency and step are both segments over measurement time, and maximum
            // frequency is 1 / (2 × sampling time). For example, 10 segments, 20 s and 0.0005 s
            // give 0.5 Hz, 0.5 Hz and 1000 Hz. The explicit step assignment overrides the 100 Hz
            // cap that the minimum-frequency setter applied.
            MinimumFrequencyInHz = FourierTransformSegments / MeasurementTimeInSeconds;
            MaximumFrequencyInHz = 1 / (2 * SamplingTimeInSeconds);
            UpdateEffectiveSignalAnalysisSettings();
            StepFrequencyInHz = FourierTransformSegments / MeasurementTimeInSeconds;
            FourierTransformAverages = FourierTransformSegments;
        }

        /// <summary>
        /// Updates the effective sampling time and effective maximum frequency.
        /// </summary>
        private void UpdateEffectiveSignalAnalysisSettings()
        {
            // A zero effective sampling time means ApplyDefaultValues has not yet seeded it, so
            // nothing is recomputed from that state.
            if (EffectiveSamplingTimeInSeconds.AreEqual(0))
            {
                return;
            }

            // The effective maximum frequency follows the rounded time, not the requested one, so
            // it can differ from MaximumFrequencyInHz.
            EffectiveSamplingTimeInSeconds = GetClosestValidSampleTime(SamplingTimeInSeconds);
            EffectiveMaximumFrequencyInHz = 1 / (2 * EffectiveSamplingTimeInSeconds);
        }

        /// <summary>
        /// Gets the closest valid sampling time for the given value.
        /// </summary>
        /// <param name="value">The value for which to get the closest valid sampling time value.</param>
        /// <returns>The closest valid sampling time for the given value.</returns>
        private double GetClosestValidSampleTime(double value)
        {
            // Rounds to the nearest multiple of SamplingTimeInSecondsMin, 0.0002 s. A remainder
            // under 0.0001, half the step, rounds down; otherwise it rounds up. For 0.00025 the
            // remainder 0.00005 gives 0.0002, and for 0.00035 the remainder 0.00015 gives 0.0004.
            // The % operator gives a floating-point remainder, so a value that looks like an exact
            // multiple can still leave a small remainder.
            var remainder = value % SamplingTimeInSecondsMin;

            if (remainder == 0)
            {
                return value;
            }

            if (remainder < 0.0001)
            {
                return value - remainder;
            }

            return value + (SamplingTimeInSecondsMin - remainder);
        }

        /// <summary>
        /// Gets the stream measurement results variable name.
        /// </summary>
        /// <returns>A string of the variable name.</returns>
        private string GetStreamMeasurementResultsVariableName()
        {
            // Every result and save variable name ends with ScriptFriendlyAddress, so names from
            // different nodes do not collide. The result-set names must match the ones BuildScript
            // looks up in the builder's metadata with First.
            return $"m81SignalAnalysisStream_{ScriptFriendlyAddress}";
        }

        /// <summary>
        /// Gets the smoothing measurement results variable name.
        /// </summary>
        /// <returns>A string of the variable name.</returns>
        private string GetSmoothingMeasurementResultsVariableName()
        {
            return $"signalAnalysisSmoothed_{ScriptFriendlyAddress}";
        }

        /// <summary>
        /// Gets the histogram results variable name.
        /// </summary>
        /// <returns>A string of the variable name.</returns>
        private string GetHistogramMeasurementResultsVariableName()
        {
            return $"signalAnalysisHistogram_{ScriptFriendlyAddress}";
        }

        /// <summary>
        /// Gets the fourier transform results variable name.
        /// </summary>
        /// <returns>A string of the variable name.</returns>
        private string GetFourierTransformMeasurementResultsVariableName()
        {
            return $"signalAnalysisFFT_{ScriptFriendlyAddress}";
        }

        /// <summary>
        /// Gets the global measurement mode save variable name.
        /// </summary>
        /// <returns>A string of the variable name.</returns>
        private string GetMeasurementModeSaveVariableName()
        {
            return $"measurementModeSave_{ScriptFriendlyAddress}";
        }

        /// <summary>
        /// Gets the global measurement function save variable name.
        /// </summary>
        /// <returns>A string of the variable name.</returns>
        private string GetMeasurementFunctionSaveVariableName()
        {
            return $"measurementFunctionSave_{ScriptFriendlyAddress}";
        }

        /// <summary>
        /// Gets the auto range enabled save variable name.
        /// </summary>
        /// <returns>A string of the variable name.</returns>
        private string GetAutoRangeEnabledSaveVariableName()
        {
            return $"autoRangeEnabledSave_{ScriptFriendlyAddress}";
        }

        /// <summary>
        /// Gets the global manual range save variable name.
        /// </summary>
        /// <returns>A string of the variable name.</returns>
        private string GetManualRangeSaveVariableName()
        {
            return $"manualRangeSave_{ScriptFriendlyAddress}";
        }

        /// <summary>
        /// Gets the global averaging time save variable name.
        /// </summary>
        /// <returns>A string of the variable name.</returns>
        private string GetAveragingTimeSaveVariableName()
        {
            return $"averagingTimeSave_{ScriptFriendlyAddress}";
        }

        /// <summary>
        /// Gets the filter enabled save variable name.
        /// </summary>
        /// <returns>A string of the variable name.</returns>
        private string GetFilterEnabledSaveVariableName()
        {
            return $"filterEnabledSave_{ScriptFriendlyAddress}";
        }

        /// <summary>
        /// Gets the lock-in highpass digital filter enabled save variable name.
        /// </summary>
        /// <returns>A string of the variable name.</returns>
        private string GetLockInHighpassDigitalFilterEnabledSaveVariableName()
        {
            return $"lockInHighpassDigitalFilterEnabledSave_{ScriptFriendlyAddress}";
        }

        /// <summary>
        /// Gets the lock-in averaging filter enabled save variable name.
        /// </summary>
        /// <returns>A string of the variable name.</returns>
        private string GetLockInAveragingFilterEnabledSaveVariableName()
        {
            return $"lockInAveragingFilterEnabledSave_{ScriptFriendlyAddress}";
        }

        /// <summary>
        /// Gets the lock-in low-pass filter enabled save variable name.
        /// </summary>
        /// <returns>A string of the variable name.</returns>
        private string GetLockInLowpassFilterEnabledSaveVariableName()
        {
            return $"lockInLowpassFilterEnabledSave_{ScriptFriendlyAddress}";
        }

        /// <summary>
        /// Gets the signal units label string.
        /// </summary>
        /// <returns>A string of the signal units label.</returns>
        private string GetSignalUnitsLabelString()
        {
            // The test reads the raw SignalUnits but prints EffectiveSignalUnits. Units "V" give "
            // (V)", and blank user units give no label even when default units are in effect.
            return string.IsNullOrWhiteSpace(SignalUnits) == false ? $" ({EffectiveSignalUnits.Trim()})" : string.Empty;
        }

        /// <summary>
        /// Gets the spectral density units label string.
        /// </summary>
        /// <returns>A string of the spectral density units label.</returns>
        private string GetSpectralDensityUnitsLabelString()
        {
            // Same test, with /√Hz appended for the density column and axis title, for example "
            // (V/√Hz)".
            return string.IsNullOrWhiteSpace(SignalUnits) == false ? $" ({EffectiveSignalUnits.Trim()}/√Hz)" : string.Empty;
        }

        /// <summary>
        /// Gets the signal units string.
        /// </summary>
        /// <returns>A string of the signal units.</returns>
        private string GetSignalUnitsString()
        {
            // Same test without parentheses. It is used after the bucket width in the histogram
            // title, for example " V".
            return string.IsNullOrWhiteSpace(SignalUnits) == false ? $" {EffectiveSignalUnits.Trim()}" : string.Empty;
        }
        #endregion

        #region deserialized methods

        /// <summary>
        /// Called when deserializing.
        /// </summary>
        /// <param name="context">The streaming context.</param>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            // Loading runs no constructor: its defaults and service come first, then the loaded values.
            SetDefaultValues();
            systemConfigurationDataService = ContainerLocator.Container.Resolve<ISystemConfigurationDataService>();

            // The flag is raised only after SetDefaultValues, so the default measure function and
            // ranges assigned there do not count as loaded. The three markers are cleared for the
            // same reason.
            isDeserializing = true;
            measureFunctionDeserialized = false;
            currentRangeDeserialized = false;
            voltageRangeDeserialized = false;
        }

        /// <summary>
        /// Called when deserialized.
        /// </summary>
        /// <param name="context">The streaming context.</param>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Loading is over, so later assignments no longer mark values as loaded.
            isDeserializing = false;

            // If the measure function wasn't deserialized, determine it from the driver.
            if (measureFunctionDeserialized == false)
            {
                // A source measure unit gets null, so BuildConfigureStreamSection writes no
                // function line for it. A current or voltage measure driver gets the matching
                // function; voltage wins if a driver matches both checks. With no instrument, the
                // default voltage from SetDefaultValues stays.
                if (SelectedInstrument?.Device is M81SourceMeasureUnitDriver)
                {
                    MeasureFunction = null;
                }
                else
                {
                    if (SelectedInstrument?.Device is IM81CurrentMeasureDriver)
                    {
                        MeasureFunction = MCSPlatformCommon.Drivers.MeasureFunction.Current;
                    }

                    if (SelectedInstrument?.Device is IM81VoltageMeasureDriver)
                    {
                        MeasureFunction = MCSPlatformCommon.Drivers.MeasureFunction.Voltage;
                    }
                }
            }

            // Ranges absent from the stored data become null instead of keeping the 0.1 and 10
            // defaults assigned during loading.
            if (currentRangeDeserialized == false)
            {
                CurrentRange = null;
            }

            if (voltageRangeDeserialized == false)
            {
                VoltageRange = null;
            }

            // Validation runs once against the final loaded state.
            ValidateModel();
        }
        #endregion
    }
}
