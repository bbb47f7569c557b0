/*
 * Connects an M81 BCS configuration node to a balanced current source settings view model for
 * editing. The constructor builds the settings view model once. SetModel then runs the base setup,
 * keeps the typed node and hands its Settings to that settings view model, so the settings view
 * model has no Model until SetModel runs.
 */
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.Sources;
using PrisaDex.Sources.ViewModels;
using PrisaDex.MLInfrastructure.PrismExtensions;
using Prism.Events;
using System;
using MCSPlatformCommon.Interfaces;
using PrisaDex.MCSPlatform.Interfaces;

namespace PrisaDex.MeasurementSteps.ViewModels
{
    public sealed class M81BcsConfigurationNodeViewModel : ProfileNodeViewModelBase<M81BcsConfigurationNode>
    {
        public M81BcsConfigurationNodeViewModel(IHelpService helpService, IGlobalExecutionService globalExecutionService, IEventAggregator eventAggregator, ISystemConfigurationDataService systemConfigurationDataService, IUserPreferences userPreferences) : base(helpService)
        {
            IsEnabled = true;
            SettingsViewModel = new M81BcsBalancedCurrentSourceSettingsViewModel(eventAggregator, globalExecutionService, systemConfigurationDataService, userPreferences);
        }
        
        /// <summary>
        /// Hides the base Node with the typed node; it is set only by SetModel, so it is null
        /// before then.
        /// </summary>
        public new M81BcsConfigurationNode Node { get; private set; }

        public M81BcsBalancedCurrentSourceSettingsViewModel SettingsViewModel { get; }

        #region Overrides 

        public Type DeviceFilterType => typeof(M81BcsBalancedCurrentSourceDriver);
        public override string HelpTarget => "M81SourceMeasureSystemDriverModule";
        public override string HelpContext => "M81BCSDriverSettings.html";

        public override void SetModel(Node node)
        {
            base.SetModel(node);
            // The cast throws InvalidCastException if a different Node subtype is passed.
            Node = (M81BcsConfigurationNode)node;
            SettingsViewModel.Model = Node.Settings;
        }

        protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            // Navigating back hands callers this view model as the return value.
            navigationReturn.ReturnValue = this;
        }
        
        #endregion
    }
}
