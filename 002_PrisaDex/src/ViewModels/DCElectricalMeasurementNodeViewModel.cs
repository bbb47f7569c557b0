/*
 * Backs the editing view of a DC electrical measurement node. SetModel binds the view model to its
 * node: it hooks node events, points the node's results tab manager at the NodeWorkspaceRegion,
 * validates the node and loads the results tabs. UnMapNodeEvents removes those subscriptions
 * again. The measurement choices are rebuilt from the selected meter's capabilities on every read,
 * and when the node's instrument changes, the current choice is moved to a value that meter
 * supports.
 */
using FluentValidation;
using FluentValidation.Results;
using PrisaDex.Enums;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.PrismExtensions;
using PrisaDex.Models;
using MCSPlatformCommon.Drivers;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace PrisaDex.ViewModels
{
    public class DCElectricalMeasurementNodeViewModel : ProfileNodeViewModelBase<DCElectricalMeasurementNode>, ICreateRegionManagerScope
    {
        private const string DcHelpContext = "topic5.html";

        public DCElectricalMeasurementNodeViewModel(IHelpService helpService) : base(helpService)
        {
            IsEnabled = true;
        }

        public DCElectricalMeasurementNode Node { get; private set; }

        public override string HelpTarget => "ElectricalMeasurementsModule";

        public override string HelpContext => DcHelpContext;

        public Type InstrumentTypeToFilterOn => typeof(IMeter);

        /// <summary>
        /// Recomputed on every read: each MeterValues member in declaration order, kept only if the
        /// selected meter supports it; with no instrument or no device selected, the list is empty.
        /// </summary>
        public IEnumerable<MeterValues> MeasurementChoices =>
            Enum.GetValues(typeof(MeterValues)).Cast<MeterValues>().Where(SelectedInstrumentSupportsMeterValue);

        public bool CreateRegionManagerScope => true;

        /// <summary>
        /// Read straight from the node's tab collection, so bindings learn of changes only through
        /// ResultsTabCollection_CollectionChanged.
        /// </summary>
        public bool ResultsVisible => Node.ResultsTabCollection.Count > 0;

        public double SettleTimeout
        {
            get => Node.SettleTimeout;
            set => Node.SettleTimeout = value;
        }

        public override void SetModel(Node node)
        {
            base.SetModel(node);
            // The cast throws if a node of any other type is passed in.
            Node = (DCElectricalMeasurementNode)node;
            // Weak handlers keep the node's events from holding this view model alive.
            WeakEventManager<INotifyDataErrorInfo, DataErrorsChangedEventArgs>.AddHandler(Model, "ErrorsChanged", Node_ErrorsChanged);
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(Node, "PropertyChanged", Node_PropertyChanged);
            // The region is looked up by name, so a region called NodeWorkspaceRegion is expected
            // in this view model's region manager.
            Node.ResultsTabManager.ResultRegion = RegionManager.Regions["NodeWorkspaceRegion"];
            Node.ResultsTabManager.RegionManager = RegionManager;
            Node.ValidateModel();
            LoadResultsTabs();
        }

        protected override void UnMapNodeEvents()
        {
            base.UnMapNodeEvents();
            WeakEventManager<INotifyDataErrorInfo, DataErrorsChangedEventArgs>.RemoveHandler(Model, "ErrorsChanged", Node_ErrorsChanged);
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.RemoveHandler(Node, "PropertyChanged", Node_PropertyChanged);
            // This subscription is an ordinary strong one made in LoadResultsTabs, so it has to be
            // removed by hand here.
            Node.ResultsTabCollection.CollectionChanged -= ResultsTabCollection_CollectionChanged;
        }

        protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            navigationReturn.ReturnValue = this;
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            base.OnPropertyChanged(args);
            if (args.PropertyName == "MeasurementChoices")
            {
                UpdateMeterValueChoice();
            }
        }

        /// <summary>
        /// It is possible that this control is loaded before the available choices are updated by the node.
        /// to handle this we re-validate the selection here. If a change is made we need to manually
        /// set the new value into the node.
        /// </summary>
        private void UpdateMeterValueChoice()
        {
            // Nothing changes when no value is supported or the current choice is still supported.
            // Example: the meter supports only voltage and current while Resistance is chosen, so
            // the choice moves to whichever of those two comes first in enum order.
            if (!MeasurementChoices.Any() || MeasurementChoices.Contains(Node.MeterValueChoice))
            {
                return;
            }

            Node.MeterValueChoice = MeasurementChoices.First();
        }

        private void Node_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "SelectedInstrument")
            {
                RaisePropertyChanged("MeasurementChoices");
            }
        }

        private void LoadResultsTabs()
        {
            // Injected results are used whenever there is at least one; when there are none, the
            // node's own measurement results are shown.
            var measurementResults = Node.InjectedMeasurementResultsCollection.Count > 0 ? Node.InjectedMeasurementResultsCollection : Node.MeasurementResultsCollection;
            Node.ResultsTabManager.LoadAndDisplay(Node.ResultsTabCollection, measurementResults, Node.ResultsTabIndex);
            // Attached after LoadAndDisplay has filled the tabs, so that initial load raises
            // nothing here.
            Node.ResultsTabCollection.CollectionChanged += ResultsTabCollection_CollectionChanged;
        }

        private bool SelectedInstrumentSupportsMeterValue(MeterValues option)
        {
            if (Node.SelectedInstrument?.Device == null)
            {
                return false;
            }

            // The cast assumes the selected device implements IMeter and throws otherwise.
            var selectedMeter = (IMeter)Node.SelectedInstrument.Device;
            switch (option)
            {
                case MeterValues.Voltage:
                    return selectedMeter.SupportsVoltageMeasurements;
                case MeterValues.Current:
                    return selectedMeter.SupportsCurrentMeasurements;
                case MeterValues.Resistance:
                    return selectedMeter.SupportsResistanceMeasurements;
                default:
                    return false;
            }
        }

        private void ResultsTabCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Removals raise nothing, so bindings re-read ResultsVisible only after an add or a
            // reset.
            if (e.Action==NotifyCollectionChangedAction.Add||e.Action == NotifyCollectionChangedAction.Reset)
            {
                RaisePropertyChanged("ResultsVisible");
            }
        }

        private void Node_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
        }
    }
}
