/*
 * Edits the configuration node of an M81 source measure unit. The constructor builds a settings
 * view model from the injected services. SetModel casts the node, gives its Settings object to
 * that view model, and validates the node.
 */
#region

using System;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.MeasurementSteps.Models;
using PrisaDex.MLInfrastructure.PrismExtensions;
using PrisaDex.Sources;
using PrisaDex.Sources.ViewModels;
using MCSPlatformCommon.Interfaces;
using Prism.Events;

#endregion

namespace PrisaDex.MeasurementSteps.ViewModels;

public sealed class M81SourceMeasureUnitConfigurationNodeViewModel : ProfileNodeViewModelBase<M81SourceMeasureUnitConfigurationNode>
{
    /// <summary>
    /// Set only in SetModel. It is the same object as the node passed in, cast to the concrete
    /// type.
    /// </summary>
    public M81SourceMeasureUnitConfigurationNode Node { get; private set; }
    public M81SourceMeasureUnitSettingsViewModel SettingsViewModel { get; }
    public Type DeviceFilterType => typeof(M81SourceMeasureUnitDriver);
    public override string HelpTarget => "M81SourceMeasureSystemDriverModule";
    public override string HelpContext => "M81SourceMeasureUnitSettings.html";

    public M81SourceMeasureUnitConfigurationNodeViewModel(IUserPreferences userPreferences, IHelpService helpService,
        IGlobalExecutionService globalExecutionService, IEventAggregator eventAggregator, ISystemConfigurationDataService systemConfigurationDataService) : base(helpService)
    {
        IsEnabled = true;
        // Created once and reused. Each SetModel call only swaps its Model.
        SettingsViewModel = new M81SourceMeasureUnitSettingsViewModel(eventAggregator, globalExecutionService, userPreferences, systemConfigurationDataService);
    }

    public override void SetModel(Node node)
    {
        base.SetModel(node);
        
        Node = (M81SourceMeasureUnitConfigurationNode)node;
        // Settings is handed over after the cast and before validation, so the settings view shows
        // this node's data.
        SettingsViewModel.Model = Node.Settings;
        
        Node.ValidateModel();
    }

    protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
    {
        // The navigation result is this view model itself.
        navigationReturn.ReturnValue = this;
    }
}
