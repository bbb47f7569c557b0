// Stand-in for the host's system configuration (MCSPlatformCommon.Models, PrisaDex.MCSPlatform.Interfaces,
// PrisaDex.MCSPlatform.Utilities.ViewModels): the devices configured in the host, as the settings editors see them.
namespace MCSPlatformCommon.Models
{
    using System;
    using System.Collections.ObjectModel;
    using MCSPlatformCommon.Drivers;
    using MCSPlatformCommon.Settings;

    /// <summary>The driver a configured device uses.</summary>
    public class DriverInfo
    {
        public DriverInfo(Type type, string name)
        {
            this.Type = type;
            this.Name = name;
        }

        public Type Type { get; }

        public string Name { get; }
    }

    public partial class DeviceInfo
    {
        /// <summary>The device's settings while the device is present.</summary>
        public DeviceSettings DeviceSettings => this.Device?.Settings;

        /// <summary>The driver of the device while it is present.</summary>
        public DriverInfo DriverInfo => this.Device == null ? null : new DriverInfo(this.Device.GetType(), this.DriverName);
    }

    /// <summary>The devices of a system configuration.</summary>
    public class DevicesCollection : ObservableCollection<DeviceInfo>
    {
    }
}

namespace PrisaDex.MCSPlatform.Interfaces
{
    using MCSPlatformCommon.Models;

    /// <summary>A system configuration: the devices the host has set up.</summary>
    public class SystemConfiguration
    {
        public DevicesCollection Devices { get; } = new DevicesCollection();
    }

    /// <summary>The configuration in use, and the one being edited (null when none is).</summary>
    public interface ISystemConfigurationDataService
    {
        SystemConfiguration ActiveConfiguration { get; }

        SystemConfiguration WorkingConfiguration { get; }
    }
}

namespace PrisaDex.MCSPlatform.Utilities.ViewModels
{
    using Prism.Events;
    using Prism.Mvvm;
    using Prism.Regions;

    /// <summary>The editor of one settings object (e.g. a device's interface settings); WPF, shown only by the host.</summary>
    public abstract class SettingViewModelBase<T> : BindableBase
        where T : class
    {
        private T model;

        protected SettingViewModelBase(IEventAggregator eventAggregator)
        {
            this.EventAggregator = eventAggregator;
        }

        public T Model
        {
            get => this.model;
            set => this.SetProperty(ref this.model, value);
        }

        protected IEventAggregator EventAggregator { get; }

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
        }
    }
}
