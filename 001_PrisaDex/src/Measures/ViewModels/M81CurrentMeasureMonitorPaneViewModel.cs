/*
 * Shows the live state of an M81 current-measure channel in a monitor pane. It watches the
 * driver's range and voltage-amplitude data channels, turns their values into display strings
 * (Range, BiasVoltage, BiasEnabled) and raises change notifications for the bound view. Auto-range
 * state follows the driver's LastAutoRangeEnabled property through the model-change override.
 * Exceptions in the range and model paths go to the template's reporter instead of propagating.
 */
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;  // for IMonitorPaneTemplate
using MCSPlatformCommon.Interfaces;
using System;
using System.ComponentModel;

namespace PrisaDex.Measures.ViewModels
{
    /// <summary>
    /// M81 current measure monitor pane view model
    /// </summary>
    public sealed class M81CurrentMeasureMonitorPaneViewModel : M81MeasureMonitorPaneViewModelBase
    {
        /// <summary>
        /// Kept typed as the concrete driver so the handlers can reach its data channels; the same
        /// object is also passed to the base as its model.
        /// </summary>
        private readonly M81CurrentMeasureDriver model;
        private readonly IUserPreferences userPreferences;

        /// <summary>
        /// Initializes a new instance of the <see cref="M81CurrentMeasureMonitorPaneViewModel"/> class
        /// </summary>
        /// <param name="driver">The current measure driver</param>
        /// <param name="monitorPaneTemplate">The monitor pane template</param>
        /// <param name="userPreferences">The user preferences</param>
        public M81CurrentMeasureMonitorPaneViewModel(M81CurrentMeasureDriver driver, IMonitorPaneTemplate monitorPaneTemplate, IUserPreferences userPreferences)
            : base(driver, monitorPaneTemplate, userPreferences)
        {
            model = driver;
            this.userPreferences = userPreferences;
            // Subscription happens last because the handlers read both fields set just above.
            AddDataChannelEventHandlers();
        }

        /// <inheritdoc />
        public override int ModuleUnitSignificantDigits => userPreferences.PreferredCurrentDigits;

        /// <inheritdoc />
        public override string ModuleUnits => "A";

        /// <inheritdoc />
        protected override void ModelPropertyChanged(string propertyName)
        {
            try
            {
                // The base handles the shared properties first; this override only adds mirroring
                // of the auto-range flag.
                base.ModelPropertyChanged(propertyName);
                if (propertyName == nameof(M81CurrentMeasureDriver.LastAutoRangeEnabled))
                {
                    AutoRange = model.LastAutoRangeEnabled;
                    RaisePropertyChanged(nameof(AutoRange));
                }
            }
            catch (Exception ex)
            {
                // Reporting instead of rethrowing keeps a failed update from escaping into the
                // driver's change notification.
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 current measure monitor pane error processing model property changed");
            }
        }

        private void AddDataChannelEventHandlers()
        {
            // With no driver, the pane gets no live range or bias updates.
            if (model == null)
                return;
            // The channels are observed through the weak-handler helper instead of a direct +=
            // subscription.
            model.RangeDataChannel.AddWeakPropertyChangedHandler(RangeDataChannel_PropertyChanged);
            model.VoltageAmplitudeDataChannel.AddWeakPropertyChangedHandler(VoltageAmplitudeDataChannel_PropertyChanged);
        }

        private void RangeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of the channel's Value is relevant; other property names are ignored.
            if (e.PropertyName != "Value")
                return;
            try
            {
                // A non-double value, such as null, leaves the previous Range text unchanged.
                if (!(model.RangeDataChannel.Value is double rangeValue))
                    return;
                // The digit count is fixed at 1 and does not use the current-digits preference
                // that ModuleUnitSignificantDigits reads.
                Range = FormatValue(rangeValue, 1, ModuleUnits);
                // AutoRange is re-announced with every range update, even though it is not
                // assigned here.
                RaisePropertyChanged(nameof(AutoRange));
                RaisePropertyChanged(nameof(Range));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating range channel");
            }
        }

        private void VoltageAmplitudeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The connection check comes before the property-name check, so every notification is
            // dropped while offline.
            if (!model.Connected) // no update possible when offline
                return;
            if (e.PropertyName != "Value")
                return;
            if (!(model.VoltageAmplitudeDataChannel.Value is double biasValue))
                return;
            // The enabled text is read from the driver at the moment the amplitude changes, so it
            // refreshes only together with a new amplitude value.
            BiasEnabled = model.LastOutputEnabled ? "enabled" : "disabled";
            // Bias uses the voltage-digits preference and "V" units, not the pane's current units.
            BiasVoltage = FormatValue(biasValue, userPreferences.PreferredVoltageDigits, "V");
            RaisePropertyChanged(nameof(HasBiasSource));
            RaisePropertyChanged(nameof(BiasEnabled));
            RaisePropertyChanged(nameof(BiasVoltage));
        }
    }
}
