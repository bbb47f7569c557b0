namespace PrisaDex.Sources
{
    using PrisaDex.Measures;
    using PrisaDex.Sources.ViewModels;
    using PrisaDex.Sources.Views;
    using Prism.Ioc;
    using Prism.Modularity;

    public partial class M81SourceModule : IModule
    {
        /// <summary>
        /// The mappings the source drivers' constructors need that the host does not provide, then
        /// the settings views their ShowProperties navigate to by name.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Every source driver builds its own sweep API through Func<IM81SourceSweepApiProvider>.
            containerRegistry.Register<IM81SourceSweepApiProvider, M81SourceSweepApi>();

            // The SMU driver builds its measure side through this factory (implemented in Measures).
            containerRegistry.Register<IM81SmuMeasureDriverFactory, M81SmuMeasureDriverFactory>();

            this.RegisterViews(containerRegistry);
        }

        /// <summary>
        /// Kept apart because the views are WPF: registering them loads WPF, which only Windows has.
        /// </summary>
        private void RegisterViews(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterForNavigation<M81VoltageSourceSettingsView, M81VoltageSourceSettingsViewModel>(nameof(M81VoltageSourceSettingsView));
            containerRegistry.RegisterForNavigation<M81BcsBalancedCurrentSourceSettingsView, M81BcsBalancedCurrentSourceSettingsViewModel>("M81BcsBalancedCurrentSourceSettingsView");
            containerRegistry.RegisterForNavigation<M81BncAdapterSourceSettingsView, M81SourceSettingsViewModelBase>("M81BncAdapterSourceSettingsView");
            containerRegistry.RegisterForNavigation<M81SourceMeasureUnitSettingsView, M81SourceMeasureUnitSettingsViewModel>("M81SourceMeasureUnitSettingsView");
        }
    }
}
