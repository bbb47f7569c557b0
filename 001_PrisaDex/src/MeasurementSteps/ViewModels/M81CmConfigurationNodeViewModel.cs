/*
 * Backs the editor for an M81 current-measure configuration step. The constructor builds one
 * settings view model that lasts as long as this object. Each SetModel call stores the typed node
 * and points that settings view model at the node's settings. Navigation hands this view model
 * back as its return value.
 */
using System;
using PrisaDex.Measures;
using PrisaDex.Measures.ViewModels;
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
    public sealed class M81CmConfigurationNodeViewModel : ProfileNodeViewModelBase<M81CmConfigurationNode>
    {
        public M81CmConfigurationNodeViewModel(IHelpService helpService, IGlobalExecutionService globalExecutionService, IEventAggregator eventAggregator, IUserPreferences userPreferences)
            : base(helpService)
        {
            IsEnabled = true;
            SettingsViewModel = new M81CurrentMeasureSettingsViewModel(eventAggregator, globalExecutionService, userPreferences);
        }

        public M81CmConfigurationNode Node { get; private set; }

        public M81CurrentMeasureSettingsViewModel SettingsViewModel { get; }

        public Type DeviceFilterType => typeof(M81CurrentMeasureDriver);

        public override string HelpTarget => "M81SourceMeasureSystemDriverModule";

        public override string HelpContext => "M81CMDriverSettings.html";

        /// <summary>
        /// The base call runs first. The casts then throw InvalidCastException if the node is not
        /// an M81 current-measure configuration node or its settings are not DeviceSettings.
        /// </summary>
        public override void SetModel(Node node)
        {
            base.SetModel(node);
            Node = (M81CmConfigurationNode)node;
            SettingsViewModel.Model = (DeviceSettings)Node.Settings;
        }

        protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            navigationReturn.ReturnValue = this;
        }
    }
}
