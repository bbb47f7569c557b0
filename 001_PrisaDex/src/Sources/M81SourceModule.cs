/*
 * Sets up a Prism module that registers simulator factories for three M81 source types in the
 * container and then registers four source drivers with the driver registry. Each driver has a
 * factory method that resolves the driver from the stored container and assigns the given
 * settings. Registration passes one instance built with null settings together with that factory.
 * The container field is assigned at the start of OnInitialized, and every factory method relies
 * on it being set.
 */
namespace PrisaDex.Sources
{
    using PrisaDex.MLInfrastructure.PrismExtensions;
    using MCSPlatformCommon.Drivers;
    using MCSPlatformCommon.Settings;
    using Prism.Ioc;
    using Prism.Modularity;
    using System;

    public partial class M81SourceModule : IModule
    {
        private IContainerProvider container;

        public void OnInitialized(IContainerProvider containerProvider)
        {
            this.container = containerProvider;

            // The source measure unit and BCS simulator factories ignore their settings argument;
            // only the voltage source simulator is constructed from the settings.
            this.container.RegisterCustomFactory<Func<M81SourceSettingsBase, M81SourceMeasureUnitSimulator>>(() =>
                new Func<M81SourceSettingsBase, M81SourceMeasureUnitSimulator>(_
                    => new M81SourceMeasureUnitSimulator(true, true)));

            this.container.RegisterCustomFactory<Func<M81SourceSettingsBase, M81BcsBalancedCurrentSourceSimulator>>(() =>
                new Func<M81SourceSettingsBase, M81BcsBalancedCurrentSourceSimulator>(_
                    => new M81BcsBalancedCurrentSourceSimulator()));

            this.container.RegisterCustomFactory<Func<M81SourceSettingsBase, M81VoltageSourceSimulator>>(() =>
                new Func<M81SourceSettingsBase, M81VoltageSourceSimulator>(
                    settings => new M81VoltageSourceSimulator(settings)));

            // Driver constructors take their simulator factory as a parameter, as the BCS driver
            // shows, so drivers are resolved only after the factories above are registered.
            var registry = containerProvider.Resolve<IDriverRegistry>();

            this.RegisterM81SourceMeasureUnitDriver(registry);
            this.RegisterM81BcsBalancedCurrentSourceDriver(registry);
            this.RegisterM81VoltageSourceDriver(registry);
            this.RegisterM81BncAdapterDriver(registry);
        }

        private void RegisterM81SourceMeasureUnitDriver(IDriverRegistry registry)
        {
            // A driver built with null settings is registered as the default entry, together with
            // the factory that creates later instances.
            var defaultDriver = this.M81SourceMeasureUnitDriverFactory(null);
            registry.Register(
                defaultDriver,
                this.M81SourceMeasureUnitDriverFactory);
        }

        private void RegisterM81BcsBalancedCurrentSourceDriver(IDriverRegistry registry)
        {
            var defaultDriver = this.M81BcsBalancedCurrentSourceDriverFactory(null);
            registry.Register(
                defaultDriver,
                this.M81BcsBalancedCurrentSourceDriverFactory);
        }

        private void RegisterM81VoltageSourceDriver(IDriverRegistry registry)
        {
            var defaultDriver = this.M81VoltageSourceDriverFactory(null);
            registry.Register(
                defaultDriver,
                this.M81VoltageSourceDriverFactory);
        }

        private void RegisterM81BncAdapterDriver(IDriverRegistry registry)
        {
            var defaultDriver = this.M81BncAdapterDriverFactory(null);
            registry.Register(
                defaultDriver,
                this.M81BncAdapterDriverFactory);
        }

        private M81SourceMeasureUnitDriver M81SourceMeasureUnitDriverFactory(DeviceSettings? settings)
        {
            // The settings may be null, as they are for the default registrations above.
            var driver = this.container.Resolve<M81SourceMeasureUnitDriver>();
            driver.Settings = settings;
            return driver;
        }

        private M81BcsBalancedCurrentSourceDriver M81BcsBalancedCurrentSourceDriverFactory(DeviceSettings? settings)
        {
            var driver = this.container.Resolve<M81BcsBalancedCurrentSourceDriver>();
            driver.Settings = settings;
            return driver;
        }

        private M81VoltageSourceDriver M81VoltageSourceDriverFactory(DeviceSettings? settings)
        {
            var driver = this.container.Resolve<M81VoltageSourceDriver>();
            driver.Settings = settings;
            return driver;
        }

        private M81BncAdapterVoltageSourceDriver M81BncAdapterDriverFactory(DeviceSettings? settings)
        {
            var driver = this.container.Resolve<M81BncAdapterVoltageSourceDriver>();
            driver.Settings = settings;
            return driver;
        }
    }
}
