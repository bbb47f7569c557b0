// Stand-in for the host's editor view-model bases (PrisaDex.MCSPlatform.*.ViewModels). The editors are WPF.
namespace PrisaDex.MCSPlatform.Sequence.ViewModels
{
    using PrisaDex.MCSPlatform.Interfaces;
    using PrisaDex.MCSPlatform.Models;
    using PrisaDex.MLInfrastructure.PrismExtensions;
    using Prism.Mvvm;

    /// <summary>The editor of one step.</summary>
    public abstract class ProfileNodeViewModelBase<T> : BindableBase
        where T : Node
    {
        private bool isEnabled;

        protected ProfileNodeViewModelBase(IHelpService helpService)
        {
            this.HelpService = helpService;
        }

        public T Model { get; private set; }

        public bool IsEnabled
        {
            get => this.isEnabled;
            set => this.SetProperty(ref this.isEnabled, value);
        }

        public virtual string HelpTarget => string.Empty;

        public virtual string HelpContext => string.Empty;

        protected IHelpService HelpService { get; }

        public virtual void SetModel(Node node)
        {
            this.Model = (T)node;
        }

        protected virtual void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            navigationReturn.ReturnValue = this.Model;
        }
    }
}

namespace PrisaDex.MCSPlatform.Utilities.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using MCSPlatformCommon.Interfaces;
    using MCSPlatformCommon.Settings;
    using Prism.Events;
    using Prism.Mvvm;
    using Prism.Regions;

    /// <summary>A tab of the device settings editor; the settings arrive under the "DeviceSettings" navigation key.</summary>
    public abstract class DeviceSettingsTabViewModelBase : BindableBase, INavigationAware
    {
        private DeviceSettings model;
        private string title;

        protected DeviceSettingsTabViewModelBase(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService)
        {
            this.EventAggregator = eventAggregator;
            this.GlobalExecutionService = globalExecutionService;
        }

        public DeviceSettings Model
        {
            get => this.model;
            set
            {
                if (this.SetProperty(ref this.model, value))
                {
                    this.HandleSetModel();
                    this.RaisePropertyChanged(null);
                }
            }
        }

        public string Title
        {
            get => this.title;
            set => this.SetProperty(ref this.title, value);
        }

        protected IEventAggregator EventAggregator { get; }

        protected IGlobalExecutionService GlobalExecutionService { get; }

        public bool HasErrors => this.Model?.HasErrors == true;

        /// <summary>The settings' validation messages, one a line.</summary>
        public string DisplayErrors => this.Model == null ? string.Empty : string.Join(Environment.NewLine, this.Model.Errors.Select(e => e.ErrorMessage));

        /// <summary>Whether the tab shows itself in error.</summary>
        public bool TabHasErrors { get; private set; }

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (navigationContext.Parameters["DeviceSettings"] is DeviceSettings settings)
            {
                this.Model = settings;
            }
        }

        public virtual bool IsNavigationTarget(NavigationContext navigationContext) => true;

        /// <summary>Tells the view that every property may have changed.</summary>
        public void RaiseAllPropertiesChanged() => this.RaisePropertyChanged(string.Empty);

        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        protected virtual void HandleSetModel()
        {
        }

        protected void SetTabErrorState()
        {
            this.TabHasErrors = this.HasErrors;
            this.RaisePropertyChanged(nameof(this.TabHasErrors));
        }

        /// <summary>The settings changed: their validation may have too.</summary>
        protected virtual void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.RaisePropertyChanged(nameof(this.HasErrors));
            this.RaisePropertyChanged(nameof(this.DisplayErrors));
            this.SetTabErrorState();
        }
    }
}
