/*
 * Backs a settings page that binds a hosted device to a host device. OnNavigatedTo takes the model
 * and the device collection from navigation parameters. It then fills HostDevices with an
 * "<Unspecified>" entry plus the devices whose driver type matches the model's host type, and
 * refreshes the enable-state properties. The selected host is stored on the model as a hash code
 * and found again by comparing hash codes. Referencing by channel and referencing by module name
 * are two views of a single model flag, and each setter ends by re-raising the dependent enable
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using MCSPlatformCommon.Models;
using Prism.Events;
using Prism.Regions;

namespace PrisaDex.ViewModels;

public class M81HostedSettingsViewModel : SettingViewModelBase<M81HostedSettings>
{
    private DevicesCollection devices;

    public M81HostedSettingsViewModel(IEventAggregator eventAggregator)
        : base(eventAggregator)
    {
        // Keyed by device settings name, so two matching devices with the same name would make
        // Dictionary.Add throw during population.
        this.HostDevices = new Dictionary<string, DeviceInfo>();
    }

    public Dictionary<string, DeviceInfo> HostDevices { get; }

    /// <summary>
    /// The inverse of the model flag. The setter goes through IsReferencedByModuleName so that the
    /// model update, notification and appearance refresh happen in one place.
    /// </summary>
    public bool IsReferencedByChannel
    {
        get
        {
            return !this.Model.IsReferencedByModuleName;
        }
        set
        {
            if (this.IsReferencedByChannel != value)
            {
                this.IsReferencedByModuleName = !value;
            }
        }
    }

    public DeviceInfo SelectedHostDevice
    {
        get
        {
            // Returns null when no listed device has the stored hash; the null "<Unspecified>"
            // entry is skipped by the lookup.
            return this.GetDeviceInfo(this.Model.HostDeviceHashCode);
        }
        set
        {
            if (value == null)
            {
                // Passing null clears the host selection on the model.
                this.Model.SetHostDevice(null);
            }
            else
            {
                this.Model.SetHostDevice(value);
            }
            this.RaisePropertyChanged("SelectedHostDevice");
            this.UpdateAppearance();
        }
    }

    public bool IsHostDeviceSelected
    {
        get
        {
            return this.Model.IsResolved;
        }
    }

    public IEnumerable<string> ChannelNames => this.Model.ChannelNames;

    public string SelectedChannelName
    {
        get
        {
            return this.Model.SelectedChannelName;
        }
        set
        {
            this.Model.SelectedChannelName = value;
            this.RaisePropertyChanged("SelectedChannelName");
            this.UpdateAppearance();
        }
    }

    public bool IsReferencedByModuleName
    {
        get
        {
            return this.Model.IsReferencedByModuleName;
        }
        set
        {
            if (this.Model.IsReferencedByModuleName != value)
            {
                this.Model.IsReferencedByModuleName = value;
                this.RaisePropertyChanged("IsReferencedByModuleName");
                this.UpdateAppearance();
            }
        }
    }

    public string ModuleName
    {
        get
        {
            return this.Model.ModuleName;
        }
        set
        {
            if (this.Model.ModuleName != value)
            {
                this.Model.ModuleName = value;
                this.RaisePropertyChanged("ModuleName");
                this.UpdateAppearance();
            }
        }
    }

    /// <summary>
    /// With a host selected and module-name referencing on, the module name box is enabled and the
    /// channel selector is disabled; with no host selected, all four are disabled.
    /// </summary>
    public bool IsReferencedByChannelEnabled => this.IsHostDeviceSelected;

    public bool IsSelectedChannelEnabled => this.IsHostDeviceSelected && this.IsReferencedByChannel;

    public bool IsReferencedByNameEnabled => this.IsHostDeviceSelected;

    public bool IsModuleNameEnabled => this.IsHostDeviceSelected && this.IsReferencedByModuleName;

    public override void OnNavigatedTo(NavigationContext navigationContext)
    {
        base.OnNavigatedTo(navigationContext);

        // Both parameters must exist with these types, or the casts throw. They are read before
        // population because PopulateFilteredHostDevices uses both.
        this.Model = (M81HostedSettings) navigationContext.Parameters["InterfaceSettings"];
        this.devices = (DevicesCollection) navigationContext.Parameters["DevicesCollection"];

        this.PopulateFilteredHostDevices();
        this.UpdateAppearance();
    }

    /// <summary>
    /// Virtual so derived view models can also raise their own dependent properties.
    /// </summary>
    protected virtual void UpdateAppearance()
    {
        this.RaisePropertyChanged("IsReferencedByChannelEnabled");
        this.RaisePropertyChanged("IsSelectedChannelEnabled");
        this.RaisePropertyChanged("IsReferencedByNameEnabled");
        this.RaisePropertyChanged("IsModuleNameEnabled");
        this.RaisePropertyChanged("SelectedHostDevice");
    }

    private DeviceInfo GetDeviceInfo(int hashCode)
    {
        if (this.HostDevices == null)
        {
            this.PopulateFilteredHostDevices();
        }

        return this.HostDevices.Values.FirstOrDefault(d => d != null && d.GetHashCode() == hashCode);
    }

    /// <summary>
    /// Rebuilt from scratch each time, with the null "&lt;Unspecified&gt;" entry always first so
    /// the user can clear the selection.
    /// </summary>
    private void PopulateFilteredHostDevices()
    {
        this.HostDevices.Clear();
        this.HostDevices.Add("<Unspecified>", null);
        foreach (DeviceInfo device in this.devices)
        {
            if (device.DriverInfo.Type == this.Model.HostDeviceType)
            {
                this.HostDevices.Add(device.DeviceSettings.Name, device);
            }
        }
    }
}
