/*
 * Drives an M81 voltage source monitor pane by turning driver property changes and range data
 * channel values into display properties. The constructor stores the driver and weakly subscribes
 * to its AC and DC voltage range data channels. Whichever channel last reports a double value sets
 * Range, formatted with the module's units and significant digits. Changes to LastAutoRangeEnabled
 * on the driver are copied into AutoRange. Exceptions in these handlers are reported through the
 * monitor pane template instead of propagating.
 */
using System;
using System.ComponentModel;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;

namespace PrisaDex.Sources.ViewModels
{
    public class M81VoltageSourceDriverMonitorViewModel : M81SourceMonitorViewModel
    {
        private readonly M81VoltageSourceDriver model;

        public M81VoltageSourceDriverMonitorViewModel(M81VoltageSourceDriver driver, IMonitorPaneTemplate monitorPaneTemplate,
            IUserPreferences userPreferences) : base(driver, monitorPaneTemplate, userPreferences)
        {
            model = driver;
            // Runs after model is assigned, because the handler setup reads that field.
            AddDataChannelEventHandlers();
        }

        protected override void ModelPropertyChanged(string propertyName)
        {
            try
            {
                base.ModelPropertyChanged(propertyName);
            if (propertyName == nameof(M81VoltageSourceDriver.LastAutoRangeEnabled))
            {
                // Mirrors the driver's auto-range state and notifies the view explicitly.
                AutoRange = model.LastAutoRangeEnabled;
                RaisePropertyChanged(nameof(AutoRange));
            }
            }
            catch(Exception e)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(e, "M81 voltage source monitor pane error processing model property changed");
            }
        }

        private void AddDataChannelEventHandlers()
        {
            // A null driver leaves both range channels unsubscribed.
            if (model == null) return;
            Utilities.AddWeakPropertyChangedHandler(model.AcVoltageRangeDataChannel, AcVoltageRangeDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(model.DcVoltageRangeDataChannel, DcVoltageRangeDataChannel_PropertyChanged);
        }

        private void AcVoltageRangeDataChannel_PropertyChanged(object sender,
            PropertyChangedEventArgs e)
        {
            // Only changes to Value update the range; all other property changes are ignored.
            if (e.PropertyName != nameof(model.AcVoltageRangeDataChannel.Value)) return;
            try
            {
                var valueRaw = model.AcVoltageRangeDataChannel.Value;
                // A value that is not a double, including null, leaves Range unchanged.
                if (!(valueRaw is double value)) return;
                Range = FormatValue(value, ModuleUnitSignificantDigits, ModuleUnits);
                RaisePropertyChanged(nameof(Range));
            }
            catch (Exception exception)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(exception, "M81 source monitor pane error updating AC voltage range data channel");
            }
        }

        private void DcVoltageRangeDataChannel_PropertyChanged(object sender,
            PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(model.DcVoltageRangeDataChannel.Value)) return;
            try
            {
                var valueRaw = model.DcVoltageRangeDataChannel.Value;
                // Same rule as the AC handler, so whichever channel reports last sets Range.
                if (!(valueRaw is double value)) return;
                Range = FormatValue(value, ModuleUnitSignificantDigits, ModuleUnits);
                RaisePropertyChanged(nameof(Range));
            }
            catch (Exception exception)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(exception, "M81 source monitor pane error updating DC voltage range data channel");
            }
        }
    }
}
