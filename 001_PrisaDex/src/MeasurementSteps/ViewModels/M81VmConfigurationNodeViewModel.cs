/*
 * Backs the editor for an M81 voltage-measure configuration step. One settings view model is built
 * in the constructor, without user preferences. Each SetModel call stores the typed node and
 * points that settings view model at the node's settings, and navigation returns this view model
 * itself.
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
    public sealed class M81VmConfigurationNodeViewModel : ProfileNodeViewModelBase<M81VmConfigurationNode>
    {
        public M81VmConfigurationNodeViewModel(IHelpService helpService, IGlobalExecutionService globalExecutionService, IEventAggregator eventAggregator)
            : base(helpService)
        {
            IsEnabled = true;
            SettingsViewModel = new M81VoltageMeasureSettingsViewModel(eventAggregator, globalExecutionService);
        }

        public M81VmConfigurationNode Node { get; private set; }

        public M81VoltageMeasureSettingsViewModel SettingsViewModel { get; }

        public Type DeviceFilterType => typeof(M81VoltageMeasureDriver);

        public override string HelpTarget => "M81SourceMeasureSystemDriverModule";

        public override string HelpContext => "M81VMDriverSettings.html";

        /// <summary>
        /// The base call runs first. The casts then throw InvalidCastException for a node that is
        /// not a voltage-measure configuration node or settings that are not DeviceSettings.
        /// </summary>
        public override void SetModel(Node node)
        {
            base.SetModel(node);
            Node = (M81VmConfigurationNode)node;
            SettingsViewModel.Model = (DeviceSettings)Node.Settings;
        }

        protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            navigationReturn.ReturnValue = this;
        }
    }
}
