/*
 * Drives the source-measure unit's monitor pane, showing the driver's source amplitude, DC offset
 * and range from its data channels and turning its compliance and output state into a status on
 * the shared template. The constructor takes a snapshot of the settings, may build a measure
 * monitor, and subscribes to the voltage and current data channels and to user preferences.
 * SourceMode decides which channels feed the pane: voltage handlers act only in voltage mode and
 * current handlers only in current mode. LastSourceMode updates SourceMode at run time. Status
 * from this pane and faults from the measure monitor are merged, so the template shows one fault
 * at a time.
 */
using System;
using System.ComponentModel;
using PrisaDex.Measures.ViewModels;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;

namespace PrisaDex.Sources.ViewModels
{
    /// <summary>
    /// M81 Source Measure Unit Monitor View Model. Handles the voltage and current source monitor pane.
    /// </summary>
    public class M81SourceMeasureUnitDriverMonitorViewModel : M81SourceMonitorPaneViewModelBase
    {
        #region Constants

        /// <summary>
        /// Unit suffixes passed to FormatValue for voltage-mode and current-mode readings.
        /// </summary>
        private const string VoltageSourceUnits = "V";

        private const string CurrentSourceUnits = "A";

        #endregion

        #region Fields

        //The source measure unit driver 
        private readonly M81SourceMeasureUnitDriver model;

        /// <summary>
        /// Read each time a value is formatted, so a change to a digit preference applies to the
        /// next data update.
        /// </summary>
        private readonly IUserPreferences userPreferences;

        /// <summary>
        /// Tells if it is currently in an error state or not
        /// </summary>
        private bool faulted;
        /// <summary>
        /// Backing fields for Status and StatusTooltip; UpdateStatus fills them in and
        /// MergeFaultsAndStatus copies them to the template.
        /// </summary>
        private string status;
        private string statusTooltip;
        #endregion

        #region Constructors
        public M81SourceMeasureUnitDriverMonitorViewModel(M81SourceMeasureUnitDriver driver, IMonitorPaneTemplate monitorPaneTemplate
            , IUserPreferences userPreferences) : base(driver, monitorPaneTemplate, userPreferences)
        {
            model = driver;
            this.userPreferences = userPreferences;

            // Read from the settings only once, here; after this, source mode and measure function
            // change only through ModelPropertyChanged.
            var receivedSettings = ((M81SourceMeasureUnitSettings)model.Settings);
            MeasureChannelEnabled = receivedSettings.MeasureChannelEnabled;
            SourceMode = receivedSettings.SourceMode;
            MeasureFunction = receivedSettings.MeasureFunction;

            // Subscribing to the monitor pane property changes
            if (MeasureChannelEnabled)
            {
                // The measure monitor exists only if the measure channel was enabled at
                // construction; otherwise MeasureMonitor stays null. Its Faulted changes feed
                // MergeFaultsAndStatus.
                MeasureMonitor = new M81SmuMeasureMonitorViewModel(driver, monitorPaneTemplate, userPreferences);
                MeasureMonitor.PropertyChanged += MeasureMonitor_PropertyChanged;
            }

            // Hooked after SourceMode is set, because every data channel handler filters on
            // SourceMode.
            AddDataChannelEventHandlers();

            //Need to get the UserPreferences_PropertyChanged updates
            Utilities.AddWeakPropertyChangedHandler(monitorPaneTemplate.UserPreferences, UserPreferences_PropertyChanged);
        }

        #endregion

        #region Public properties

        public IMonitorPaneTemplate MonitorTemplate
        {
            get
            {
                return MonitorPaneTemplate;
            }
        }

        public MeasureFunction MeasureFunction { get; set; }

        public SourceMode SourceMode { get; set; }

        public bool MeasureChannelEnabled { get; set; }

        public M81SmuMeasureMonitorViewModel MeasureMonitor { get; }

        public bool Faulted
        {
            get
            {
                return faulted;
            }
            set
            {
                SetProperty(ref faulted, value);
            }
        }
        public string Status
        {
            get
            {
                return status;
            }
            set
            {
                SetProperty(ref status, value);
            }
        }

        public string StatusTooltip
        {
            get
            {
                return statusTooltip;
            }
            set
            {
                // StatusTooltipVisible is re-raised on every set, even when SetProperty found no
                // change.
                SetProperty(ref statusTooltip, value);
                RaisePropertyChanged(nameof(StatusTooltipVisible));
            }
        }

        /// <summary>
        /// True for any non-empty tooltip; UpdateStatus sets an empty string when there is no
        /// fault, which hides it.
        /// </summary>
        public bool StatusTooltipVisible => !String.IsNullOrEmpty(StatusTooltip);
        #endregion

        #region Overrides

        /// <summary>
        /// Reacts to driver property names given as strings; any other name is ignored, and
        /// exceptions go to the template's reporter instead of propagating.
        /// </summary>
        protected override void ModelPropertyChanged(string propertyName)
        {
            try
            {
                switch (propertyName)
                {
                    case "LastOutputEnabled":
                        // Writes the base class's outputEnabled field directly and raises
                        // OutputEnabled itself, then rebuilds the status, because the status text
                        // depends on whether the output is on.
                        outputEnabled = model.LastOutputEnabled;
                        RaisePropertyChanged(nameof(OutputEnabled));
                        UpdateStatus();
                        break;

                    case "LastSyncSource":
                    case "LastSyncEnabled":
                        RaisePropertyChanged(nameof(SyncSource));
                        break;

                    case "IsMonitorPaneSuspended":
                        {
                            if (model.IsMonitorPaneSuspended)
                            {
                                // On suspension the base SetNotEnabledValues resets the displayed
                                // values; resuming does not call it.
                                SetNotEnabledValues();
                            }

                            // A null property name raises a change for every property, so the
                            // whole pane re-reads after a suspend or a resume.
                            RaisePropertyChanged(null);

                            break;
                        }

                    case "MeasureFunction":
                        {
                            MeasureFunction = model.MeasureFunction;
                            RaisePropertyChanged(nameof(MeasureFunction));

                            break;
                        }

                    case "LastSourceMode":
                        {
                            SourceMode = model.LastSourceMode;
                            RaisePropertyChanged(nameof(SourceMode));

                            break;
                        }
                    case "LastSourceAutoRangeEnabled":
                        {
                            // Auto-range state from the driver is applied only in voltage mode; in
                            // current mode this notification is ignored.
                            if (SourceMode == SourceMode.Voltage)
                            {
                                AutoRange = model.LastSourceAutoRangeEnabled;
                                RaisePropertyChanged(nameof(AutoRange));
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 voltage source monitor pane error processing model property changed");
            }
        }

        /// <summary>
        /// Checks run in a fixed order: voltage compliance, then current compliance, then the
        /// normal output state. If both limits are set, only the voltage limit is shown.
        /// </summary>
        protected override void UpdateStatus()
        {

            try
            {
                if (model.VoltageLimit)
                {
                    Faulted = true;
                    Status = "Voltage Limit";
                    StatusTooltip = "Module is in voltage compliance";
                    MergeFaultsAndStatus();
                    return;
                }

                if (model.CurrentLimit)
                {
                    Faulted = true;
                    Status = "Current Limit";
                    StatusTooltip = "Module is in current compliance";
                    MergeFaultsAndStatus();
                    return;
                }

                // With no compliance, the text describes what is sourced. Output on with a
                // non-sine AC shape gives AC Peak Amplitude, output on without an AC shape gives
                // DC Amplitude, and output off gives Off.
                Faulted = false;
                if (OutputEnabled)
                {
                    if (AcShape)
                    {
                        if (IsSine)
                        {
                            // For a sine shape, the text puts the base class's AcValueMode between
                            // AC and Amplitude.
                            Status = $"AC {AcValueMode} Amplitude";
                        }
                        else
                        {
                            Status = $"AC Peak Amplitude";
                        }
                    }
                    else
                    {
                        Status = $"DC Amplitude";
                    }
                }
                else
                {
                    Status = "Off";
                }

                // Cleared so StatusTooltipVisible turns false and a tooltip from an earlier fault
                // is not left behind.
                StatusTooltip = string.Empty;
                MergeFaultsAndStatus();
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 monitor pane error updating status");
            }
        }

        /// <summary>
        /// Picks what the shared template shows. This pane's own fault wins, then the measure
        /// monitor's fault; only when neither is faulted is the fault cleared and this pane's
        /// status and tooltip copied.
        /// </summary>
        private void MergeFaultsAndStatus()
        {
            // In the fault branches, the tooltip goes to SetFault as the fault text, and
            // StatusTooltip on the template is not set.
            if (Faulted)
            {
                MonitorTemplate.SetFault(StatusTooltip);
                MonitorTemplate.Status = Status;
            }
            else if (MeasureChannelEnabled && MeasureMonitor.Faulted)
            {
                // The MeasureChannelEnabled test above runs first, so MeasureMonitor is only read
                // when it was created.
                MonitorTemplate.SetFault(MeasureMonitor.StatusTooltip);
                MonitorTemplate.Status = MeasureMonitor.Status;
            }
            else
            {
                MonitorTemplate.ClearFault();
                MonitorTemplate.Status = Status;
                MonitorTemplate.StatusTooltip = StatusTooltip;
            }
        }

        /// <summary>
        /// Only Faulted changes from the measure monitor matter here, since they can change which
        /// fault the template shows.
        /// </summary>
        private void MeasureMonitor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Faulted")
            {
                MergeFaultsAndStatus();
            }
        }

        private void AddDataChannelEventHandlers()
        {
            //Receiving all events related to the SetVoltageAmplitude, SetVoltageDcOffset and SetAcParameters commands
            if (model == null)
            {
                // With no driver there are no channels to subscribe to.
                return;
            }

            // Voltage and current channels are hooked whatever the current SourceMode, so a later
            // mode switch needs no new subscriptions; each handler checks the mode itself.
            Utilities.AddWeakPropertyChangedHandler(model.VoltageAmplitudeDataChannel, VoltageAmplitudeDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(model.VoltageDcOffsetDataChannel, VoltageSourceDcOffsetDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(model.VoltageSourceRangeDataChannel, VoltageSourceRangeDataChannel_PropertyChanged);

            //Receiving all events related to the SetCurrentAmplitude, SetCurrentDcOffset SetCurrentSourceAcParameters and SetCurrentSourceRange commands
            Utilities.AddWeakPropertyChangedHandler(model.CurrentAmplitudeDataChannel, CurrentAmplitudeDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(model.CurrentDcOffsetDataChannel, CurrentDcOffsetDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(model.CurrentRangeDataChannel, CurrentRangeDataChannel_PropertyChanged);
        }

        #region Voltage Source Drivers

        private void VoltageAmplitudeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //Only for the Voltage sources
            if (e.PropertyName != "Value" || SourceMode != SourceMode.Voltage)
            {
                return;
            }
            try
            {
                // The is-double pattern skips a null or non-double Value, leaving the template
                // value as it was; the amplitude goes straight to the template rather than to a
                // property of this view model.
                if (model.VoltageAmplitudeDataChannel.Value is double vsa)
                {
                    MonitorPaneTemplate.Value = FormatValue(vsa, userPreferences.PreferredVoltageDigits, VoltageSourceUnits);
                }
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 source monitor pane error updating voltage amplitude data channel");
            }
        }

        private void VoltageSourceRangeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //Only for the Voltage sources
            if (e.PropertyName != "Value" || SourceMode != SourceMode.Voltage)
            {
                return;
            }
            try
            {
                double range;
                // A null or non-double value returns early, so the previous range text stays.
                if (model.VoltageSourceRangeDataChannel.Value is double voltageSourceRange)
                {
                    range = voltageSourceRange;
                }
                else
                {
                    return;
                }

                // Formatted with the voltage digit preference and the V unit, then raised
                // explicitly so the range binding updates.
                Range = FormatValue(range, userPreferences.PreferredVoltageDigits, VoltageSourceUnits);
                RaisePropertyChanged(nameof(Range));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 source monitor pane error updating voltage source range data channel");
            }
        }

        private void VoltageSourceDcOffsetDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //Only for the Voltage sources
            if (e.PropertyName != "Value" || SourceMode != SourceMode.Voltage)
            {
                return;
            }

            try
            {
                double offset;
                if (model.VoltageDcOffsetDataChannel.Value is double voltageSourceDcOffset)
                {
                    offset = voltageSourceDcOffset;
                }
                else
                {
                    return;
                }

                DcOffset = FormatValue(offset, userPreferences.PreferredVoltageDigits, VoltageSourceUnits);
                RaisePropertyChanged(nameof(DcOffset));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 source monitor pane error updating voltage source DC offset data channel");
            }
        }

        #endregion

        #region Current Source Drivers

        private void CurrentAmplitudeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Mirrors the voltage amplitude handler, but acts only in current mode and formats
            // with the current digit preference and the A unit.
            if (e.PropertyName != "Value" || SourceMode != SourceMode.Current)
            {
                return;
            }
            try
            {
                if (model.CurrentAmplitudeDataChannel.Value is double csa)
                {
                    MonitorPaneTemplate.Value = FormatValue(csa, userPreferences.PreferredCurrentDigits, CurrentSourceUnits);
                }
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 source monitor pane error updating current amplitude data channel");
            }
        }

        private void CurrentDcOffsetDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value" || SourceMode != SourceMode.Current)
            {
                return;
            }

            try
            {
                double offset;
                if (model.CurrentDcOffsetDataChannel.Value is double currentSourceDcOffset)
                {
                    offset = currentSourceDcOffset;
                }
                else
                {
                    return;
                }

                // Unlike the amplitude, the offset and range go to this view model's DcOffset and
                // Range properties, which are raised explicitly.
                DcOffset = FormatValue(offset, userPreferences.PreferredCurrentDigits, CurrentSourceUnits);
                RaisePropertyChanged(nameof(DcOffset));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 source monitor pane error updating DC offset data channel");
            }
        }

        private void CurrentRangeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value" || SourceMode != SourceMode.Current)
            {
                return;
            }
            try
            {
                double range;
                if (model.CurrentRangeDataChannel.Value is double currentSourceRange)
                {
                    range = currentSourceRange;
                }
                else
                {
                    return;
                }
                Range = FormatValue(range, userPreferences.PreferredCurrentDigits, CurrentSourceUnits);
                RaisePropertyChanged(nameof(Range));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 source monitor pane error updating current range data channel");
            }
        }
        #endregion

        /// <summary>
        /// Only MonitorPaneEnabled matters; other preference changes are ignored.
        /// </summary>
        private void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(MonitorPaneTemplate.UserPreferences.MonitorPaneEnabled))
            {
                return;
            }
            // Disabling the pane sets IsMonitorPaneSuspended on the driver, and
            // ModelPropertyChanged handles that property name.
            model.IsMonitorPaneSuspended = !MonitorPaneTemplate.UserPreferences.MonitorPaneEnabled;
        }

        #endregion
    }
}
