/*
 * Drives the monitor pane of a source-measure unit's measure driver, turning live readings and
 * driver state into display strings. The constructor subscribes weakly to the driver's connection
 * events, its property changes and each data channel, and then shows placeholder values until a
 * connection completes. Driver property changes update the mode text, captions, averaging time and
 * status. Channel handlers format incoming doubles with engineering notation and a unit, and they
 * skip the update while the pane reports a fault or when the channel value is not a double. Status
 * is ranked: overload first, then unlocked, then settling, otherwise OK.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

using PrisaDex.MLInfrastructure;
using PrisaDex.Sources;

using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;

using Prism.Mvvm;

namespace PrisaDex.Measures.ViewModels
{
    public class M81SmuMeasureMonitorViewModel : BindableBase
    {
        /// <summary>
        /// Fixed digit counts for frequency and angle. Readings take their digit counts from the
        /// user preferences instead.
        /// </summary>
        const int FrequencySignificantDigits = 4;
        const int AngleSignificantDigits = 4;

        /// <summary>
        /// Placeholder shown wherever a value is unavailable: disconnected, suspended or faulted.
        /// </summary>
        const string DisabledString = "--";
        const string ResistanceUnits = "Ω";
        const string CurrentMeterUnits = "A";
        const string VoltageMeterUnits = "V";

        /// <summary>
        /// Stays null when the driver's measure driver is not an M81SmuMeasureDriver.
        /// AddDataChannelEventHandlers checks for that case.
        /// </summary>
        readonly M81SmuMeasureDriver model;
        readonly IUserPreferences userPreferences;

        public M81SmuMeasureMonitorViewModel(M81SourceMeasureUnitDriver driver, IMonitorPaneTemplate monitorPaneTemplate, IUserPreferences userPreferences)
        {
            if (driver.MeasureDriver is M81SmuMeasureDriver model)
            {
                this.model = model;

                // WeakEventManager subscriptions mean the driver's events do not keep this view
                // model alive.
                WeakEventManager<M81SmuMeasureDriver, EventArgs>.AddHandler(this.model, nameof(this.model.ConnectionComplete), Model_ConnectionComplete);
                WeakEventManager<M81SmuMeasureDriver, EventArgs>.AddHandler(this.model, nameof(this.model.DisconnectionComplete), Model_DisconnectionComplete);

                Utilities.AddWeakPropertyChangedHandler(this.model, Model_PropertyChanged);
                AddDataChannelEventHandlers();
            }
            this.userPreferences = userPreferences;
            MonitorPaneTemplate = monitorPaneTemplate;
            // The setter picks units and digits from the function. The mode is written to its
            // field directly, without raising a notification.
            MeasureFunction = driver.LastMeasureFunction;
            mode = driver.LastMeasureMode;

            if (measureFunction == MeasureFunction.Current)
            {
                ModuleUnitSignificantDigits = this.userPreferences.PreferredCurrentDigits;
                ModuleUnits = CurrentMeterUnits;
            }
            else
            {
                ModuleUnitSignificantDigits = this.userPreferences.PreferredVoltageDigits;
                ModuleUnits = VoltageMeterUnits;
            }

            // Placeholders remain until Model_ConnectionComplete refreshes the pane.
            SetNotConnectedValues();
        }

        public IMonitorPaneTemplate MonitorPaneTemplate { get; }

        bool faulted;
        public bool Faulted
        {
            get => faulted;
            set => SetProperty(ref faulted, value);
        }

        string status;
        public string Status
        {
            get => status;
            set => SetProperty(ref status, value);
        }

        string statusTooltip;
        public string StatusTooltip
        {
            get => statusTooltip;
            set
            {
                // StatusTooltipVisible is derived from this value, so it has to be raised by hand
                // here.
                SetProperty(ref statusTooltip, value);
                RaisePropertyChanged("StatusTooltipVisible");
            }
        }
        public bool StatusTooltipVisible => !string.IsNullOrEmpty(StatusTooltip);

        MeasureFunction measureFunction;
        /// <summary>
        /// The setter raises a notification even when the value is unchanged. Current selects
        /// amperes and the preferred current digits; every other function falls back to volts and
        /// the preferred voltage digits.
        /// </summary>
        public MeasureFunction MeasureFunction
        {
            get
            {
                return measureFunction;
            }
            set
            {
                measureFunction = value;
                if (measureFunction == MeasureFunction.Current)
                {
                    ModuleUnitSignificantDigits = userPreferences.PreferredCurrentDigits;
                    ModuleUnits = CurrentMeterUnits;
                }
                else
                {
                    ModuleUnitSignificantDigits = userPreferences.PreferredVoltageDigits;
                    ModuleUnits = VoltageMeterUnits;
                }
                RaisePropertyChanged(nameof(MeasureFunction));
            }
        }

        /// <summary>
        /// Plain auto-properties with no notification of their own. They are only set together with
        /// MeasureFunction.
        /// </summary>
        public int ModuleUnitSignificantDigits { get; private set; }
        public string ModuleUnits { get; private set; }

        /// <summary>
        /// Captions follow the driver's display mode: Polar gives R and θ, and every other mode
        /// gives X and Y.
        /// </summary>
        public string LiaLeftCaption
        {
            get
            {
                if (model.LastDisplayMode == M81MeasureDisplayMode.Polar)
                    return "R";
                return "X";
            }
        }
        public string LiaRightCaption
        {
            get
            {
                if (model.LastDisplayMode == M81MeasureDisplayMode.Polar)
                    return "θ";
                return "Y";
            }
        }

        public string LiaLeftValue { get; private set; }
        public string LiaRightValue { get; private set; }
        public string Dc { get; private set; }


        MeasureMode mode;
        /// <summary>
        /// Returns "--" while disconnected or suspended. Otherwise it returns the upper-cased mode
        /// name plus a modifier. For example, Ac with TotalRMS gives "AC (RMS)", and Dc with DC
        /// gives "DC " with a trailing space. A mode outside the three cases throws
        /// NotImplementedException.
        /// </summary>
        public string Mode
        {
            get
            {
                string ModeString() => mode.ToString().ToUpper();

                if (!model.Connected || model.IsMonitorPaneSuspended)
                    return DisabledString;

                switch (mode)
                {
                    case MeasureMode.Lia:
                        return ModeString();
                    case MeasureMode.Ac:
                        string acModifier;
                        switch (model.LastDisplayMode)
                        {
                            case M81MeasureDisplayMode.PeakToPeak:
                                acModifier = "(Peak)";
                                break;
                            case M81MeasureDisplayMode.Default:
                            case M81MeasureDisplayMode.TotalRMS:
                                acModifier = "(RMS)";
                                break;
                            case M81MeasureDisplayMode.RelativeRMS:
                                acModifier = "(Relative RMS)";
                                break;
                            default:
                                acModifier = string.Empty;
                                break;
                        }
                        return ModeString() + " " + acModifier;
                    case MeasureMode.Dc:
                        string dcModifier;
                        switch (model.LastDisplayMode)
                        {
                            case M81MeasureDisplayMode.Default:
                            case M81MeasureDisplayMode.DC:
                                dcModifier = string.Empty;
                                break;
                            case M81MeasureDisplayMode.Resistance:
                                dcModifier = "(Resistance)";
                                break;
                            case M81MeasureDisplayMode.RelativeDC:
                                dcModifier = "(Relative DC)";
                                break;
                            default:
                                dcModifier = string.Empty;
                                break;
                        }
                        return ModeString() + " " + dcModifier;
                    default:
                        throw new NotImplementedException($"{mode} is not handled.");
                }
            }
        }
        /// <summary>
        /// AutoRange is only refreshed in Model_PropertyChanged while the function is Voltage.
        /// </summary>
        public bool AutoRange { get; protected set; }
        public string Range { get; protected set; }
        public bool InLockInMode => mode == MeasureMode.Lia;
        /// <summary>
        /// True only for DC mode combined with the Resistance display mode. In that case
        /// ResistanceDataChannel feeds Amplitude.
        /// </summary>
        public bool InResistanceMode => mode == MeasureMode.Dc && model.LastDisplayMode == M81MeasureDisplayMode.Resistance;

        public string LockInFrequency { get; private set; }
        public string TimeConstant { get; private set; }

        public string AveragingTime { get; protected set; }
        public string AveragingTimeCaption { get; protected set; }

        string amplitude;
        public string Amplitude { get => amplitude; private set => SetProperty(ref amplitude, value); }


        /// <summary>
        /// NaN is shown as the literal "NaN". Any other value goes through the engineering-notation
        /// helper, and the unit string is appended directly after its output.
        /// </summary>
        protected string FormatValue(double value, int significantDigits, string units)
        {
            if (double.IsNaN(value))
                return "NaN";
            return $"{EngineeringNotationWithUnitPrefix.ToEngineeringNotationWithUnitPrefix(value, significantDigits)}{units}";
        }

        /// <summary>
        /// Every driver change is ignored while disconnected; Model_ConnectionComplete later raises
        /// all properties to catch up.
        /// </summary>
        void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var propertyName = e.PropertyName;
            if (!model.Connected)
                return;

            switch (propertyName)
            {
                case "LastMeasureFunction":
                    MeasureFunction = model.LastMeasureFunction;
                    RaisePropertyChanged(nameof(MeasureFunction));
                    break;
                case "LastMeasureAutoRangeEnabled":
                    if (MeasureFunction == MeasureFunction.Voltage)
                    {
                        AutoRange = model.LastMeasureAutoRangeEnabled;
                        RaisePropertyChanged("AutoRange");
                    }
                    break;
                // AC and DC set the averaging caption. Lock-in mode clears Amplitude and refreshes
                // the R/θ or X/Y captions.
                case "LastMeasureMode":
                    mode = model.LastMeasureMode;
                    switch (mode)
                    {
                        case MeasureMode.Ac:
                            AveragingTimeCaption = "Observation time";
                            break;
                        case MeasureMode.Dc:
                            AveragingTimeCaption = "Averaging time";
                            break;
                        case MeasureMode.Lia:
                            Amplitude = string.Empty;
                            RaisePropertyChanged(nameof(LiaLeftCaption));
                            RaisePropertyChanged(nameof(LiaRightCaption));
                            break;
                        default:
                            break;
                    }

                    RaisePropertyChanged(nameof(AveragingTimeCaption));
                    RaisePropertyChanged(nameof(Mode));
                    RaisePropertyChanged(nameof(InResistanceMode));
                    RaisePropertyChanged(nameof(InLockInMode));
                    break;
                case "LastDisplayMode":
                    RaisePropertyChanged(nameof(LiaLeftCaption));
                    RaisePropertyChanged(nameof(LiaRightCaption));
                    RaisePropertyChanged(nameof(Mode));
                    RaisePropertyChanged(nameof(InResistanceMode));
                    break;
                // Suspending fills the placeholders. A null name tells bindings that all
                // properties changed. Resuming restores nothing here, so values return as each
                // channel reports again.
                case "IsMonitorPaneSuspended":
                    if (model.IsMonitorPaneSuspended)
                        SetNotEnabledValues();
                    RaisePropertyChanged(null);
                    break;
                case "LastAveragingTime":
                    // "G4" keeps four significant digits, for example 1.23456 becomes "1.235
                    // NPLC".
                    AveragingTime = $"{model.LastAveragingTime.ToString("G4")} NPLC";
                    RaisePropertyChanged(nameof(AveragingTime));
                    break;
                case "IsSettlingCached":
                case "Overload":
                case "Unlocked":
                    UpdateStatus();
                    break;
                default:
                    break;
            }
        }

        private string FormatAngleValue(double value, int significantDigits)
        {
            // The doubled braces produce a composite format such as "{0:G4}°", so 12.3456 becomes
            // "12.35°".
            string format = $"{{0:G{significantDigits}}}°";
            return string.Format(format, value);
        }

        /// <summary>
        /// Each channel gets its own handler, and each handler re-reads that channel's Value rather
        /// than using the sender.
        /// </summary>
        private void AddDataChannelEventHandlers()
        {
            if (model == null)
                return;

            Utilities.AddWeakPropertyChangedHandler(model.DcDataChannel, DcDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(model.RmsDataChannel, RmsDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(model.LockInTimeConstantDataChannel, LockInTimeConstantDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(model.LockInXDataChannel, LockInXDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(model.LockInYDataChannel, LockInYDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(model.LockInMagnitudeDataChannel, LockInMagnitudeDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(model.LockInAngleDataChannel, LockInAngleDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(model.LockInFrequencyDataChannel, LockInFrequencyDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(model.ResistanceDataChannel, ResistanceDataChannel_PropertyChanged);

            Utilities.AddWeakPropertyChangedHandler(model.VoltageMeasureRangeDataChannel, VoltageMeterRangeDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(model.CurrentMeasureRangeDataChannel, CurrentMeterRangeDataChannel_PropertyChanged);
        }

        /// <summary>
        /// Status is cleared and then overwritten with "--" by SetNotEnabledValues, which runs
        /// last. Range and the lock-in strings have no notification of their own, so callers raise
        /// them.
        /// </summary>
        private void SetNotConnectedValues()
        {
            Status = string.Empty;
            StatusTooltip = string.Empty;

            Faulted = false;
            AutoRange = false;
            SetNotEnabledValues();
        }
        private void SetNotEnabledValues()
        {
            Status = DisabledString;
            Amplitude = DisabledString;
            Range = DisabledString;
            LockInFrequency = DisabledString;
            TimeConstant = DisabledString;
            LiaLeftValue = DisabledString;
            LiaRightValue = DisabledString;
        }
        /// <summary>
        /// Blanks only the lock-in and amplitude readings. Range and TimeConstant keep their last
        /// values. Amplitude notifies through SetProperty; the other three are raised explicitly.
        /// </summary>
        private void SetFaultValues()
        {
            Amplitude = DisabledString;
            LockInFrequency = DisabledString;
            LiaLeftValue = DisabledString;
            LiaRightValue = DisabledString;

            RaisePropertyChanged("LockInFrequency");
            RaisePropertyChanged("LiaLeftValue");
            RaisePropertyChanged("LiaRightValue");
        }

        /// <summary>
        /// This is the only reading handler that also checks suspension, and it checks the fault
        /// state inside the try block.
        /// </summary>
        private void DcDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value" || model.IsMonitorPaneSuspended)
                return;

            try
            {
                double value;
                if (MonitorPaneTemplate.StatusIsFault)
                    return;
                if (model.DcDataChannel.Value is double v)
                    value = v;
                else
                    return;

                string formattedValue = FormatValue(value, ModuleUnitSignificantDigits, ModuleUnits);
                // In DC mode with a non-resistance display, the DC reading is the main value and
                // goes to Amplitude. In resistance display and in the AC and lock-in modes it goes
                // to the separate Dc property.
                if (model.LastMeasureMode == MeasureMode.Dc && model.LastDisplayMode != M81MeasureDisplayMode.Resistance)
                    Amplitude = formattedValue;
                else
                {
                    Dc = formattedValue;
                    RaisePropertyChanged(nameof(Dc));
                }
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating DC data channel");
            }
        }
        /// <summary>
        /// The RMS reading always replaces Amplitude, whatever the mode.
        /// </summary>
        private void RmsDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (MonitorPaneTemplate.StatusIsFault || e.PropertyName != "Value")
                return;

            try
            {
                if (model.RmsDataChannel.Value is double value)
                    Amplitude = FormatValue(value, ModuleUnitSignificantDigits, ModuleUnits);
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating RMS data channel");
            }
        }
        private void LockInXDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (MonitorPaneTemplate.StatusIsFault || e.PropertyName != "Value")
                return;

            try
            {
                double value;
                if (model.LockInXDataChannel.Value is double v)
                    value = v;
                else
                    return;

                // X is shown only in the Default, Rectangular and Resistance display modes. Polar
                // mode takes its left value from the magnitude channel instead.
                if (model.LastDisplayMode != M81MeasureDisplayMode.Default && model.LastDisplayMode != M81MeasureDisplayMode.Rectangular && model.LastDisplayMode != M81MeasureDisplayMode.Resistance)
                    return;

                LiaLeftValue = FormatValue(value, ModuleUnitSignificantDigits, ModuleUnits);
                RaisePropertyChanged(nameof(LiaLeftValue));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating LIA X data channel");
            }
        }
        private void LockInYDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (MonitorPaneTemplate.StatusIsFault || e.PropertyName != "Value")
                return;

            try
            {
                double value;
                if (model.LockInYDataChannel.Value is double v)
                    value = v;
                else
                    return;

                // Same display-mode filter as X, so X and Y always appear as a pair.
                if (model.LastDisplayMode != M81MeasureDisplayMode.Default && model.LastDisplayMode != M81MeasureDisplayMode.Rectangular && model.LastDisplayMode != M81MeasureDisplayMode.Resistance)
                    return;

                LiaRightValue = FormatValue(value, ModuleUnitSignificantDigits, ModuleUnits);
                RaisePropertyChanged(nameof(LiaRightValue));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating LIA Y data channel");
            }
        }
        private void LockInMagnitudeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (MonitorPaneTemplate.StatusIsFault || e.PropertyName != "Value")
                return;

            try
            {
                double value;
                if (model.LockInMagnitudeDataChannel.Value is double v)
                    value = v;
                else
                    return;

                // Magnitude fills the left slot only in Polar display, matching the "R" caption.
                if (model.LastDisplayMode != M81MeasureDisplayMode.Polar)
                    return;

                LiaLeftValue = FormatValue(value, ModuleUnitSignificantDigits, ModuleUnits);
                RaisePropertyChanged(nameof(LiaLeftValue));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating LIA magnitude data channel");
            }
        }
        private void LockInAngleDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (MonitorPaneTemplate.StatusIsFault || e.PropertyName != "Value")
                return;

            try
            {
                double value;
                if (model.LockInAngleDataChannel.Value is double v)
                    value = v;
                else
                    return;

                if (model.LastDisplayMode != M81MeasureDisplayMode.Polar)
                    return;

                // The angle uses the fixed four-digit count and a degree sign, not the module's
                // units.
                LiaRightValue = FormatAngleValue(value, AngleSignificantDigits);
                RaisePropertyChanged(nameof(LiaRightValue));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating LIA angle data channel");
            }
        }
        private void LockInFrequencyDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (MonitorPaneTemplate.StatusIsFault || e.PropertyName != "Value")
                return;

            try
            {
                double value;
                if (model.LockInFrequencyDataChannel.Value is double v)
                    value = v;
                else
                    return;

                // Frequency uses the fixed four-digit count with "Hz".
                LockInFrequency = FormatValue(value, FrequencySignificantDigits, "Hz");
                RaisePropertyChanged(nameof(LockInFrequency));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating LIA frequency data channel");
            }
        }
        /// <summary>
        /// Unlike the other channel handlers, this one is not gated by the fault state.
        /// </summary>
        private void LockInTimeConstantDataChannel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value")
                return;

            try
            {
                double value;
                if (model.LockInTimeConstantDataChannel.Value is double v)
                    value = v;
                else
                    return;

                // Uses the default double formatting, so 0.1 becomes "0.1 s".
                TimeConstant = $"{value} s";
                RaisePropertyChanged(nameof(TimeConstant));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating LIA frequency data channel");
            }
        }
        private void ResistanceDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (MonitorPaneTemplate.StatusIsFault || e.PropertyName != "Value")
                return;

            try
            {
                // Resistance only replaces Amplitude in DC mode with the Resistance display, and
                // it is shown in ohms.
                if (model.LastMeasureMode != MeasureMode.Dc || model.LastDisplayMode != M81MeasureDisplayMode.Resistance)
                    return;
                double value;
                if (model.ResistanceDataChannel.Value is double v)
                {
                    value = v;
                    Amplitude = FormatValue(value, ModuleUnitSignificantDigits, ResistanceUnits);
                }
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating resistance data channel");
            }
        }

        /// <summary>
        /// Overload is checked before Unlocked, so an overloaded, unlocked module reports
        /// "Overload". Both set Faulted and blank the lock-in readings. After recovery those
        /// readings come back only when their channels next report.
        /// </summary>
        private void UpdateStatus()
        {
            try
            {
                if (model.Overload)
                {
                    Status = "Overload";
                    Faulted = true;
                    StatusTooltip = "Module is in overload";
                    SetFaultValues();
                    return;
                }
                if (model.Unlocked)
                {
                    Status = "Unlocked";
                    Faulted = true;
                    StatusTooltip = "Lock-in is not detecting a reference signal.";
                    SetFaultValues();
                    return;
                }
                Faulted = false;
                StatusTooltip = string.Empty;

                // Settling is not a fault: Faulted stays false and only the status text and
                // tooltip change.
                if (model.IsSettlingCached)
                {
                    Status = "Settling";
                    StatusTooltip = "Measurement settling due to a range change.";
                    return;
                }

                Status = "OK";
                StatusTooltip = string.Empty;
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating status");
            }
        }

        /// <summary>
        /// Refreshes status and mode, clears Amplitude, then raises every property so the Mode text
        /// and captions are re-read.
        /// </summary>
        void Model_ConnectionComplete(object sender, EventArgs e)
        {
            UpdateStatus();
            mode = model.LastMeasureMode;
            Amplitude = string.Empty;
            RaisePropertyChanged(null);
        }
        /// <summary>
        /// Both a null and an empty property name tell bindings that all properties changed. The
        /// template's fault flag is cleared so the channel handlers update again after a reconnect.
        /// </summary>
        void Model_DisconnectionComplete(object sender, EventArgs e)
        {
            SetNotConnectedValues();
            RaisePropertyChanged(string.Empty);
            MonitorPaneTemplate.ClearFault();
        }
        /// <summary>
        /// Only acts when the function is Voltage. The range is shown with one significant digit.
        /// AutoRange is raised here but not changed.
        /// </summary>
        private void VoltageMeterRangeDataChannel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value" || MeasureFunction != MeasureFunction.Voltage)
                return;

            try
            {
                if (model.VoltageMeasureRangeDataChannel.Value is double value)
                    Range = FormatValue(value, 1, VoltageMeterUnits);
                else
                    return;
                RaisePropertyChanged(nameof(AutoRange));
                RaisePropertyChanged(nameof(Range));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating DC data channel");
            }
        }
        /// <summary>
        /// Current counterpart of the voltage range handler; it only acts when the function is
        /// Current and shows the range in amperes with one significant digit.
        /// </summary>
        private void CurrentMeterRangeDataChannel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value" || MeasureFunction != MeasureFunction.Current)
                return;

            try
            {
                if (model.CurrentMeasureRangeDataChannel.Value is double value)
                    Range = FormatValue(value, 1, CurrentMeterUnits);
                else
                    return;

                RaisePropertyChanged(nameof(AutoRange));
                RaisePropertyChanged(nameof(Range));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating range channel");
            }
        }
    }
}
