/*
 * Connects an M81 BNC source configuration node to a voltage source settings view model. The
 * constructor creates the settings view model with the event, execution, system configuration and
 * preference services. SetModel runs the base setup, stores the typed node, binds its Settings and
 * then validates the node.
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
    public sealed class M81BncSourceConfigurationNodeViewModel : ProfileNodeViewModelBase<M81BncSourceConfigurationNode>
    {
        public M81BncSourceConfigurationNodeViewModel(IHelpService helpService, IGlobalExecutionService globalExecutionService, IEventAggregator eventAggregator, ISystemConfigurationDataService systemConfigurationDataService, IUserPreferences userPreferences) : base(helpService)
        {
            IsEnabled = true;
            SettingsViewModel =
                new M81VoltageSourceSettingsViewModel(eventAggregator, globalExecutionService, systemConfigurationDataService, userPreferences);
        }
        
        /// <summary>
        /// Hides the base Node with the typed node; it is set only by SetModel, so it is null
        /// before then.
        /// </summary>
        public new M81BncSourceConfigurationNode Node { get; private set; }

        public M81VoltageSourceSettingsViewModel SettingsViewModel { get; }

        #region Overrides

        public Type DeviceFilterType => typeof(M81BncAdapterVoltageSourceDriver);
        public override string HelpTarget => "M81SourceMeasureSystemDriverModule";
        public override string HelpContext => "M81BncSourceSettings.html";

        public override void SetModel(Node node)
        {
            base.SetModel(node);
            Node = (M81BncSourceConfigurationNode)node;
            SettingsViewModel.Model = Node.Settings;
            // Validation runs last, after the settings view model has been given the node's
            // Settings.
            Node.ValidateModel();
        }

        protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            navigationReturn.ReturnValue = this;
        }
        
        #endregion
    }
}
