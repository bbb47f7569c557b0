/*
 * Connects an M81 BNC measure configuration node to a measure settings view model. The constructor
 * creates the settings view model, and SetModel later points it at the node's Settings. Unlike the
 * BNC source and BCS view models, SetModel assigns Node and the settings model before calling
 * base.SetModel, so both are already in place during the base setup.
 */
using Prism.Events;
using System;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.Measures;
using PrisaDex.Measures.ViewModels;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Interfaces;
using PrisaDex.MCSPlatform.Interfaces;

namespace PrisaDex.MeasurementSteps.ViewModels
{
    public sealed class M81BncMeasureConfigurationNodeViewModel : ProfileNodeViewModelBase<M81BncMeasureConfigurationNode>
    {
        public M81BncMeasureConfigurationNodeViewModel(IHelpService helpService, IGlobalExecutionService globalExecutionService, IEventAggregator eventAggregator) : base(helpService)
        {
            IsEnabled = true;
            SettingsViewModel = new M81BncMeasureSettingsViewModel(eventAggregator, globalExecutionService);
        }
        
        public new M81BncMeasureConfigurationNode Node { get; private set; }

        /// <summary>
        /// Typed as the base settings view model, though the constructor always supplies an
        /// M81BncMeasureSettingsViewModel.
        /// </summary>
        public M81MeasureSettingsViewModelBase SettingsViewModel { get; }

        public Type DeviceFilterType => typeof(M81BncAdapterVoltageMeasureDriver);

        #region Overrides

        public override string HelpTarget => "M81SourceMeasureSystemDriverModule";
        public override string HelpContext => "M81BncAdapterMeasureDriverSettings.html";

        public override void SetModel(Node node)
        {
            Node = (M81BncMeasureConfigurationNode)node;
            SettingsViewModel.Model = Node.Settings;
            base.SetModel(node);
        }

        protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            navigationReturn.ReturnValue = this;
        }
        
        #endregion
    }
}
