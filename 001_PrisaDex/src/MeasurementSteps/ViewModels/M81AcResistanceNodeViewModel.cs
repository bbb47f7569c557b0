/*
 * Backs the editor for an AC resistance measurement step. It exposes the step model's settings as
 * bindable properties, supplies label-to-value dictionaries for its choice lists, and hosts the
 * step's result tabs. The constructor fills the fixed choice lists. The measure-range list needs a
 * model, so it is first built in SetModel and rebuilt whenever the model reports a new
 * SelectedMeasureModule. SetModel also connects the result-tab manager to this view model's
 * RegionManager and subscribes to the tab collection, which UnMapNodeEvents later detaches.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;

using PrisaDex.Measures;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.PrismExtensions;
using PrisaDex.MeasurementSteps.Enums;
using PrisaDex.MCSPlatform.Interfaces;
using MCSPlatformCommon.Drivers;
using Telerik.Windows.Controls;

namespace PrisaDex.MeasurementSteps.ViewModels
{
    /// <summary>
    /// View Model for M81AcResistanceView dynamic control
    /// </summary>
    public class M81AcResistanceNodeViewModel : ProfileNodeViewModelBase<M81AcResistanceNode>, ICreateRegionManagerScope
    {
        #region Constructor(s)

        /// <summary>
        /// Initializes a new instance of the <see cref="M81AcResistanceNodeViewModel"/> class.
        /// </summary>
        /// <param name="helpService">Help service instance used for navigating to the help topic.</param>
        public M81AcResistanceNodeViewModel(IHelpService helpService) :
        base(helpService)
        {
            IsEnabled = true;
            // Node is still null at this point, so the PopulateMeasureRangeChoices call made in
            // here returns at once and MeasureRangeChoices stays null until SetModel runs.
            PopulateComboBoxCollections();
        }
        #endregion Constructor(s)

        #region Properties

        //-- Public Properties

        /// <inheritdoc/> 
        public bool CreateRegionManagerScope => true;

        public override string HelpContext => "M81AcResistanceStep.html";

        /// <summary>
        /// Gets the <see cref="M81AcResistanceNode"/> object type Model.
        /// </summary>
        /// <value>The Model.</value>
        public M81AcResistanceNode Node { get; private set; }

        /// <summary>
        /// Gets a value indicating whether [results visible].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [results visible]; otherwise, <c>false</c>.
        /// </value>
        public bool ResultsVisible => Node.ResultsTabCollection.Count > 0;

        #region List Choicess

        /// <summary>
        /// Keys are the enum descriptions shown to the user and values are what the selection binds
        /// to; this and the resistance mode and reference source maps are filled once in the
        /// constructor.
        /// </summary>
        public Dictionary<string, AcResistanceOptimization> OptimizationChoices { get; private set; }

        /// <summary>
        /// Range in volts or amperes depending on the device's measure function, with Auto mapped
        /// to NaN; replaced, not edited, each time the measure module changes.
        /// </summary>
        public Dictionary<string, double> MeasureRangeChoices { get; private set; }

        public Dictionary<string, ResistanceMode> ResistanceModeChoices { get; private set; }

        public Dictionary<string, SourceChannel> ReferenceSourceChoices { get; private set; }

        #endregion List Choicess


        #region Model Proxies
        public AcResistanceOptimization SelectedOptimization
        {
            get => Node.Optimization;
            set
            {
                Node.Optimization = value;
                RaisePropertyChanged(nameof(SelectedOptimization));
            }
        }

        public bool ObservationEnable
        {
            get => Node.ObservationEnable;
            set
            {
                Node.ObservationEnable = value;
                RaisePropertyChanged(nameof(ObservationEnable));
            }
        }

        public double ObservationTime
        {
            get => Node.ObservationTime;
            set
            {
                Node.ObservationTime = value;
                RaisePropertyChanged(nameof(ObservationTime));
            }
        }

        /// <summary>
        /// Reading this property also normalizes the model: once a range list exists, a stored
        /// range that is not in it is replaced by NaN, the Auto entry. For example, 0.5 stored
        /// while the voltage list (0.01, 0.1, 1, 10) is active reads back as NaN.
        /// </summary>
        public double SelectedMeasureRange
        {
            get
            {
                if (MeasureRangeChoices != null && !MeasureRangeChoices.ContainsValue(Node.MeasureRange))
                {
                    Node.MeasureRange = Double.NaN;
                }
                return Node.MeasureRange;
            }
            set
            {
                Node.MeasureRange = value;
                RaisePropertyChanged(nameof(SelectedMeasureRange));
            }
        }

        public SourceChannel SelectedReferenceSource
        {
            get => Node.SelectedReferenceSource;
            set
            {
                Node.SelectedReferenceSource = value;
                RaisePropertyChanged(nameof(SelectedReferenceSource));
            }
        }

        public ResistanceMode SelectedResistanceMode
        {
            get => Node.ResistanceMode;
            set
            {
                Node.ResistanceMode = value;
                RaisePropertyChanged(nameof(SelectedResistanceMode));
            }
        }
        #endregion Model Proxies

        #endregion Properties


        /// <summary>
        /// base.SetModel runs first, then Node is assigned; every step after that dereferences
        /// Node.
        /// </summary>
        public override void SetModel(Node model)
        {
            base.SetModel(model);
            Node = (M81AcResistanceNode) model;
            // Result tabs for this node are shown in the region named NodeWorkspaceRegion, looked
            // up in this view model's RegionManager.
            Node.ResultsTabManager.ResultRegion = RegionManager.Regions["NodeWorkspaceRegion"];
            Node.ResultsTabManager.RegionManager = RegionManager;

            // Subscribes Model_PropertyChanged so that choosing another measure module rebuilds
            // the range list.
            Utilities.AddWeakPropertyChangedHandler(Model, Model_PropertyChanged);

            Node.ValidateModel();

            // Builds the range list now that Node exists, and raises SelectedMeasureRange, whose
            // getter may reset a range that is missing from the new list to Auto.
            PopulateMeasureRangeChoices();

            #region Results Configuration
            LoadResultsTabs();
            #endregion Results Configuration
        }

        /// <summary>
        /// Removes the handler that LoadResultsTabs adds, after the base class unmaps its own
        /// events.
        /// </summary>
        protected override void UnMapNodeEvents()
        {
            base.UnMapNodeEvents();
            Node.ResultsTabCollection.CollectionChanged -= ResultsTabCollection_CollectionChanged;
        }

        /// <summary>
        /// Sets the navigation return value.
        /// </summary>
        /// <param name="navigationReturn">The navigation return.</param>
        protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            // The navigation caller receives this view model itself as the return value.
            navigationReturn.ReturnValue = this;
        }

        private void PopulateComboBoxCollections()
        {
            void PopulateOptimizationChoices()
            {
                OptimizationChoices = new Dictionary<string, AcResistanceOptimization>
                {
                    [AcResistanceOptimization.None.GetDescription()] = AcResistanceOptimization.None,
                    [AcResistanceOptimization.Once.GetDescription()] = AcResistanceOptimization.Once,
                    [AcResistanceOptimization.Enabled.GetDescription()] = AcResistanceOptimization.Enabled
                };
            }

            void PopulateResistanceModeChoices()
            {
                ResistanceModeChoices = new Dictionary<string, ResistanceMode>
                {
                    [ResistanceMode.Noise.GetDescription()] = ResistanceMode.Noise,
                    [ResistanceMode.Power.GetDescription()] = ResistanceMode.Power,
                };
            }

            void PopulateReferenceSourceChoices()
            {
                ReferenceSourceChoices = new Dictionary<string, SourceChannel>
                {
                    [SourceChannel.S1.GetDescription()] = SourceChannel.S1,
                    [SourceChannel.S2.GetDescription()] = SourceChannel.S2,
                    [SourceChannel.S3.GetDescription()] = SourceChannel.S3,
                    [SourceChannel.Rin.GetDescription()] = SourceChannel.Rin,
                };
            }

            // Measure ranges are also requested here, but with no Node yet that call has no
            // effect.
            PopulateOptimizationChoices();
            PopulateMeasureRangeChoices();
            PopulateResistanceModeChoices();
            PopulateReferenceSourceChoices();
        }

        private void PopulateMeasureRangeChoices()
        {
            // Requires an M81 measure driver behind the node's selected module; with no node, no
            // module or another device type, the current list is kept unchanged.
            if (Node?.SelectedMeasureModule?.Device is not IM81MeasureDriverBase measureDevice)
                return;

            MeasureFunction measureFunction;
            try
            {
                measureFunction = measureDevice.MeasureFunction;
            }
            catch (InvalidOperationException)
            {
                // If the device cannot report its function and throws InvalidOperationException,
                // the voltage ranges are used.
                measureFunction = MeasureFunction.Voltage;
            }

            // Voltage selects the fixed 10 mV to 10 V list, and any other function selects current
            // ranges, which depend on the driver type.
            MeasureRangeChoices = measureFunction == MeasureFunction.Voltage
                ? AssembleVoltageRangeChoices()
                : AssembleCurrentRangeChoices(Node?.SelectedMeasureModule?.Device);

            // The selection is re-raised after the list so the bound control re-reads it against
            // the new choices.
            RaisePropertyChanged(nameof(MeasureRangeChoices));
            RaisePropertyChanged(nameof(SelectedMeasureRange));
        }

        private Dictionary<string, double> AssembleVoltageRangeChoices()
        {
            return new Dictionary<string, Double>
            {
                ["Auto"] = Double.NaN,
                ["10 mV"] = 0.01,
                ["100 mV"] = 0.1,
                ["1 V"] = 1.0,
                ["10 V"] = 10.0
            };
        }

        /// <summary>
        /// Builds current ranges from 10 nA to 100 mA, with Auto as NaN, and adds 1 nA only for the
        /// current and SMU measure drivers.
        /// </summary>
        private Dictionary<string, Double> AssembleCurrentRangeChoices(IDriver device)
        {
            var currentRanges = new Dictionary<string, Double>
            {
                ["Auto"] = Double.NaN,
                ["10 nA"] = 0.00000001,
                ["100 nA"] = 0.0000001,
                ["1 uA"] = 0.000001,
                ["10 uA"] = 0.00001,
                ["100 uA"] = 0.0001,
                ["1 mA"] = 0.001,
                ["10 mA"] = 0.01,
                ["100 mA"] = 0.1
            };

            // Only add for models that support 1 nA range
            if (device is M81CurrentMeasureDriver || device is M81SmuMeasureDriver)
            {
                currentRanges.Add("1 nA", 0.000000001);
                // Reorders by ascending value so the added 1 nA sits between Auto (NaN compares
                // lowest) and 10 nA.
                return currentRanges.OrderBy(cc => cc.Value).ToDictionary(cc => cc.Key, cc => cc.Value);
            }

            return currentRanges;
        }

        #region Results

        private void LoadResultsTabs()
        {
            // Loads the tab collection from the node's measurement results and shows the tab at
            // the stored index.
            Node.ResultsTabManager.LoadAndDisplay(Node.ResultsTabCollection, 
                                                    Node.MeasurementResultsCollection,
                                                    Node.ResultsTabIndex);

            Node.ResultsTabCollection.CollectionChanged += ResultsTabCollection_CollectionChanged;

        }
        #endregion Results

        #region Events
        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The property name is matched as a literal string and must equal the model's property
            // name.
            if (e.PropertyName == "SelectedMeasureModule")
                PopulateMeasureRangeChoices();
        }

        private void ResultsTabCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Reset and Add re-raise ResultsVisible, which is true whenever the tab
            // collection holds at least one entry.
            if (e.Action == NotifyCollectionChangedAction.Reset || e.Action == NotifyCollectionChangedAction.Add)
                RaisePropertyChanged(nameof(ResultsVisible));
        }
        #endregion Events
    }
}
