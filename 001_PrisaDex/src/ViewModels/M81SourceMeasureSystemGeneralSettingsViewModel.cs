/*
 * Backs a device-settings tab whose properties read and write fields of the settings object passed
 * as the "DeviceSettings" navigation parameter, and each setter raises change notification. Every
 * getter dereferences m81Settings, so bindings only work after OnNavigatedTo has assigned it.
 * ToggleOutputApplyIsChecked presents ApplyMultipleReadTimeoutInSeconds as a nullable bool for a
 * check box, and a null from the control is stored as false.
 */
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using MCSPlatformCommon.Interfaces;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;

namespace PrisaDex.ViewModels;

public sealed class M81SourceMeasureSystemGeneralSettingsViewModel : DeviceSettingsTabViewModelBase
{
    private M81SourceMeasureSystemSettings m81Settings;

    public M81SourceMeasureSystemGeneralSettingsViewModel(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService)
        : base(eventAggregator, globalExecutionService)
    {
    }

    /// <summary>
    /// Includes the minimum firmware version constant from M81SourceSweepApi in the label text.
    /// </summary>
    public string AbortSweepDescription => string.Format("Abort source parameter sweep (requires M81 firmware version: {0} or greater)", Sources.M81SourceSweepApi.SweepBaseFirmwareVersion);

    /// <summary>
    /// The getter mirrors the flag as true or false. The setter maps null (an indeterminate check
    /// box state) to false before storing.
    /// </summary>
    public bool? ToggleOutputApplyIsChecked
    {
        get
        {
            if (this.ApplyMultipleReadTimeoutInSeconds)
            {
                return true;
            }

            if (!this.ApplyMultipleReadTimeoutInSeconds)
            {
                return false;
            }

            return null;
        }
        set
        {
            var newValue = value ?? false;
            this.ApplyMultipleReadTimeoutInSeconds = newValue;
            this.RaisePropertyChanged("ToggleOutputApplyIsChecked");
        }
    }

    public bool ApplyMultipleReadTimeoutInSeconds
    {
        get
        {
            return this.m81Settings.ApplyMultipleReadTimeoutInSeconds;
        }
        // Raises both names so that controls bound to either the bool or the nullable view
        // refresh.
        set
        {
            this.m81Settings.ApplyMultipleReadTimeoutInSeconds = value;
            this.RaisePropertyChanged("ApplyMultipleReadTimeoutInSeconds");
            this.RaisePropertyChanged("ToggleOutputApplyIsChecked");
        }
    }

    public bool ResetStreamAtFinish
    {
        get
        {
            return this.m81Settings.ResetStreamAtFinish;
        }
        set
        {
            this.m81Settings.ResetStreamAtFinish = value;
            this.RaisePropertyChanged("ResetStreamAtFinish");
        }
    }

    public bool AbortSweepAtFinish
    {
        get
        {
            return this.m81Settings.AbortSweepAtFinish;
        }
        set
        {
            this.m81Settings.AbortSweepAtFinish = value;
            this.RaisePropertyChanged("AbortSweepAtFinish");
        }
    }

    public double MultipleReadTimeoutInSeconds
    {
        get
        {
            return this.m81Settings.MultipleReadTimeoutInSeconds;
        }
        set
        {
            this.m81Settings.MultipleReadTimeoutInSeconds = value;
            this.RaisePropertyChanged("MultipleReadTimeoutInSeconds");
        }
    }

    public override void OnNavigatedTo(NavigationContext navigationContext)
    {
        ILoggerFacade logger = ContainerLocator.Container.Resolve<ILoggerFacade>();
        logger.Log("M81SourceMeasureSystemGeneralSettingsViewModel.OnNavigatedTo()", Category.Debug);

        // The getters depend on m81Settings, so it is assigned before the base navigation handling
        // runs.
        this.m81Settings = (M81SourceMeasureSystemSettings) navigationContext.Parameters["DeviceSettings"];

        base.OnNavigatedTo(navigationContext);

        logger.Log("Finished navigating to M81SourceMeasureSystemGeneralSettingsViewModel", Category.Debug);
    }
}
