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

        /// <summary>The region manager of the editor's view (a scope of its own when the view model asks for one).</summary>
        public IRegionManager RegionManager { get; set; }

        public virtual void SetModel(Node node)
        {
            this.Model = (T)node;
        }

        protected virtual void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            navigationReturn.ReturnValue = this.Model;
        }

        /// <summary>Called when the editor is left: the view model lets go of the step's events.</summary>
        protected virtual void UnMapNodeEvents()
        {
        }
    }
}

namespace PrisaDex.MCSPlatform.Utilities.ViewModels
{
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

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (navigationContext.Parameters["DeviceSettings"] is DeviceSettings settings)
            {
                this.Model = settings;
            }
        }

        public virtual bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        protected virtual void HandleSetModel()
        {
        }
    }
}
