/*
 * Edits a fetch-measurement node's ordered list of fetch items and shows the node's results tabs.
 * Node is assigned only in SetModel, so that call must come before anything reads Node. SetModel
 * attaches weak handlers for the model's error changes and the FetchItems collection, connects the
 * results tab manager to the region manager, validates, then loads the tabs. The add, remove and
 * move commands act at SelectedIndex. Each collection change re-checks the commands and
 * revalidates through the collection handler. UnMapNodeEvents detaches the same three
 * subscriptions.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.MeasurementSteps.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.PrismExtensions;
using Prism.Commands;

#endregion

namespace PrisaDex.MeasurementSteps.ViewModels;

/// <summary>
/// The type argument ties Node to the concrete node type of each subclass.
/// </summary>
public abstract class M81FetchMeasurementNodeViewModelBase<T> : ProfileNodeViewModelBase<T>
    where T : M81FetchMeasurementNodeBase
{
    #region Properties

    /// <summary>
    /// A value of -1 marks "no row selected" and is set after a removal. The field starts at 0.
    /// </summary>
    private int selectedIndex;

    public T Node { get; set; }
    public Type DeviceFilterType => typeof(M81SourceMeasureSystemDriver);

    /// <summary>
    /// Subclasses supply the mnemonic tables, keyed and valued by strings.
    /// </summary>
    public abstract IReadOnlyDictionary<string, string> AvailableSourceMnemonics { get; }
    public abstract IReadOnlyDictionary<string, string> AvailableMeasureMnemonics { get; }

    public List<string> AvailableChannels { get; private set; }

    public DelegateCommand AddMeasurementParameterCommand { get; }

    public DelegateCommand RemoveMeasurementParameterCommand { get; }

    public DelegateCommand MoveParameterUpCommand { get; }

    public DelegateCommand MoveParameterDownCommand { get; }

    public bool CreateRegionManagerScope => true;

    /// <summary>
    /// Reads Node, so it is usable only after SetModel. Its change notice is raised only when tabs
    /// are added or reset.
    /// </summary>
    public bool ResultsVisible => Node.ResultsTabCollection.Count > 0;

    public int SelectedIndex
    {
        get => selectedIndex;
        // Raises the change and re-checks the commands on every assignment, even when the value is
        // the same.
        set
        {
            selectedIndex = value;
            RaisePropertyChanged(nameof(SelectedIndex));
            RefreshCommands();
        }
    }

    /// <summary>
    /// True only when a node exists, the index is not -1 and the list holds at least one item.
    /// CanRemoveParameter and both move checks build on it.
    /// </summary>
    public bool HasPresentlySelectedRow => Node is not null &&
                                           SelectedIndex != -1 &&
                                           Node.FetchItems is not null &&
                                           Node.FetchItems.Count > 0;

    public DisplayErrorCollection Errors
    {
        // A new collection is built on every read, holding all the node's current errors.
        get
        {
            DisplayErrorCollection errors = [];
            errors.AddRange(Node.GetAllErrors());
            return errors;
        }
    }

    public override string HelpTarget => "M81SourceMeasureSystemDriverModule";

    #endregion

    protected M81FetchMeasurementNodeViewModelBase(IHelpService helpService) : base(helpService)
    {
        // Commands and the channel list are created once here. The commands only reach Node when
        // they run.
        IsEnabled = true;

        AddMeasurementParameterCommand = new DelegateCommand(AddMeasurementParameter);
        RemoveMeasurementParameterCommand = new DelegateCommand(RemoveMeasurementParameter, CanRemoveParameter);
        MoveParameterDownCommand = new DelegateCommand(MoveParameterDown, CanMoveParameterDown);
        MoveParameterUpCommand = new DelegateCommand(MoveParameterUp, CanMoveParameterUp);

        BuildAvailableChannelsList();
    }

    #region Methods

    public void AddMeasurementParameter()
    {
        // The new parameter is appended and becomes the selection, so with 3 items the index
        // becomes 3. The Add also fires the collection handler, which revalidates.
        M81SynchronousMeasurementParameter measurementParameter = new();
        Node.FetchItems.Add(measurementParameter);
        SelectedIndex = Node.FetchItems.Count - 1;
    }

    public void RemoveMeasurementParameter()
    {
        // Selection resets to -1, which disables remove and both moves until a row is chosen
        // again.
        Node.FetchItems.RemoveAt(SelectedIndex);
        SelectedIndex = -1;
        Node.ValidateModel();
    }

    public void MoveParameterUp()
    {
        // CanMoveParameterUp keeps SelectedIndex above 0 before this runs.
        Node.FetchItems.Move(SelectedIndex, SelectedIndex - 1);
        Node.ValidateModel();
    }

    public void MoveParameterDown()
    {
        Node.FetchItems.Move(SelectedIndex, SelectedIndex + 1);
        Node.ValidateModel();
    }

    /// <summary>
    /// base.SetModel runs first. The error subscription uses Model, and the collection subscription
    /// uses the freshly cast Node.FetchItems. Weak handlers let the node's events fire without
    /// holding this view model alive.
    /// </summary>
    public override void SetModel(Node node)
    {
        base.SetModel(node);

        Node = (T)node;

        WeakEventManager<INotifyDataErrorInfo, DataErrorsChangedEventArgs>.AddHandler(Model, nameof(INotifyDataErrorInfo.ErrorsChanged), Node_ErrorsChanged);
        WeakEventManager<INotifyCollectionChanged, NotifyCollectionChangedEventArgs>.AddHandler(Node.FetchItems, nameof(INotifyCollectionChanged.CollectionChanged), Node_FetchItems_CollectionChanged);

        // The results tab manager needs the region and the region manager before LoadResultsTabs
        // displays anything.
        Node.ResultsTabManager.ResultRegion = RegionManager.Regions["NodeWorkspaceRegion"];
        Node.ResultsTabManager.RegionManager = RegionManager;

        Node.ValidateModel();
        LoadResultsTabs();
    }

    protected override void UnMapNodeEvents()
    {
        // Removes the two weak handlers and the results tab handler added in SetModel and
        // LoadResultsTabs.
        base.UnMapNodeEvents();

        WeakEventManager<INotifyDataErrorInfo, DataErrorsChangedEventArgs>.RemoveHandler(Model, nameof(INotifyDataErrorInfo.ErrorsChanged), Node_ErrorsChanged);
        WeakEventManager<INotifyCollectionChanged, NotifyCollectionChangedEventArgs>.RemoveHandler(Node.FetchItems, nameof(INotifyCollectionChanged.CollectionChanged), Node_FetchItems_CollectionChanged);
        Node.ResultsTabCollection.CollectionChanged -= ResultsTabCollection_CollectionChanged;
    }

    protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
    {
        // The navigation result is this view model itself.
        navigationReturn.ReturnValue = this;
    }

    #endregion

    #region Private Methods

    private void RefreshCommands()
    {
        // HasPresentlySelectedRow is derived, so its notice is raised with each command re-check.
        RaisePropertyChanged(nameof(HasPresentlySelectedRow));

        AddMeasurementParameterCommand.RaiseCanExecuteChanged();
        RemoveMeasurementParameterCommand.RaiseCanExecuteChanged();
        MoveParameterDownCommand.RaiseCanExecuteChanged();
        MoveParameterUpCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Marks AvailableChannels as set, which satisfies nullable analysis for the constructor.
    /// </summary>
    [MemberNotNull(nameof(AvailableChannels))]
    private void BuildAvailableChannelsList()
    {
        // The list holds every SourceChannel name, then every MeasureChannel name, minus the first
        // entry named Rin.
        AvailableChannels = [];
        AvailableChannels.AddRange(Enum.GetNames(typeof(SourceChannel)));
        AvailableChannels.AddRange(Enum.GetNames(typeof(MeasureChannel)));
        AvailableChannels.Remove(nameof(SourceChannel.Rin));
    }

    private bool CanRemoveParameter() => HasPresentlySelectedRow;

    private bool CanMoveParameterUp()
    {
        // With 3 items: index 0 gives false, and index 1 or 2 gives true.
        bool canMove = HasPresentlySelectedRow && Node.FetchItems.Count >= 2;
        return canMove && SelectedIndex > 0;
    }

    private bool CanMoveParameterDown()
    {
        // With 3 items: index 2 gives false, and index 0 or 1 gives true.
        bool canMove = HasPresentlySelectedRow && Node.FetchItems.Count >= 2;
        return canMove && SelectedIndex < Node.FetchItems.Count - 1;
    }

    private void LoadResultsTabs()
    {
        // Injected results are shown whenever there are any. Otherwise the node's own results are
        // used.
        MeasurementResultsCollection results = Node.InjectedMeasurementResultsCollection.Count > 0
            ? Node.InjectedMeasurementResultsCollection
            : Node.MeasurementResultsCollection;

        Node.ResultsTabManager.LoadAndDisplay(Node.ResultsTabCollection, results, Node.ResultsTabIndex);

        // Monitor for changes to ResultsVisible
        Node.ResultsTabCollection.CollectionChanged -= ResultsTabCollection_CollectionChanged;
        // Unsubscribing first keeps a repeated SetModel from attaching the handler twice.
        Node.ResultsTabCollection.CollectionChanged += ResultsTabCollection_CollectionChanged;
    }

    #endregion

    #region Event Handlers

    private void ResultsTabCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Removals do not raise ResultsVisible, so only adds or a reset refresh it.
        if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Reset)
        {
            RaisePropertyChanged(nameof(ResultsVisible));
        }
    }

    private void Node_FetchItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Runs for every FetchItems change, including those made by the commands above.
        RefreshCommands();
        Node.ValidateModel();
    }

    private void Node_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
    {
        // Errors is rebuilt on read, so a change notice is enough for bindings to fetch the new
        // list.
        RaisePropertyChanged(nameof(Errors));
    }

    #endregion
}
