// Stand-in for the host program's start-up: the container with the host services, and module loading in
// dependency order. A module start that stops on a missing WPF assembly is reported and the next module goes on.
namespace PrisaDex.MCSPlatform.Host
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using MCSPlatformCommon.Communicators;
    using MCSPlatformCommon.Drivers;
    using MCSPlatformCommon.Interfaces;
    using MCSPlatformCommon.Models;
    using MCSPlatformCommon.Settings;
    using PrisaDex.MCSPlatform.Interfaces;
    using PrisaDex.MCSPlatform.Models;
    using PrisaDex.MCSPlatform.Sequence.Interfaces;
    using PrisaDex.MLInfrastructure.Interfaces;
    using PrisaDex.MLInfrastructure.Services;
    using Prism.Events;
    using Prism.Ioc;
    using Prism.Modularity;
    using Prism.Regions;
    using Unity;
    using Unity.Lifetime;

    public sealed class StandInHost
    {
        /// <summary>Host modules that are part of the host program and always loaded first.</summary>
        private static readonly string[] HostModules = { "SequenceModule", "ScriptingModule" };

        public StandInHost(TextWriter output = null)
        {
            this.Output = output ?? TextWriter.Null;
            this.Container = new UnityContainerExtension();
            ContainerLocator.SetContainerExtension(this.Container);
            IUnityContainer unity = this.Container.Instance;
            unity.RegisterType<IEventAggregator, EventAggregator>(new ContainerControlledLifetimeManager());
            unity.RegisterType<ILoggerFacade, MemoryLogger>(new ContainerControlledLifetimeManager());
            unity.RegisterType<PrisaDex.MLInfrastructure.Interfaces.ITimer, PeriodicTimer>();
            unity.RegisterType<IGlobalExecutionService, GlobalExecutionService>(new ContainerControlledLifetimeManager());
            unity.RegisterType<IUserPreferences, UserPreferences>(new ContainerControlledLifetimeManager());
            unity.RegisterType<IDataFeedEngine, DataFeedEngine>(new ContainerControlledLifetimeManager());
            unity.RegisterType<IScpiCommunicator, ScpiCommunicator>();
            unity.RegisterType<IScpiQueryBuilder, ScpiQueryBuilder>();
            unity.RegisterType<IWaiter, Waiter>(new ContainerControlledLifetimeManager());
            unity.RegisterType<IMonitorPaneTemplateService, MonitorPaneTemplateService>(new ContainerControlledLifetimeManager());
            unity.RegisterType<IUtilityTemplateService, UtilityTemplateService>(new ContainerControlledLifetimeManager());
            unity.RegisterType<IRegionManager, RegionManager>(new ContainerControlledLifetimeManager());
            unity.RegisterType<IHelpService, HelpService>(new ContainerControlledLifetimeManager());
            unity.RegisterType<IDriverRegistry, DriverRegistry>(new ContainerControlledLifetimeManager());
            unity.RegisterType<IGeneratedSequenceNodeRegistry, GeneratedSequenceNodeRegistry>(new ContainerControlledLifetimeManager());
            unity.RegisterType<IDispatcherService, DispatcherService>(new ContainerControlledLifetimeManager());
            unity.RegisterType<IAppPackModuleRegistry, AppPackModuleRegistry>(new ContainerControlledLifetimeManager());
            unity.RegisterType<ISystemConfigurationDataService, SystemConfigurationDataService>(new ContainerControlledLifetimeManager());
        }

        public UnityContainerExtension Container { get; }

        public TextWriter Output { get; }

        public DriverRegistry Drivers => (DriverRegistry)this.Container.Resolve<IDriverRegistry>();

        public GeneratedSequenceNodeRegistry Nodes => (GeneratedSequenceNodeRegistry)this.Container.Resolve<IGeneratedSequenceNodeRegistry>();

        /// <summary>Each module started: its name, and where its start stopped (empty when it ran through).</summary>
        public List<(string Module, string StoppedAt)> Started { get; } = new List<(string Module, string StoppedAt)>();

        /// <summary>The devices added, in order.</summary>
        public List<DriverBase> Devices { get; } = new List<DriverBase>();

        /// <summary>
        /// Adds a device as the host does: the driver's factory with the driver's default settings, named as given; a
        /// driver that builds its own results tables gets the host's factory for them. A hosted device whose hosted
        /// settings name a host device is linked to it, and the hosted settings of one host's modules become each
        /// other's siblings.
        /// </summary>
        public T AddDevice<T>(string driverName, string deviceName, Action<DeviceSettings> configure = null)
            where T : DriverBase
        {
            var driver = this.Drivers.CreateWithDefaultSettings(driverName, deviceName);
            configure?.Invoke(driver.Settings);
            (driver as IWantAMeasurementResultsFactory)?.SetMeasurementResultsFactory(new MeasurementResultsFactory());
            this.Devices.Add(driver);
            this.Container.Resolve<ISystemConfigurationDataService>().ActiveConfiguration.Devices.Add(new DeviceInfo(driver));
            this.LinkHostedDevices();
            return (T)driver;
        }

        /// <summary>Links every hosted device to the host device its hosted settings name.</summary>
        public void LinkHostedDevices()
        {
            foreach (var host in this.Devices.OfType<HostDriverBase>())
            {
                var hosted = this.Devices.OfType<HostedDriverBase>()
                    .Where(d => d.Settings?.CurrentInterfaceSettings is HostedSettings settings && settings.HostDeviceName == host.Name)
                    .ToList();
                host.HostedDevices.Clear();
                host.HostedDevices.AddRange(hosted);
                hosted.ForEach(d => d.Host = host);
                var siblings = hosted.Select(d => (HostedSettings)d.Settings.CurrentInterfaceSettings).ToList();
                foreach (var settings in siblings)
                {
                    settings.Siblings = siblings;
                }

                siblings.FirstOrDefault()?.CheckAllSiblingsForConflicts();
            }
        }

        /// <summary>Starts the modules in dependency order: RegisterTypes, then OnInitialized.</summary>
        public void LoadModules(params Type[] moduleTypes)
        {
            foreach (Type moduleType in Order(moduleTypes))
            {
                // Prism's own module loader resolves each module type from the container, so the
                // module's constructor parameters are injected. Here Activator.CreateInstance
                // builds the module instead, so a module type needs a public parameterless
                // constructor, or the load throws MissingMethodException.
                var module = (IModule)Activator.CreateInstance(moduleType);
                string registerStop = this.Run(moduleType, nameof(IModule.RegisterTypes), () => module.RegisterTypes(this.Container));
                string initializeStop = this.Run(moduleType, nameof(IModule.OnInitialized), () => module.OnInitialized(this.Container));
                this.Started.Add((moduleType.Name, string.Join(" ", new[] { registerStop, initializeStop }.Where(s => s != null))));
            }
        }

        private static IEnumerable<Type> Order(IEnumerable<Type> moduleTypes)
        {
            var pending = moduleTypes.ToList();
            var loaded = new HashSet<string>(HostModules);
            while (pending.Count > 0)
            {
                // Prism's catalog throws ModuleNotFoundException for a dependency on an unknown
                // module and CyclicDependencyFoundException for a cycle. This ordering counts the
                // names in HostModules as already loaded, and for either case it throws one
                // InvalidOperationException that names every module still pending.
                Type next = pending.FirstOrDefault(t => t.GetCustomAttributes<ModuleDependencyAttribute>().All(d => loaded.Contains(d.ModuleName)))
                    ?? throw new InvalidOperationException("The modules' dependencies can't be met: " + string.Join(", ", pending.Select(t => t.Name)));
                pending.Remove(next);
                // Prism matches dependencies by module name, which a module attribute can set
                // apart from the type name. Here only the type's Name is recorded, so a dependency
                // on a renamed module is never met.
                loaded.Add(next.Name);
                yield return next;
            }
        }

        private string Run(Type moduleType, string step, Action action)
        {
            try
            {
                action();
                return null;
            }
            catch (Exception exception) when (IsMissingWpf(exception))
            {
                string message = $"{moduleType.Name}.{step} stopped: WPF can't load here ({exception.GetBaseException().Message.Split(',')[0]}); the loader goes on.";
                this.Output.WriteLine(message);
                return message;
            }
        }

        private static bool IsMissingWpf(Exception exception)
        {
            Exception inner = exception.GetBaseException();
            return (inner is FileNotFoundException || inner is FileLoadException || inner is TypeLoadException)
                && (inner.Message.Contains("Presentation") || inner.Message.Contains("WindowsBase") || inner.Message.Contains("System.Xaml") || inner.Message.Contains("Telerik"));
        }
    }
}
