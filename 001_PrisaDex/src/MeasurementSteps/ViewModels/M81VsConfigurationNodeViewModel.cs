/*
 * Backs the editor for an M81 voltage-source configuration step. The constructor builds one
 * settings view model, which also receives the system configuration data service and user
 * preferences. SetModel stores the typed node, points that settings view model at the node's
 * settings, and then validates the node. Navigation returns this view model itself.
 */
using System;
using PrisaDex.Sources;
using PrisaDex.Sources.ViewModels;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using Prism.Events;
using PrisaDex.MLInfrastructure.ViewModels;
using PrisaDex.MLInfrastructure.PrismExtensions;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;

namespace PrisaDex.MeasurementSteps.ViewModels
{
    public sealed class M81VsConfigurationNodeViewModel : ProfileNodeViewModelBase<M81VsConfigurationNode>
    {
        public M81VsConfigurationNodeViewModel(IHelpService helpService, IGlobalExecutionService globalExecutionService, IEventAggregator eventAggregator, ISystemConfigurationDataService systemConfigurationDataService, IUserPreferences userPreferences)
            : base(helpService)
        {
            IsEnabled = true;
            SettingsViewModel = new M81VoltageSourceSettingsViewModel(eventAggregator, globalExecutionService, systemConfigurationDataService, userPreferences);
        }

        public M81VsConfigurationNode Node { get; private set; }

        public M81VoltageSourceSettingsViewModel SettingsViewModel { get; }

        public Type DeviceFilterType => typeof(M81VoltageSourceDriver);

        public override string HelpTarget => "M81SourceMeasureSystemDriverModule";

        public override string HelpContext => "M81VSDriverSettings.html";

        public override void SetModel(Node node)
        {
            base.SetModel(node);
            Node = (M81VsConfigurationNode)node;
            SettingsViewModel.Model = (DeviceSettings)Node.Settings;

            // Validating right after the model is set makes any existing errors visible as soon as
            // the step is opened, not only after an edit. The current-measure and voltage-measure
            // configuration view models do not do this.
            Node.ValidateModel();
        }

        protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            navigationReturn.ReturnValue = this;
        }
    }
}
