/*
 * Backs the M81 voltage monitor pane by copying the driver's last coupling, input configuration
 * and auto-range state into display properties. It also reformats the range text whenever the
 * driver's range data channel reports a new value. Driver property changes arrive through the
 * ModelPropertyChanged override, and range updates come through a handler attached in the
 * constructor. Errors on either path are reported to the monitor pane template and are not
 * rethrown.
 */
using PrisaDex.Measures.Validators;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using Prism.Commands;
using Prism.Events;
using System;
using System.ComponentModel;
using System.Windows;

namespace PrisaDex.Measures.ViewModels
{

    public sealed class M81VoltageMeasureMonitorPaneViewModel : M81MeasureMonitorPaneViewModelBase
    {
        /// <summary>
        /// Typed reference to the same driver handed to the base, so that voltage-specific members
        /// such as LastCoupling and RangeDataChannel can be reached.
        /// </summary>
        private readonly M81VoltageMeasureDriver model;
        public M81VoltageMeasureMonitorPaneViewModel(M81VoltageMeasureDriver driver, IMonitorPaneTemplate monitorPaneTemplate, IUserPreferences userPreferences) : base(driver, monitorPaneTemplate, userPreferences)
        {
            model = driver;
            // Subscribes after model is assigned, because the handler setup reads model.
            AddDataChannelEventHandlers();
        }

        protected override void ModelPropertyChanged(string propertyName)
        {
            try
            {
                // Base handling runs first, and property names that match no case below are left
                // to it.
                base.ModelPropertyChanged(propertyName);

                switch (propertyName)
                {
                    case nameof(M81VoltageMeasureDriver.LastCoupling):
                        // The enum's name is shown upper-cased.
                        Coupling = model.LastCoupling.ToString().ToUpper();
                        RaisePropertyChanged(nameof(Coupling));
                        break;
                    case nameof(M81VoltageMeasureDriver.LastInputConfiguration):
                        InputConfiguration = model.LastInputConfiguration.ToString().ToUpper();
                        RaisePropertyChanged(nameof(InputConfiguration));
                        break;
                    case nameof(M81VoltageMeasureDriver.LastAutoRangeEnabled):
                        AutoRange = model.LastAutoRangeEnabled;
                        RaisePropertyChanged(nameof(AutoRange));
                        break;
                }
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 voltage measure monitor pane error processing model property changed");
            }
        }
        private void AddDataChannelEventHandlers()
        {
            // With no driver, no range updates are subscribed and Range keeps its initial text.
            if (model == null) return;

            model.RangeDataChannel.AddWeakPropertyChangedHandler(RangeDataChannel_PropertyChanged);
        }

        private void RangeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Value changes matter, and other channel notifications are ignored.
            if (e.PropertyName != "Value") return;
            try
            {
                // The pattern match skips null or non-double values, which leaves the last Range
                // text in place.
                if (model.RangeDataChannel.Value is double rangeValue)
                {
                    Range = FormatValue(rangeValue, 1, ModuleUnits);
                    // AutoRange is raised as well, so its bindings re-read whenever the range
                    // changes.
                    RaisePropertyChanged(nameof(AutoRange));
                    RaisePropertyChanged(nameof(Range));
                }
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating DC data channel");
            }
        }
    }

}
