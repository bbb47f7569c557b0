/*
 * Backs the editor for an M81 signal analysis step by exposing the step model's acquisition,
 * Fourier transform, filter and measure settings as bindable Selected properties, plus the choice
 * lists offered for them. The constructor fills the fixed lists. SetModel wires the results tab
 * manager into this view model's region manager, subscribes to Model property changes, builds the
 * instrument-dependent measure function and range lists, validates the node and loads the results
 * tabs. Later instrument changes rebuild the function and voltage-range lists, and function
 * changes refresh which range list is visible.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.Measures;
using PrisaDex.MeasurementSteps.Enums;
using PrisaDex.ResultsDisplay.Charts;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.PrismExtensions;
using PrisaDex.Sources;
using MCSPlatformCommon.Drivers;
using SciChart.Charting.Common.Extensions;
using Prism.Regions;
using PrisaDex.MCSPlatform.Interfaces;

namespace PrisaDex.MeasurementSteps.ViewModels
{
    public class M81SignalAnalysisNodeViewModel : ProfileNodeViewModelBase<M81SignalAnalysisNode>,
        ICreateRegionManagerScope
    {
        private const string HelpContextString = "M81SignalAnalysisMeasurementStep.html";

        public M81SignalAnalysisNodeViewModel(IHelpService helpService) : base(helpService)
        {
            IsEnabled = true;
            // This runs before any model is set, so only lists that do not depend on Model or the
            // instrument are built here.
            PopulateComboBoxCollections();
        }
        
        #region ICreateRegionManager

        /// <summary>
        /// Returns true for ICreateRegionManagerScope; SetModel relies on this view model's
        /// RegionManager holding a NodeWorkspaceRegion.
        /// </summary>
        public bool CreateRegionManagerScope => true;

        #endregion

        #region Properties
        
        /// <summary>
        /// Set only in SetModel; ResultsVisible, UnMapNodeEvents and the results-tab code all read
        /// it, so they need SetModel to have run first.
        /// </summary>
        public M81SignalAnalysisNode Node { get; private set; }
        
        /// <summary>
        /// Re-raised only when the tab collection reports an Add or Reset event.
        /// </summary>
        public bool ResultsVisible => Node.ResultsTabCollection.Count > 0;
        
        public Type DeviceFilterType => typeof(IM81MeasureDriverBase);
        
        public override string HelpContext => HelpContextString;
        
        /// <summary>
        /// Each Selected property below reads and writes the matching Model field directly and
        /// raises a change only for its own name; unlike SelectedMeasureFunction, they do not
        /// revalidate the model.
        /// </summary>
        public AcquisitionType SelectedAcquisitionType
        {
            get => Model.AcquisitionType;
            set
            {
                Model.AcquisitionType = value;
                RaisePropertyChanged(nameof(SelectedAcquisitionType));
            }
        }
        
        public SettingType SelectedSignalProcessingSettingType
        {
            get => Model.SignalProcessingSettingType;
            set
            {
                Model.SignalProcessingSettingType = value;
                RaisePropertyChanged(nameof(SelectedSignalProcessingSettingType));
            }
        }
        
        public SettingType SelectedSignalCollectionSettingType
        {
            get => Model.SignalCollectionSettingType;
            set
            {
                Model.SignalCollectionSettingType = value;
                RaisePropertyChanged(nameof(SelectedSignalCollectionSettingType));
            }
        }
        
        public SettingType SelectedOtherSettingsSettingType
        {
            get => Model.OtherSettingsSettingType;
            set
            {
                Model.OtherSettingsSettingType = value;
                RaisePropertyChanged(nameof(SelectedOtherSettingsSettingType));
            }
        }
        
        public FourierTransformWindow SelectedFourierTransformWindow
        {
            get => Model.FourierTransformWindow;
            set
            {
                Model.FourierTransformWindow = value;
                RaisePropertyChanged(nameof(SelectedFourierTransformWindow));
            }
        }

        public FourierTransformScaling SelectedFourierTransformScaling
        {
            get => Model.FourierTransformScaling;
            set
            {
                Model.FourierTransformScaling = value;
                RaisePropertyChanged(nameof(SelectedFourierTransformScaling));
            }
        }

        public XAxisScale SelectedFourierTransformXAxisScale
        {
            get => Model.FourierTransformXAxisScale;
            set
            {
                Model.FourierTransformXAxisScale = value;
                RaisePropertyChanged(nameof(SelectedFourierTransformXAxisScale));
            }
        }

        public YAxisScale SelectedFourierTransformYAxisScale
        {
            get => Model.FourierTransformYAxisScale;
            set
            {
                Model.FourierTransformYAxisScale = value;
                RaisePropertyChanged(nameof(SelectedFourierTransformYAxisScale));
            }
        }
        
        public BucketGeneration SelectedBucketGeneration
        {
            get => Model.BucketGeneration;
            set
            {
                Model.BucketGeneration = value;
                RaisePropertyChanged(nameof(SelectedBucketGeneration));
            }
        }
        
        public DataCollectionMode DataCollectionMode
        {
            get => Model.DataCollectionMode;
            set
            {
                Model.DataCollectionMode = value;
                RaisePropertyChanged(nameof(DataCollectionMode));
            }
        }
        
        public Filters SelectedFilters
        {
            get => Model.Filters;
            set
            {
                Model.Filters = value;
                RaisePropertyChanged(nameof(SelectedFilters));
            }
        }

        /// <summary>
        /// Besides storing the value, this revalidates Model before notifying; CurrentRangeVisible
        /// and VoltageRangeVisible are refreshed from Model_PropertyChanged when Model reports a
        /// MeasureFunction change.
        /// </summary>
        public MeasureFunction? SelectedMeasureFunction
        {
            get => Model.MeasureFunction;
            set
            {
                Model.MeasureFunction = value;
                Model.ValidateModel();
                RaisePropertyChanged(nameof(SelectedMeasureFunction));
            }
        }
        
        /// <summary>
        /// A null function hides both range lists; for example, Voltage gives CurrentRangeVisible
        /// false and VoltageRangeVisible true.
        /// </summary>
        public bool CurrentRangeVisible =>
            Model.MeasureFunction.HasValue && Model.MeasureFunction == MeasureFunction.Current;
        
        public bool VoltageRangeVisible => Model.MeasureFunction.HasValue && Model.MeasureFunction == MeasureFunction.Voltage;

        /// <summary>
        /// These dictionaries map the displayed description to the enum value, so each key must be
        /// a distinct description; the fixed lists are built once in the constructor and never
        /// replaced.
        /// </summary>
        public Dictionary<string, MeasureChannel> MeasureChannelChoices { get; private set; }
        
        public Dictionary<string, AcquisitionType> AcquisitionTypeChoices { get; private set; }

        public Dictionary<string, SettingType> SettingTypeChoices { get; private set; }

        public Dictionary<string, FourierTransformWindow> FourierTransformWindowChoices { get; private set; }
        public Dictionary<string, FourierTransformScaling> FourierTransformScalingChoices { get; private set; }        
        public Dictionary<string, XAxisScale> FourierTransformXAxisScaleChoices { get; private set; }
        public Dictionary<string, YAxisScale> FourierTransformYAxisScaleChoices { get; private set; }
        
        public Dictionary<string, BucketGeneration> BucketGenerationChoices { get; private set; }
        
        public Dictionary<string, DataCollectionMode> DataCollectionModeChoices { get; private set; }
        
        public Dictionary<string, Filters> FiltersChoices { get; private set; }

        /// <summary>
        /// Rebuilt on each SetModel and on each instrument change from what the selected meter
        /// supports, with a change notification because the instance is replaced.
        /// </summary>
        public Dictionary<string, MeasureFunction> MeasureFunctionChoices { get; private set; }

        /// <summary>
        /// Pairs labels with full-scale values in base units, kept in a list so the
        /// largest-to-smallest order is shown as built; for example, "1 mA" is 0.001 A.
        /// </summary>
        public List<KeyValuePair<string, double>> CurrentRangeChoices { get; private set; }

        public List<KeyValuePair<string, double>> VoltageRangeChoices { get; private set; }
        
        /// <summary>
        /// Exposes the sampling-time resource message for the view to bind.
        /// </summary>
        public string Resources => MeasurementStepResources.SamplingTime_MustBeIntegerMultiple;
        
        #endregion

        #region Overrides

        public override string HelpTarget => "M81SourceMeasureSystemDriverModule";

        /// <summary>
        /// Order matters here. base.SetModel runs ahead of every line that reads Model, the results
        /// manager gets its region before LoadResultsTabs displays tabs, and the
        /// instrument-dependent lists exist before ValidateModel and the tab load. Each call adds
        /// handlers again, so a repeat call without UnMapNodeEvents leaves the collection handler
        /// attached twice.
        /// </summary>
        public override void SetModel(Node model)
        {
            base.SetModel(model);
            Node = (M81SignalAnalysisNode)model;
            // The indexer looks up NodeWorkspaceRegion in this view model's RegionManager, so that
            // region must already be registered there.
            Node.ResultsTabManager.ResultRegion = RegionManager.Regions["NodeWorkspaceRegion"];
            Node.ResultsTabManager.RegionManager = RegionManager;
            // A weak subscription; Model_PropertyChanged reacts to SelectedInstrument and
            // MeasureFunction changes.
            Utilities.AddWeakPropertyChangedHandler(Model, Model_PropertyChanged);
            PopulateMeasureFunctionChoices();
            PopulateCurrentRangeChoices();
            PopulateVoltageRangeChoices();
            Node.ValidateModel();
            // Runs last, so tab loading and its collection handler start only after validation.
            LoadResultsTabs();
        }

        /// <summary>
        /// Detaches the collection handler added by LoadResultsTabs; Node must be set, so this
        /// relies on SetModel having run.
        /// </summary>
        protected override void UnMapNodeEvents()
        {
            base.UnMapNodeEvents();
            Node.ResultsTabCollection.CollectionChanged -= ResultsTabCollection_CollectionChanged;
        }

        protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            navigationReturn.ReturnValue = this;
        }
        #endregion

        #region Methods

        private void LoadResultsTabs()
        {
            // Tabs are restored at the saved ResultsTabIndex; the handler is attached afterwards,
            // so changes made while loading do not go through
            // ResultsTabCollection_CollectionChanged.
            Node.ResultsTabManager.LoadAndDisplay(Node.ResultsTabCollection, Node.MeasurementResultsCollection, Node.ResultsTabIndex);
            Node.ResultsTabCollection.CollectionChanged += ResultsTabCollection_CollectionChanged;
        }
        
        /// <summary>
        /// Each local function replaces one dictionary with a fresh instance keyed by the enum
        /// value's description. Indexer initializers overwrite on a repeated key rather than
        /// throwing, so two values sharing a description would leave only one entry.
        /// </summary>
        private void PopulateComboBoxCollections()
        {
            void PopulateMeasureChannelChoices()
            {
                MeasureChannelChoices = new Dictionary<string, MeasureChannel>
                {
                    [MeasureChannel.M1.GetDescription()] = MeasureChannel.M1,
                    [MeasureChannel.M2.GetDescription()] = MeasureChannel.M2,
                    [MeasureChannel.M3.GetDescription()] = MeasureChannel.M3,
                };
            }
            
            void PopulateAcquisitionTypeChoices()
            {
                AcquisitionTypeChoices = new Dictionary<string, AcquisitionType>
                {
                    [AcquisitionType.FrequencyBased.GetDescription()] = AcquisitionType.FrequencyBased,
                    [AcquisitionType.TimeBased.GetDescription()] = AcquisitionType.TimeBased
                };
            }

            void PopulateSettingTypeChoices()
            {
                SettingTypeChoices = new Dictionary<string, SettingType>
                {
                    [SettingType.Default.GetDescription()] = SettingType.Default,
                    [SettingType.Custom.GetDescription()] = SettingType.Custom
                };
            }
            
            void PopulateFourierTransformWindowingAlgorithmChoices()
            {
                FourierTransformWindowChoices = new Dictionary<string, FourierTransformWindow>
                {
                    [FourierTransformWindow.None.GetDescription()] = FourierTransformWindow.None,
                    [FourierTransformWindow.Hann.GetDescription()] = FourierTransformWindow.Hann,
                    [FourierTransformWindow.Hamming.GetDescription()] = FourierTransformWindow.Hamming,
                    [FourierTransformWindow.BlackmanHarris.GetDescription()] = FourierTransformWindow.BlackmanHarris,
                    [FourierTransformWindow.BlackmanNuttall.GetDescription()] = FourierTransformWindow.BlackmanNuttall,
                    [FourierTransformWindow.FlatTop.GetDescription()] = FourierTransformWindow.FlatTop,
                    [FourierTransformWindow.Rectangular.GetDescription()] = FourierTransformWindow.Rectangular
                };
            }
            
            void PopulateFourierTransformScalingChoices()
            {
                FourierTransformScalingChoices = new Dictionary<string, FourierTransformScaling>
                {
                    [FourierTransformScaling.Magnitude.GetDescription()] = FourierTransformScaling.Magnitude,
                    [FourierTransformScaling.Density.GetDescription()] = FourierTransformScaling.Density
                };
            }
            
            void PopulateFourierTransformXAxisScaleChoices()
            {
                FourierTransformXAxisScaleChoices = new Dictionary<string, XAxisScale>
                {
                    [XAxisScale.Linear.GetDescription()] = XAxisScale.Linear,
                    [XAxisScale.Log10.GetDescription()] = XAxisScale.Log10
                };
            }
            
            void PopulateFourierTransformYAxisScaleChoices()
            {
                FourierTransformYAxisScaleChoices = new Dictionary<string, YAxisScale>
                {
                    [YAxisScale.Linear.GetDescription()] = YAxisScale.Linear,
                    [YAxisScale.Log10.GetDescription()] = YAxisScale.Log10
                };
            }

            void PopulateBucketGenerationChoices()
            {
                BucketGenerationChoices = new Dictionary<string, BucketGeneration>
                {
                    [BucketGeneration.Auto.GetDescription()] = BucketGeneration.Auto,
                    [BucketGeneration.Manual.GetDescription()] = BucketGeneration.Manual
                };
            }
            
            void PopulateDataCollectionModeChoices()
            {
                DataCollectionModeChoices = new Dictionary<string, DataCollectionMode>
                {
                    [DataCollectionMode.DC.GetDescription()] = DataCollectionMode.DC,
                    [DataCollectionMode.LockInX.GetDescription()] = DataCollectionMode.LockInX,
                    [DataCollectionMode.LockInY.GetDescription()] = DataCollectionMode.LockInY
                };
            }
            
            void PopulateFiltersChoices()
            {
                FiltersChoices = new Dictionary<string, Filters>
                {
                    [Filters.Auto.GetDescription()] = Filters.Auto,
                    [Filters.Off.GetDescription()] = Filters.Off,
                    [Filters.UserDefined.GetDescription()] = Filters.UserDefined
                };
            }
            
            // These calls raise no change notification; they run inside the constructor, before
            // anything outside can read the lists.
            PopulateMeasureChannelChoices();
            PopulateAcquisitionTypeChoices();
            PopulateSettingTypeChoices();
            PopulateFourierTransformWindowingAlgorithmChoices();
            PopulateFourierTransformScalingChoices();
            PopulateFourierTransformXAxisScaleChoices();
            PopulateFourierTransformYAxisScaleChoices();
            PopulateBucketGenerationChoices();
            PopulateDataCollectionModeChoices();
            PopulateFiltersChoices();
        }

        /// <summary>
        /// With no IMeter device, including a missing Model or instrument, both functions are
        /// offered and the current selection is left untouched. With a meter, only the functions it
        /// reports support for are added, and then the selection is reconciled. For example, a
        /// meter supporting only voltage yields one entry, Voltage.
        /// </summary>
        private void PopulateMeasureFunctionChoices()
        {
            void SetSelectedMeasureFunction()
            {
                // M81 drivers don't need to set this. Just let the default value remain.
                if (Model.SelectedInstrument?.Device is M81SourceMeasureUnitDriver)
                {
                    return;
                }
                
                // IndexOf finds the model's current function among the keys by its description, or
                // returns -1 when it is absent.
                var index = MeasureFunctionChoices.Keys.IndexOf(Model.MeasureFunction.GetDescription());
                
                    // A function that is still offered is kept; otherwise the first offered one is
                    // chosen, so Current on a voltage-only meter becomes Voltage. Assigning
                    // through SelectedMeasureFunction revalidates Model and notifies even when the
                    // value is unchanged.
                    SelectedMeasureFunction = index > -1
                        ? MeasureFunctionChoices[Model.MeasureFunction.GetDescription()]
                        : MeasureFunctionChoices.First().Value;
            }
            
            
            // A new dictionary is created each time, so existing bindings keep the old instance
            // until the change notification below.
            MeasureFunctionChoices = new Dictionary<string, MeasureFunction>();
            
            if (!(Model?.SelectedInstrument?.Device is IMeter meter))
            {
                // Add throws on a duplicate key, unlike the indexer initializers used for the
                // fixed lists.
                MeasureFunctionChoices.Add(MeasureFunction.Current.GetDescription(), MeasureFunction.Current);
                MeasureFunctionChoices.Add(MeasureFunction.Voltage.GetDescription(), MeasureFunction.Voltage);
                // The early return skips SetSelectedMeasureFunction, so the model keeps whatever
                // function it had.
                RaisePropertyChanged(nameof(MeasureFunctionChoices));
                return;
            }

            if (meter.SupportsCurrentMeasurements)
            {
                MeasureFunctionChoices.Add(MeasureFunction.Current.GetDescription(), MeasureFunction.Current);
            }

            if (meter.SupportsVoltageMeasurements)
            {
                MeasureFunctionChoices.Add(MeasureFunction.Voltage.GetDescription(), MeasureFunction.Voltage);
            }
            RaisePropertyChanged(nameof(MeasureFunctionChoices));

            SetSelectedMeasureFunction();
        }

        /// <summary>
        /// Nine decade steps from 100 mA down to 1 nA, independent of the instrument, and built
        /// only in SetModel.
        /// </summary>
        private void PopulateCurrentRangeChoices()
        {
            CurrentRangeChoices = new List<KeyValuePair<string, double>>
            {
                new KeyValuePair<string, double>("100 mA", 0.1),
                new KeyValuePair<string, double>("10 mA", 0.01),
                new KeyValuePair<string, double>("1 mA", 0.001),
                new KeyValuePair<string, double>("100 µA", 0.0001),
                new KeyValuePair<string, double>("10 µA", 0.00001),
                new KeyValuePair<string, double>("1 µA", 0.000001),
                new KeyValuePair<string, double>("100 nA", 0.0000001),
                new KeyValuePair<string, double>("10 nA", 0.00000001),
                new KeyValuePair<string, double>("1 nA", 0.000000001)                
            };
        }

        /// <summary>
        /// Values are full-scale volts. The BNC adapter offers only the 10 V range. These choices
        /// are built in SetModel and rebuilt whenever the instrument changes.
        /// </summary>
        private void PopulateVoltageRangeChoices()
        {
            // Only this driver type gets the single 10 V entry; a null instrument or a device of
            // any other type falls to the else branch.
            if (Model.SelectedInstrument?.Device is Measures.M81BncAdapterVoltageMeasureDriver)
            {
                VoltageRangeChoices = new List<KeyValuePair<string, double>>
                {
                    new KeyValuePair<string, double>("10 V", 10)
                };
            }
            else
            {
                // Four decade ranges, from 10 V down to 10 mV.
                VoltageRangeChoices = new List<KeyValuePair<string, double>>
                {
                    new KeyValuePair<string, double>("10 V", 10),              
                    new KeyValuePair<string, double>("1 V", 1),
                    new KeyValuePair<string, double>("100 mV", 0.1),
                    new KeyValuePair<string, double>("10 mV", 0.01)                
                };                
            }

        }
        
        #endregion
        
        #region Event Handlers
        
        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Model.SelectedInstrument))
            {
                // The function and voltage-range lists follow an instrument change; the current-range
                // list keeps what it had in SetModel.
                PopulateMeasureFunctionChoices();
                PopulateVoltageRangeChoices();
                // PopulateVoltageRangeChoices replaces the list without notifying, so the
                // notification is raised here; PopulateMeasureFunctionChoices notifies for its own
                // list.
                RaisePropertyChanged(nameof(VoltageRangeChoices));
            }

            // Only the visibility flags change with the function; the range lists themselves stay
            // as they are.
            if (e.PropertyName == nameof(Model.MeasureFunction))
            {
                RaisePropertyChanged(nameof(CurrentRangeVisible));
                RaisePropertyChanged(nameof(VoltageRangeVisible));
            }
        }
        
        private void ResultsTabCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Reset refresh ResultsVisible; Remove, Replace and Move events do not
            // raise it.
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Reset)
            {
                RaisePropertyChanged(nameof(ResultsVisible));
            }
        }

        #endregion
    }
}
