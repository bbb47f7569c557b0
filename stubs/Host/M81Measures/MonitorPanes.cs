// Stand-in for the host's monitor window: when a device is added, the host builds its monitor pane through the
// driver's AddToMonitorPane. The pane's view is WPF and can't be built here. Where a driver's pane start stops on
// WPF, the stand-in does what that start does before it builds the view: the panes of the module drivers the driver
// holds, then the driver's data channels.
namespace PrisaDex.MCSPlatform.Host
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using MCSPlatformCommon.Drivers;
    using PrisaDex.MLInfrastructure.Interfaces;

    public static class MonitorPanes
    {
        /// <summary>Builds the device's monitor pane as the host's monitor window does.</summary>
        public static void AddToMonitorPane(this StandInHost host, DriverBase driver)
        {
            try
            {
                driver.AddToMonitorPane(host.Container.Resolve<IMonitorPaneTemplateService>());
            }
            catch (Exception exception) when (IsMissingWpf(exception))
            {
                host.Output.WriteLine($"{driver.Name}: the monitor pane's view is WPF and can't be built here; its data channels are set up.");
                var heldDrivers = driver.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .Where(p => typeof(IDriver).IsAssignableFrom(p.PropertyType) && !typeof(HostDriverBase).IsAssignableFrom(p.PropertyType))
                    .Select(p => p.GetValue(driver))
                    .OfType<DriverBase>();
                foreach (var held in heldDrivers.Distinct().ToList())
                {
                    host.AddToMonitorPane(held);
                }

                driver.GetType()
                    .GetMethod("InstantiateDataChannels", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null)
                    ?.Invoke(driver, null);
            }
        }

        private static bool IsMissingWpf(Exception exception)
        {
            Exception inner = exception.GetBaseException();
            return (inner is FileNotFoundException || inner is FileLoadException) && (inner.Message.Contains("Presentation") || inner.Message.Contains("WindowsBase"));
        }
    }
}
