using PrisaDex.Measures.ViewModels;
using PrisaDex.Measures.Views;
using Prism.Ioc;

namespace PrisaDex.Measures
{
    public partial class M81MeasureModule
    {
        #region IModule Members

        /// <summary>
        /// Registers what the drivers' constructors ask for and no other module provides, then the
        /// measure settings views that the settings' ShowProperties navigate to by name.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // The SMU source driver builds its measure part through this factory.
            containerRegistry.Register<IM81SmuMeasureDriverFactory, M81SmuMeasureDriverFactory>();

            // The views are WPF, so they are registered last and in a method of their own.
            RegisterViews(containerRegistry);
        }

        #endregion

        private static void RegisterViews(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterForNavigation<M81VoltageMeasureSettingsView, M81VoltageMeasureSettingsViewModel>("M81VoltageMeasureSettingsView");
            containerRegistry.RegisterForNavigation<M81CurrentMeasureSettingsView, M81CurrentMeasureSettingsViewModel>("M81CurrentMeasureSettingsView");
            containerRegistry.RegisterForNavigation<M81BncAdapterMeasureSettingsView, M81BncMeasureSettingsViewModel>("M81BncAdapterMeasureSettingsView");
        }
    }
}
