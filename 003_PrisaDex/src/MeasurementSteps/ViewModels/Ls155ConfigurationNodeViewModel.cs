/*
 * Backs the editor for an Ls155 configuration node. SetModel stores the node and hands its
 * Settings to an Ls155SettingsViewModel created in the constructor. The view model's own IsEnabled
 * is mirrored to SettingsViewModel.SettingsEnabled, and navigation returns this instance as its
 * result.
 */
using Prism.Events;
using PrisaDex.MCSPlatform;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Interfaces;
using System;
using System.ComponentModel;

namespace PrisaDex.MeasurementSteps.ViewModels
{
    public sealed class Ls155ConfigurationNodeViewModel : ProfileNodeViewModelBase<Ls155ConfigurationNode>
    {
        public Ls155ConfigurationNodeViewModel(IHelpService helpService, IUserPreferences userPreferences, IGlobalExecutionService globalExecutionService, IEventAggregator eventAggregator) : base(helpService)
        {
            IsEnabled = true;
            SettingsViewModel = new Ls155SettingsViewModel(eventAggregator, userPreferences, globalExecutionService);
            // IsEnabled is set before this subscription, so its initial true value is not
            // forwarded through the handler to SettingsEnabled.
            PropertyChanged += OnPropertyChanged;
        }

        public Ls155ConfigurationNode Node { get; private set; }
        public Ls155SettingsViewModel SettingsViewModel { get; }

        public Type DeviceFilterType => typeof(Ls155Driver);
        public override string HelpTarget => "Ls155DriverModule";
        public override string HelpContext => @"LS155Settings.html";

        public override void SetModel(Node node)
        {
            base.SetModel(node);
            // base.SetModel runs first; the cast throws InvalidCastException for any node that is
            // not an Ls155ConfigurationNode.
            Node = (Ls155ConfigurationNode)node;
            SettingsViewModel.Model = Node.Settings;
        }

        protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            navigationReturn.ReturnValue = this;
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IsEnabled))
            {
                SettingsViewModel.SettingsEnabled = IsEnabled;
            }
        }
    }
}
