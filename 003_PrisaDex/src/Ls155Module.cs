/*
 * A Prism module that wires the LS155 instrument into the platform. RegisterTypes registers the
 * settings view for navigation by name. OnInitialized stores the container, adds a simulator
 * factory and serializer known types for Ls155ConfigurationNode, registers the driver with its
 * factory, and adds a sequence-node group with one configuration node. The driver factory resolves
 * from the stored container, so it works only after OnInitialized has set that container.
 */
namespace PrisaDex
{
    using System;
    using System.Windows.Controls;
    using PrisaDex.MCSPlatform.Models;
    using PrisaDex.MCSPlatform.Sequence.Enums;
    using PrisaDex.MCSPlatform.Sequence.Interfaces;
    using PrisaDex.MCSPlatform.Sequence.Models;
    using PrisaDex.MeasurementSteps;
    using PrisaDex.MLInfrastructure;
    using PrisaDex.MLInfrastructure.PrismExtensions;
    using MCSPlatformCommon.Drivers;
    using MCSPlatformCommon.Settings;
    using Prism.Ioc;
    using Prism.Modularity;

    /// <summary>
    /// Acts as the entry point for the Ls155DriverModule.
    /// </summary>
    public sealed class Ls155Module : IModule
    {
        /// <summary>
        /// The module name.
        /// </summary>
        public const string Ls155Name = "PrisaDex Instruments";
        /// <summary>
        /// Assigned in OnInitialized; Ls155DriverFactory resolves drivers from it.
        /// </summary>
        private IContainerProvider container;

        /// <summary>
        /// Registers the views that are navigated to by name.
        /// </summary>
        /// <param name="containerRegistry">An instance of the IContainerRegistry interface.</param>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            RegisterViews(containerRegistry);
        }

        private static void RegisterViews(IContainerRegistry containerRegistry)
        {
            // The navigation name must match the "Ls155SettingsView" that
            // Ls155Settings.ShowProperties requests.
            containerRegistry.RegisterForNavigation<Ls155SettingsView, Ls155SettingsViewModel>("Ls155SettingsView");
        }

        /// <summary>
        /// Method that will be called when the module has been initialized.
        /// </summary>
        /// <param name="containerProvider">An instance of the IContainerProvider interface.</param>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            this.container = containerProvider;

            // Lets consumers build an Ls155Simulator for a given Ls155Settings instance.
            this.container.RegisterCustomFactory<Func<Ls155Settings, Ls155Simulator>>(() => new Func<Ls155Settings, Ls155Simulator>(settings => new Ls155Simulator(settings)));

            // Lets the serializer handle Ls155ConfigurationNode inside ProfileSequence and
            // NodeList graphs.
            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(Ls155ConfigurationNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(Ls155ConfigurationNode));
            SerializerKnownTypes.RegisterType(typeof(ProfileSequence), typeof(Ls155ConfigurationNode));
            SerializerKnownTypes.RegisterType(typeof(NodeList), typeof(Ls155ConfigurationNode));

            // RegisterLs155Driver runs after the container field is set, which its factory call
            // requires.
            IDriverRegistry driverRegistry = containerProvider.Resolve<IDriverRegistry>();
            this.RegisterLs155Driver(driverRegistry);

            IGeneratedSequenceNodeRegistry nodeRegistry = containerProvider.Resolve<IGeneratedSequenceNodeRegistry>();
            this.RegisterNodes(nodeRegistry);
        }

        private void RegisterLs155Driver(IDriverRegistry registry)
        {
            // The registry receives one driver resolved with null settings, plus the factory
            // method for building drivers with given settings.
            var ls155Driver = this.Ls155DriverFactory(null);
            registry.Register(ls155Driver, this.Ls155DriverFactory);
        }

        private Ls155Driver Ls155DriverFactory(DeviceSettings settings)
        {
            var ls155Driver = this.container.Resolve<Ls155Driver>();
            ls155Driver.Settings = settings;

            return ls155Driver;
        }

        private void RegisterNodes(IGeneratedSequenceNodeRegistry nodeRegistry)
        {
            // Both images are loaded from the MCSPlatform.Sequence assembly's resources.
            Image groupImage = ImageResourceLoader.LoadImageFromAssembly("MCSPlatform.Sequence", "PrisaDexInstruments.png");

            nodeRegistry.AddGroup(Ls155Name, groupImage);

            Image nodeImage = ImageResourceLoader.LoadImageFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");

            var description = "Changes the settings on a ls155 instrument";

            // Registers the node as an Action under the "Electrical" group, in a subgroup named
            // after the module.
            var configurationNodeInfo = new StepNodeInfo(
                typeof(Ls155ConfigurationNode),
                NodeCategory.Action,
                "PrisaDex Ls155 Configuration",
                description,
                groupName: "Electrical",
                subGroupName: Ls155Name,
                iconImage: nodeImage);

            nodeRegistry.Register(configurationNodeInfo);
        }
    }
}
