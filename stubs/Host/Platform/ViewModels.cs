// Stand-in for the host's editor view-model bases (PrisaDex.MCSPlatform.*.ViewModels). The editors are WPF.
namespace PrisaDex.MCSPlatform.Sequence.ViewModels
{
    using PrisaDex.MCSPlatform.Interfaces;
    using PrisaDex.MCSPlatform.Models;
    using PrisaDex.MLInfrastructure.PrismExtensions;
    using Prism.Mvvm;
    using Prism.Regions;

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

        /// <summary>The host's region manager; a scoped one for an editor that asks for its own scope (ICreateRegionManagerScope).</summary>
        public IRegionManager RegionManager { get; set; }

        public virtual void SetModel(Node node)
        {
            this.Model = (T)node;
        }

        /// <summary>The host calls this when the editor lets go of its step: the editor drops its handlers on it.</summary>
        protected virtual void UnMapNodeEvents()
        {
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
    public abstract class DeviceSettingsTabViewModelBase : BindableBase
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

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (navigationContext.Parameters["DeviceSettings"] is DeviceSettings settings)
            {
                this.Model = settings;
            }
        }

        /// <summary>The settings hold validation errors.</summary>
        public bool HasErrors => this.model?.HasErrors == true;

        /// <summary>The settings' validation messages, one a line.</summary>
        public string DisplayErrors => this.model == null ? string.Empty : string.Join(Environment.NewLine, this.model.Errors.Select(e => e.ErrorMessage));

        /// <summary>Set when the tab shows errors (the host marks the tab's header).</summary>
        public bool TabHasErrors { get; private set; }

        /// <summary>Tells every binding to read again.</summary>
        public void RaiseAllPropertiesChanged() => this.RaisePropertyChanged(null);

        protected virtual void HandleSetModel()
        {
        }

        /// <summary>A change of the settings; a tab subscribes it to its model as it needs.</summary>
        protected virtual void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>Marks the tab with the settings' error state.</summary>
        protected void SetTabErrorState()
        {
            this.TabHasErrors = this.HasErrors;
            this.RaisePropertyChanged(nameof(this.TabHasErrors));
        }
    }
}
