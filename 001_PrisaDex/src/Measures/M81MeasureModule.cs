/*
 * Wires the M81 measure drivers into the platform once the application has started. OnInitialized
 * stores the container and registers factories that give each driver a new voltage or current
 * simulator. It then registers three drivers with the driver registry, each as a default driver
 * built with null settings plus a factory method. Every factory resolves a new driver from the
 * stored container and attaches the given settings, so the container must be stored before any
 * driver is registered.
 */
using System;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Modularity;

namespace PrisaDex.Measures
{
    public partial class M81MeasureModule : IModule
    {
        /// <summary>
        /// Set only in OnInitialized and read by the three driver factories, which would fail on a
        /// null container if called earlier.
        /// </summary>
        private IContainerProvider container;

        #region IModule Members

        // Called after all modules have been loaded, intialized and MainWindow instance has been
        // created
        public void OnInitialized(IContainerProvider containerProvider)
        {
            container = containerProvider;

            // The settings argument is ignored, so every call of the resulting delegate builds a
            // new simulator whatever settings are passed.
            container.RegisterCustomFactory<Func<M81MeasureSettingsBase, M81VoltageMeasureSimulator>>(
                () => (Func<M81MeasureSettingsBase, M81VoltageMeasureSimulator>)((M81MeasureSettingsBase _) =>
                    new M81VoltageMeasureSimulator()));

            container.RegisterCustomFactory<Func<M81MeasureSettingsBase, M81CurrentMeasureSimulator>>(
                () => (Func<M81MeasureSettingsBase, M81CurrentMeasureSimulator>)((M81MeasureSettingsBase _) =>
                    new M81CurrentMeasureSimulator()));

            // The simulator factories are registered first because the default drivers below are
            // resolved from the container, and their constructors take those delegates.
            var registry = containerProvider.Resolve<IDriverRegistry>();
            RegisterM81VoltageMeasureDriver(registry);
            RegisterM81CurrentMeasureDriver(registry);
            RegisterM81BncAdapterMeasureDriver(registry);
        }
        #endregion

        private void RegisterM81VoltageMeasureDriver(IDriverRegistry registry)
        {
            var defaultDriver = M81VoltageMeasureDriverFactory(null);
            registry.Register(defaultDriver, M81VoltageMeasureDriverFactory);
        }

        private void RegisterM81CurrentMeasureDriver(IDriverRegistry registry)
        {
            var defaultDriver = M81CurrentMeasureDriverFactory(null);
            registry.Register(defaultDriver, M81CurrentMeasureDriverFactory);
        }

        private void RegisterM81BncAdapterMeasureDriver(IDriverRegistry registry)
        {
            var defaultDriver = M81BncAdapterMeasureDriverFactory(null);
            registry.Register(defaultDriver, M81BncAdapterMeasureDriverFactory);
        }

        private M81VoltageMeasureDriver M81VoltageMeasureDriverFactory(DeviceSettings settings)
        {
            var driver = container.Resolve<M81VoltageMeasureDriver>();
            ((DriverBase)driver).Settings = settings;
            return driver;
        }

        private M81CurrentMeasureDriver M81CurrentMeasureDriverFactory(DeviceSettings settings)
        {
            var driver = container.Resolve<M81CurrentMeasureDriver>();
            ((DriverBase)driver).Settings = settings;
            return driver;
        }

        private M81BncAdapterVoltageMeasureDriver M81BncAdapterMeasureDriverFactory(DeviceSettings settings)
        {
            var driver = container.Resolve<M81BncAdapterVoltageMeasureDriver>();
            ((DriverBase)driver).Settings = settings;
            return driver;
        }
    }
}
