/*
 * Adds the voltage-specific readings to the shared M81 monitor pane for a
 * M81VoltageSourceDriverBase. The amplitude channel's value becomes the pane's main Value, and the
 * DC offset channel's value becomes DcOffset. Both are formatted with the inherited digit count
 * and units, and both trigger a status refresh.
 */
namespace PrisaDex.Sources.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using PrisaDex.MLInfrastructure;
    using MCSPlatformCommon.Drivers;
    using MCSPlatformCommon.Interfaces;

    public class M81SourceMonitorViewModel : M81SourceMonitorPaneViewModelBase
    {
        /// <summary>
        /// Keeps the driver typed as M81VoltageSourceDriverBase, because the base's driver field is
        /// private and less specific.
        /// </summary>
        private readonly M81VoltageSourceDriverBase model;

        public M81SourceMonitorViewModel(
            M81VoltageSourceDriverBase driver,
            IMonitorPaneTemplate monitorPaneTemplate,
            IUserPreferences userPreferences)
            : base(driver, monitorPaneTemplate, userPreferences)
        {
            this.model = driver;
            // The base constructor has already attached the common channel handlers through its
            // own private method. This call adds the voltage channels.
            this.AddDataChannelEventHandlers();
        }

        private void AddDataChannelEventHandlers()
        {
            if (this.model == null)
            {
                return;
            }

            Utilities.AddWeakPropertyChangedHandler(this.model.VoltageAmplitudeDataChannel, this.VoltageAmplitudeDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(this.model.VoltageDcOffsetDataChannel, this.VoltageDcOffsetDataChannel_PropertyChanged);
        }

        private void VoltageAmplitudeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.model.VoltageAmplitudeDataChannel.Value))
            {
                return;
            }

            try
            {
                // Non-double values are ignored. No property change is raised here because the
                // value is stored on the template.
                if (this.model.VoltageAmplitudeDataChannel.Value is double currentValue)
                {
                    this.MonitorPaneTemplate.Value = this.FormatValue(currentValue, this.ModuleUnitSignificantDigits, this.ModuleUnits);
                    this.UpdateStatus();
                }
            }
            catch (Exception ex)
            {
                this.MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 source monitor pane error updating voltage amplitude data channel");
            }
        }

        private void VoltageDcOffsetDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.model.VoltageDcOffsetDataChannel.Value))
            {
                return;
            }

            try
            {
                // A non-double offset leaves the last DcOffset text in place.
                if (!(this.model.VoltageDcOffsetDataChannel.Value is double dcOffsetValue))
                {
                    return;
                }

                this.DcOffset = this.FormatValue(dcOffsetValue, this.ModuleUnitSignificantDigits, this.ModuleUnits);
                this.RaisePropertyChanged(nameof(this.DcOffset));
                this.UpdateStatus();
            }
            catch (Exception ex)
            {
                this.MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 source monitor pane error updating voltage DC offset data channel");
            }
        }
    }
}
