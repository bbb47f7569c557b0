/*
 * Backs the editor for a resistance measurement node that drives a source and reads a meter,
 * exposing source-mode and loop-spacing option lists, a formatted amplitude step size and the
 * node's results tabs. SetModel must run before members that read Node. It attaches the node,
 * rebuilds the source modes for the selected source, gives the results tab manager the
 * NodeWorkspaceRegion and its region manager, validates, and loads existing result tabs. Node
 * property changes are routed to a rebuild, validation or derived-property notifications, and
 * digit preference changes refresh the digits and step size text.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;

namespace PrisaDex.ViewModels
{
    public sealed class ResistanceMeasurementNodeViewModel :
        ProfileNodeViewModelBase<ResistanceMeasurementNode>,
        ICreateRegionManagerScope
    {
        public const string ElectricalHelpTarget = "ElectricalMeasurementsModule";
        private const string ResistanceHelpContext = "topic7.html";

        private readonly IUserPreferences userPreferences;
        public ResistanceMeasurementNodeViewModel(IUserPreferences userPreferences, IHelpService helpService)
            : base(helpService)
        {
            this.userPreferences = userPreferences;
            // A weak subscription, so the preferences object does not keep this view model alive;
            // UnMapNodeEvents leaves it in place.
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(this.userPreferences, "PropertyChanged", UserPreferences_PropertyChanged);

            IsEnabled = true;

            // Node is null here, so the source mode list holds both modes unfiltered; SetModel
            // rebuilds it for the selected source.
            BuildAvailableSourceModes();
            BuildAvailableLoopSpacing();
        }

        public override string HelpTarget
        {
            get { return ElectricalHelpTarget; }
        }

        public override string HelpContext
        {
            get { return ResistanceHelpContext; }
        }

        public Type SourceFilterType => typeof(ISource);

        public Type MeterFilterType => typeof(IMeter);

        public List<KeyValuePair<string, Enum>> AvailableSourceModes { get; private set; }

        public List<KeyValuePair<string, Enum>> AvailableLoopSpacing { get; private set; }

        public ResistanceMeasurementNode Node { get; private set; }

        public string ReversalCaption
        {
            get
            {
                // Refreshed when the node reports a SourceModeUnits change.
                return Node.SourceMode.GetDescription();
            }
        }

        public int ElectricalDisplayDigits
        {
            get
            {
                // Only Voltage and Current are handled; any other SourceMode value throws
                // NotImplementedException, which also reaches AmplitudeStepSize through
                // GetFormattedNumericValue.
                switch (Node.SourceMode)
                {
                    case SourceMode.Voltage:
                        return userPreferences.PreferredVoltageDigits;
                    case SourceMode.Current:
                        return userPreferences.PreferredCurrentDigits;
                    default:
                        throw new NotImplementedException();
                }
            }
        }

        public string AmplitudeStepSize
        {
            get
            {
                // Three outcomes: empty text for non-linear spacing, ? when no step size is known,
                // otherwise the number formatted to ElectricalDisplayDigits followed by the node's
                // unit text.
                if (Node.LoopSpacing != SourceSweepSpacing.Linear)
                {
                    return string.Empty;
                }

                if (!Node.AmplitudeStepSizeInSourceModeUnits.HasValue)
                {
                    return "?";
                }

                return GetFormattedNumericValue(Node.AmplitudeStepSizeInSourceModeUnits.Value) + Node.SourceModeUnits;
            }
        }

        public bool AmplitudeStepSizeVisible
        {
            // True exactly for Linear spacing, the case in which AmplitudeStepSize can return
            // text.
            get { return base.Model.LoopSpacing == SourceSweepSpacing.Linear; }
        }

        public bool CreateRegionManagerScope => true;

        public bool ResultsVisible => Node.ResultsTabCollection.Count > 0;
  
        public override void SetModel(Node node)
        {
            base.SetModel(node);
            Node = (ResistanceMeasurementNode)node;
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(Node, "PropertyChanged", Node_PropertyChanged);
            // The source mode options are rebuilt for the node's current source.
            BuildAvailableSourceModes();
            // The results tab manager needs both the target region and the region manager before
            // LoadResultsTabs asks it to display tabs.
            Node.ResultsTabManager.ResultRegion = RegionManager.Regions["NodeWorkspaceRegion"];
            Node.ResultsTabManager.RegionManager = RegionManager;
            // Validation follows the source mode rebuild, which may have changed Node.SourceMode.
            Node.ValidateModel();
            LoadResultsTabs();
        }

        protected override void UnMapNodeEvents()
        {
            base.UnMapNodeEvents();
            // The collection subscription is an ordinary strong event, so removing it here is what
            // stops the node's results collection from holding this view model.
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.RemoveHandler(Node, "PropertyChanged", Node_PropertyChanged);
            Node.ResultsTabCollection.CollectionChanged -= ResultsTabCollection_CollectionChanged;
        }

        protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            navigationReturn.ReturnValue = this;
        }

        private string GetFormattedNumericValue(double numericValue)
        {
            // Passes the display digit count, an identity conversion and a fixed set of prefix
            // characters to UnitUserControlHelper.
            return UnitUserControlHelper.GetTextValueHelper(numericValue, this.ElectricalDisplayDigits, value => value, "pmnkuµfazyrqMGT");
        }

        private void Node_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // A new source can narrow the offered modes and may rewrite Node.SourceMode; a new
            // meter only needs revalidation.
            if (args.PropertyName == nameof(ResistanceMeasurementNode.SelectedSource))
            {
                BuildAvailableSourceModes();
            }
            else if (args.PropertyName == nameof(ResistanceMeasurementNode.SelectedMeter))
            {
                Node.ValidateModel();
            }
            else if (args.PropertyName == nameof(ResistanceMeasurementNode.SourceModeUnits))
            {
                // Caption and step size text both depend on the source mode and its units.
                RaisePropertyChanged(nameof(ReversalCaption));
                RaisePropertyChanged(nameof(AmplitudeStepSize));
            }
            else if (args.PropertyName == nameof(ResistanceMeasurementNode.AmplitudeStepSizeInSourceModeUnits))
            {
                RaisePropertyChanged(nameof(AmplitudeStepSize));
            }
            else if (args.PropertyName == nameof(ResistanceMeasurementNode.LoopSpacing))
            {
                RaisePropertyChanged(nameof(AmplitudeStepSizeVisible));
            }
        }
        private void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(IUserPreferences.PreferredVoltageDigits)) ||
                e.PropertyName.Equals(nameof(IUserPreferences.PreferredCurrentDigits)))
            {
                // The step size text is formatted with these digits, so it is refreshed as well.
                RaisePropertyChanged(nameof(ElectricalDisplayDigits));
                RaisePropertyChanged(nameof(AmplitudeStepSize));
            }
        }

        private void LoadResultsTabs()
        {
            // Existing tabs are loaded first and the handler is attached afterwards, so changes
            // made during loading do not raise ResultsVisible here.
            Node.ResultsTabManager.LoadAndDisplay(Node.ResultsTabCollection, Node.MeasurementResultsCollection, Node.ResultsTabIndex);
            Node.ResultsTabCollection.CollectionChanged += ResultsTabCollection_CollectionChanged;
        }

        private void ResultsTabCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only additions and resets notify ResultsVisible; other actions leave the binding
            // with its last value.
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Reset)
            {
                RaisePropertyChanged(nameof(ResultsVisible));
            }
        }

        /// <summary>
        /// A new list is created each time rather than cleared. Without a source both modes are
        /// listed and the node is left alone; otherwise only the modes the source supports are
        /// listed, and a stored mode outside them is replaced. The finally block raises
        /// AvailableSourceModes on every path, including the early return.
        /// </summary>
        private void BuildAvailableSourceModes()
        {
            try
            {
                AvailableSourceModes = new List<KeyValuePair<string, Enum>>();
                var source = this.Node?.SelectedSource?.Device as ISource;
                if (source == null)
                {
                    AvailableSourceModes.Add(new KeyValuePair<string, Enum>(SourceMode.Current.GetDescription(), SourceMode.Current));
                    AvailableSourceModes.Add(new KeyValuePair<string, Enum>(SourceMode.Voltage.GetDescription(), SourceMode.Voltage));
                    return;
                }

                if (source.IsCurrentSource)
                {
                    AvailableSourceModes.Add(new KeyValuePair<string, Enum>(SourceMode.Current.GetDescription(), SourceMode.Current));
                }
                if (source.IsVoltageSource)
                {
                    AvailableSourceModes.Add(new KeyValuePair<string, Enum>(SourceMode.Voltage.GetDescription(), SourceMode.Voltage));
                }

                RaisePropertyChanged(nameof(AvailableSourceModes));
                // KeyValuePair uses field-wise struct equality, so the stored mode matches only
                // when both its description and its boxed enum value are equal. Example: a
                // current-only source lists [Current]; a stored Voltage is missing, so
                // Node.SourceMode becomes Current. First throws InvalidOperationException if the
                // source offers neither mode.
                KeyValuePair<string, Enum> nodeMode = new KeyValuePair<string, Enum>(Node.SourceMode.GetDescription(), Node.SourceMode);
                if (!AvailableSourceModes.Contains(nodeMode))
                {
                    Node.SourceMode = (SourceMode)AvailableSourceModes.First().Value;
                }
            }
            finally
            {
                RaisePropertyChanged(nameof(AvailableSourceModes));
            }
        }

        private void BuildAvailableLoopSpacing()
        {
            try
            {
                // Lists every SourceSweepSpacing value through EnumExtensions; the finally block
                // notifies even if that call throws.
                AvailableLoopSpacing = EnumExtensions.ToKeyValueList(typeof(SourceSweepSpacing));
            }
            finally
            {
                RaisePropertyChanged(nameof(AvailableLoopSpacing));
            }
        }
    }
}
