/*
 * Drives a monitor pane that shows live readings from an M81 measure driver. The constructor
 * subscribes to the driver's connection events, to its property changes and to each of its data
 * channels, then starts in the not-connected state. Driver property changes go through
 * ModelPropertyChanged, which caches the measure mode, recomputes fault status through
 * UpdateStatus and raises change notifications. Each data channel handler formats a new double
 * reading and writes it either to the shared template's Value or to the DC and lock-in properties.
 * The template's StatusIsFault flag blocks most channel updates, so readings stay at the
 * placeholder while a fault is shown.
 */
using System;
using System.ComponentModel;
using System.Windows;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using PrisaDex.MLInfrastructure;
using Prism.Mvvm;

namespace PrisaDex.Measures.ViewModels
{
    public class M81MeasureMonitorPaneViewModelBase : BindableBase
    {
        #region  Constructors

        /// <summary>
        /// MonitorPaneTemplate must be assigned before SetNotConnectedValues runs, because that
        /// method writes the template's Status and Value. Connection events go through
        /// WeakEventManager, so the driver's events do not keep this view model alive.
        /// </summary>
        public M81MeasureMonitorPaneViewModelBase(M81MeasureDriverBase driver, IMonitorPaneTemplate monitorPaneTemplate, IUserPreferences userPreferences)
        {
            // Services
            model = driver;
            this.userPreferences = userPreferences;
            MonitorPaneTemplate = monitorPaneTemplate;
            // New Browse template events
            MonitorPaneTemplate.TemplateClosing   += MonitorPaneTemplate_OnTemplateClosing;

            // Set event handlers
            WeakEventManager<M81MeasureDriverBase, EventArgs>.AddHandler(model, nameof(M81MeasureDriverBase.ConnectionComplete),
                Model_ConnectionComplete);
            WeakEventManager<M81MeasureDriverBase, EventArgs>.AddHandler(model, nameof(M81MeasureDriverBase.DisconnectionComplete),
                Model_DisconnectionComplete);
            model.AddWeakPropertyChangedHandler(Model_PropertyChanged);

            // The pane shows placeholders until the driver raises ConnectionComplete. The channel
            // handlers are attached afterwards, so a reading that arrives later can overwrite a
            // placeholder.
            SetNotConnectedValues();
            AddDataChannelEventHandlers();
        }

        #endregion Constructors

        #region  Constants

        private const int FrequencySignificantDigits  = 4;
        private const int AngleSignificantDigits      = 4;
        /// <summary>
        /// Placeholder shown for any reading that has no valid value, such as when disconnected,
        /// suspended or in a fault.
        /// </summary>
        private const string DisabledString           = "--";
        private const string ResistanceUnits          = "Ω";

        #endregion Constants

        #region  Data members

        private readonly M81MeasureDriverBase model;
        private readonly IUserPreferences userPreferences;
        /// <summary>
        /// Cached copy of model.LastMeasureMode, refreshed only by ModelPropertyChanged while the
        /// driver is connected. Mode, InLockInMode and InResistanceMode read this cache rather than
        /// the driver.
        /// </summary>
        private MeasureMode mode;

        #endregion Data members

        #region  Properties

        /// <summary>
        /// Virtual, so a derived pane can use a different digit count. FormatValue receives this
        /// for DC, RMS, X, Y, magnitude and resistance readings.
        /// </summary>
        public virtual int ModuleUnitSignificantDigits => userPreferences.PreferredVoltageDigits;

        public virtual string         ModuleUnits => "V";
        /// <summary>
        /// The polar display shows magnitude and angle as R and θ. Every other display mode shows X
        /// and Y.
        /// </summary>
        public string                 LiaLeftCaption => model.LastDisplayMode == M81MeasureDisplayMode.Polar ? "R" : "X";
        public string                 LiaRightCaption => model.LastDisplayMode == M81MeasureDisplayMode.Polar ? "θ" : "Y";
        public string                 LiaLeftValue { get; private set; }
        public string                 LiaRightValue { get; private set; }
        public string                 Dc { get; private set; }
        /// <summary>
        /// Builds the mode label from the cached mode and the driver's display mode. Example: with
        /// mode Ac and PeakToPeak display it returns "AC (Peak)". With Dc and DC display the option
        /// is empty, so the result is "DC " with a trailing space. It returns "--" whenever the
        /// driver is disconnected.
        /// </summary>
        public string Mode
        {
            get
            {
                if (!model.Connected)
                {
                    return DisabledString;
                }
                string ModeString() => mode.ToString().ToUpper();
                switch (mode)
                {
                    case MeasureMode.Ac:
                        var voltageOption = model.LastDisplayMode switch
                        {
                            M81MeasureDisplayMode.PeakToPeak => "(Peak)",
                            M81MeasureDisplayMode.TotalRMS => "(RMS)",
                            M81MeasureDisplayMode.Default => "(RMS)",
                            M81MeasureDisplayMode.RelativeRMS => "(Relative RMS)",
                            _ => string.Empty
                        };
                        return $"{ModeString()} {voltageOption}";
                    case MeasureMode.Dc:
                        var dcOption = model.LastDisplayMode switch
                        {
                            M81MeasureDisplayMode.Resistance => "(Resistance)",
                            M81MeasureDisplayMode.DC => string.Empty,
                            M81MeasureDisplayMode.RelativeDC => "(Relative DC)",
                            M81MeasureDisplayMode.Default => string.Empty,
                            _ => string.Empty
                        };
                        return $"{ModeString()} {dcOption}";
                    case MeasureMode.Lia:
                        return ModeString();
                    default:
                        // Any MeasureMode value other than Ac, Dc and Lia throws here when the
                        // label is read.
                        throw new NotImplementedException($"{mode} is not handled.");

                }
            }
        }
        public string                 Coupling { get; protected set; }
        public string                 InputConfiguration { get; protected set; }
        public bool                   AutoRange { get; protected set; }
        public string                 Range { get; protected set; }
        public bool                   InLockInMode => mode == MeasureMode.Lia;
        /// <summary>
        /// True only when the cached mode is Dc and the driver's display mode is Resistance.
        /// Resistance readings are shown in the main value in this case, and the DC reading moves
        /// to Dc.
        /// </summary>
        public bool                   InResistanceMode => mode == MeasureMode.Dc && model.LastDisplayMode == M81MeasureDisplayMode.Resistance;
        public string                 LockInFrequency { get; private set; }
        public string                 TimeConstant { get; private set; }
        /// <summary>
        /// Bias controls apply only when the driver also implements ISource.
        /// </summary>
        public bool                   HasBiasSource => model is ISource;
        public string                 BiasEnabled { get; protected set; }
        public string                 BiasVoltage { get; protected set; }
        public string                 AveragingTime { get; protected set; }
        public string                 AveragingTimeCaption { get; protected set; }
        /// <summary>
        /// Input configuration and coupling apply only when the driver is an
        /// M81VoltageMeasureDriver.
        /// </summary>
        public bool                   SupportsInputConfiguration => model is M81VoltageMeasureDriver;
        public bool                   SupportsCoupling => model is M81VoltageMeasureDriver;
        // Browse
        protected IMonitorPaneTemplate MonitorPaneTemplate { get; }

        #endregion

        #region  Methods

        #region  Processing

        /// <summary>
        /// NaN is returned as "NaN" with no units. Any other value goes through the
        /// engineering-notation extension, and the units string is appended directly after it.
        /// </summary>
        protected string FormatValue(double value, int significantDigits, string units)
        {
            if (double.IsNaN(value))
            {
                return "NaN";
            }

            var formattedValue = value.ToEngineeringNotationWithUnitPrefix(significantDigits);
            return $"{formattedValue}{units}";
        }

        /// <summary>
        /// The doubled braces escape to literal braces, so 4 digits gives the format "{0:G4}°".
        /// Example: 12.3456789 becomes "12.35°". No unit prefix is applied, unlike FormatValue.
        /// </summary>
        private string FormatAngleValue(double value, int significantDigits)
        {
            var format = $"{{0:G{significantDigits}}}°";
            return string.Format(format, value);
        }

        /// <summary>
        /// Attaches one handler to each of the driver's nine data channels. Each handler below
        /// ignores every property change except Value.
        /// </summary>
        private void AddDataChannelEventHandlers()
        {
            if (model == null)
            {
                return;                     
            }
            
            model.DcDataChannel.AddWeakPropertyChangedHandler(DcDataChannel_PropertyChanged);
            model.RmsDataChannel.AddWeakPropertyChangedHandler(RmsDataChannel_PropertyChanged);
            model.LockInTimeConstantDataChannel.AddWeakPropertyChangedHandler(LockInTimeConstantDataChannel_PropertyChanged);
            model.LockInXDataChannel.AddWeakPropertyChangedHandler(LockInXDataChannel_PropertyChanged);
            model.LockInYDataChannel.AddWeakPropertyChangedHandler(LockInYDataChannel_PropertyChanged);
            model.LockInMagnitudeDataChannel.AddWeakPropertyChangedHandler(LockInMagnitudeDataChannel_PropertyChanged);
            model.LockInAngleDataChannel.AddWeakPropertyChangedHandler(LockInAngleDataChannel_PropertyChanged);
            model.LockInFrequencyDataChannel.AddWeakPropertyChangedHandler(LockInFrequencyDataChannel_PropertyChanged);
            model.ResistanceDataChannel.AddWeakPropertyChangedHandler(ResistanceDataChannel_PropertyChanged);
        }

        /// <summary>
        /// Also clears AutoRange and BiasEnabled, which the fault and suspend paths leave alone. It
        /// raises no notifications, so the caller must raise them.
        /// </summary>
        private void SetNotConnectedValues()
        {
            MonitorPaneTemplate.Status = "Not connected";
            AutoRange = false;
            BiasEnabled = string.Empty;
            SetNotEnabledValues();
        }

        /// <summary>
        /// Resets the configuration and reading fields to "--" but leaves Dc, AveragingTime and
        /// AveragingTimeCaption as they are. It raises no notifications itself. Suspension raises
        /// them for all properties, and disconnection does the same through SetNotConnectedValues.
        /// </summary>
        private void SetNotEnabledValues()
        {
            MonitorPaneTemplate.Value   = DisabledString;
            Coupling                    = DisabledString;
            InputConfiguration          = DisabledString;
            Range                       = DisabledString;
            LockInFrequency             = DisabledString;
            TimeConstant                = DisabledString;
            BiasVoltage                 = DisabledString;
            LiaLeftValue                = DisabledString;
            LiaRightValue               = DisabledString;
        }

        /// <summary>
        /// Resets only the streaming readings and raises notifications for the three view-model
        /// properties it changed. Configuration values such as Range and TimeConstant stay visible
        /// during a fault.
        /// </summary>
        private void SetFaultValues()
        {
            MonitorPaneTemplate.Value           = DisabledString;
            LockInFrequency                     = DisabledString;
            LiaLeftValue                        = DisabledString;
            LiaRightValue                       = DisabledString;
            RaisePropertyChanged(nameof(LockInFrequency));
            RaisePropertyChanged(nameof(LiaLeftValue));
            RaisePropertyChanged(nameof(LiaRightValue));
        }

        /// <summary>
        /// Virtual entry point for every driver property change, so a derived pane can extend it.
        /// While the driver is disconnected, every change is ignored, which keeps the disconnected
        /// placeholders in place.
        /// </summary>
        protected virtual void ModelPropertyChanged(string propertyName)
        {
            // If the driver isn't connected to the instrument,
            // then there is nothing to do here.
            if (!model.Connected)
            {
                return;
            }

            switch (propertyName)
            {
                case nameof(model.LastMeasureMode):
                    // Caches the new mode. Lia leaves AveragingTimeCaption at its previous value,
                    // because only Ac and Dc set a caption.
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
                            MonitorPaneTemplate.Value = string.Empty;   // Set this first, becasue template's Value and Status property are intertwined used StatusIsFault boolean property.
                            RaisePropertyChanged(nameof(LiaLeftCaption));
                            RaisePropertyChanged(nameof(LiaRightCaption));
                            break;
                    }
                    // These notifications are raised for every mode change, whichever case ran
                    // above, because Mode, InResistanceMode and InLockInMode all depend on the
                    // cached mode.
                    RaisePropertyChanged(nameof(AveragingTimeCaption));                   
                    RaisePropertyChanged(nameof(Mode));
                    RaisePropertyChanged(nameof(InResistanceMode));
                    RaisePropertyChanged(nameof(InLockInMode));
                    break;

                // A display-mode change can swap the lock-in captions, the Mode suffix and the
                // resistance routing, but it does not change the cached measure mode.
                case nameof(model.LastDisplayMode):
                    RaisePropertyChanged(nameof(LiaLeftCaption));
                    RaisePropertyChanged(nameof(LiaRightCaption));
                    RaisePropertyChanged(nameof(Mode));
                    RaisePropertyChanged(nameof(InResistanceMode));
                    break;


                case nameof(model.IsMonitorPaneSuspended):
                    // Only suspension is handled. On resume nothing is reset here, so values
                    // return as each channel reports its next reading.
                    if (model.IsMonitorPaneSuspended)
                    {
                        SetNotEnabledValues();
                        // A null property name tells bindings that every property has changed.
                        RaisePropertyChanged(null);
                    }
                    break;

                // Overload, unlock and settling all feed one status, so any of them triggers a
                // full recomputation.
                case nameof(model.IsSettlingCached):
                case nameof(model.Overload):
                case nameof(model.Unlocked):
                    UpdateStatus();
                    break;

                case nameof(model.LastAveragingTime):
                    // Example: a value of 1.23456 is shown as "1.235 NPLC" with the G4 format.
                    AveragingTime = $"{model.LastAveragingTime:G4} NPLC";
                    RaisePropertyChanged(nameof(AveragingTime));
                    break;
            }
        }

        /// <summary>
        /// The handler removes itself first, so closing work runs once per subscription.
        /// </summary>
        private void MonitorPaneTemplate_OnTemplateClosing(object sender, EventArgs e)
        {
            MonitorPaneTemplate.TemplateClosing   -= MonitorPaneTemplate_OnTemplateClosing;

            // As part of closing clean up on my way out
            model.ConnectionComplete              -= Model_ConnectionComplete;
        }

        /// <summary>
        /// A DC reading goes to the main template value only when measuring DC and not showing
        /// resistance. Otherwise, such as in AC, lock-in or resistance display, it goes to the
        /// separate Dc property. Exceptions are reported to the template rather than passed back to
        /// the channel that raised the event.
        /// </summary>
        private void DcDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value")
            {
                return;
            }
            try
            {
                if (MonitorPaneTemplate.StatusIsFault || model.DcDataChannel.Value is not double doubleValue)
                {
                    return;
                }
                var formattedValue = FormatValue(doubleValue, ModuleUnitSignificantDigits, ModuleUnits);
                if (model.LastMeasureMode == MeasureMode.Dc && model.LastDisplayMode != M81MeasureDisplayMode.Resistance)
                {
                    MonitorPaneTemplate.Value = formattedValue;
                }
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
        /// Every RMS reading is written to the main value, whatever the mode, whenever the value is
        /// a double.
        /// </summary>
        private void RmsDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IDataChannel.Value) || MonitorPaneTemplate.StatusIsFault)
            {
                return;
            }
            try
            {
                if (model.RmsDataChannel.Value is double doubleValue)
                {
                    MonitorPaneTemplate.Value = FormatValue(doubleValue, ModuleUnitSignificantDigits, ModuleUnits);
                }               
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating RMS data channel");
            }
        }

        /// <summary>
        /// Fills the left lock-in slot with X.
        /// </summary>
        private void LockInXDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value" || MonitorPaneTemplate.StatusIsFault)
            {
                return;
            }
            try
            {
                // && binds tighter than ||, so the handler returns when the value is not a double,
                // or when the display is none of Default, Rectangular or Resistance. In Polar
                // display the magnitude handler fills this slot instead.
                if (model.LockInXDataChannel.Value is not double doubleValue ||
                    model.LastDisplayMode != M81MeasureDisplayMode.Default &&
                    model.LastDisplayMode != M81MeasureDisplayMode.Rectangular &&
                    model.LastDisplayMode != M81MeasureDisplayMode.Resistance)
                {
                    return;
                }

                LiaLeftValue = FormatValue(doubleValue, ModuleUnitSignificantDigits, ModuleUnits);
                RaisePropertyChanged(nameof(LiaLeftValue));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating LIA X data channel");
            }
        }

        /// <summary>
        /// Mirrors the X handler for the right slot, using the same display-mode filter. In Polar
        /// display the angle handler fills this slot instead.
        /// </summary>
        private void LockInYDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value" || MonitorPaneTemplate.StatusIsFault)
            {
                return;
            }
            try
            {
                if (model.LockInYDataChannel.Value is not double doubleValue ||
                    model.LastDisplayMode != M81MeasureDisplayMode.Default &&
                    model.LastDisplayMode != M81MeasureDisplayMode.Rectangular &&
                    model.LastDisplayMode != M81MeasureDisplayMode.Resistance)
                {
                    return;
                }
                LiaRightValue = FormatValue(doubleValue, ModuleUnitSignificantDigits, ModuleUnits);
                RaisePropertyChanged(nameof(LiaRightValue));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating LIA Y data channel");
            }
        }

        /// <summary>
        /// Magnitude (R) fills the left slot only in Polar display, which matches the "R" caption
        /// from LiaLeftCaption.
        /// </summary>
        private void LockInMagnitudeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value" || MonitorPaneTemplate.StatusIsFault)
            {
                return;
            }
            try
            {
                if (model.LockInMagnitudeDataChannel.Value is not double doubleValue ||
                    model.LastDisplayMode != M81MeasureDisplayMode.Polar)
                {
                    return;
                }
                LiaLeftValue = FormatValue(doubleValue, ModuleUnitSignificantDigits, ModuleUnits);
                RaisePropertyChanged(nameof(LiaLeftValue));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating LIA magnitude data channel");
            }
        }

        /// <summary>
        /// The angle (θ) fills the right slot only in Polar display. It is shown in degrees with a
        /// fixed 4 significant digits rather than the user's preferred digits.
        /// </summary>
        private void LockInAngleDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value" || MonitorPaneTemplate.StatusIsFault)
            {
                return;
            }
            try
            {
                if (model.LockInAngleDataChannel.Value is not double doubleValue ||
                    model.LastDisplayMode != M81MeasureDisplayMode.Polar)
                {
                    return;
                }
                   
                LiaRightValue = FormatAngleValue(doubleValue, AngleSignificantDigits);
                RaisePropertyChanged(nameof(LiaRightValue));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating LIA angle data channel");
            }
        }

        /// <summary>
        /// The reference frequency uses a fixed 4 significant digits with a Hz suffix, independent
        /// of user preferences.
        /// </summary>
        private void LockInFrequencyDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IDataChannel.Value) || MonitorPaneTemplate.StatusIsFault)
            {
                return;
            }
            try
            {
                if (model.LockInFrequencyDataChannel.Value is not double doubleValue)
                {
                    return;
                }
                LockInFrequency = FormatValue(doubleValue, FrequencySignificantDigits, "Hz");
                RaisePropertyChanged(nameof(LockInFrequency));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating LIA frequency data channel");
            }
        }

        /// <summary>
        /// Unlike the reading handlers, this one does not check StatusIsFault, so the time constant
        /// keeps updating during a fault. It uses the default double formatting plus " s". Example:
        /// 0.1 becomes "0.1 s".
        /// </summary>
        private void LockInTimeConstantDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IDataChannel.Value))
            {
                return;
            }
            try
            {
                if (model.LockInTimeConstantDataChannel.Value is not double doubleValue)
                {
                    return;
                }
                TimeConstant = $"{doubleValue} s";
                RaisePropertyChanged(nameof(TimeConstant));
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating LIA frequency data channel");
            }
        }

        /// <summary>
        /// Handler for when the resistance data channel's value is changed.
        /// </summary>
        private void ResistanceDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IDataChannel.Value) || MonitorPaneTemplate.StatusIsFault)
            {
                return;
            }
            try
            {
                // Resistance readings replace the main value only when measuring DC in resistance
                // display, where DC readings are sent to Dc instead. In every other mode they are
                // dropped.
                if (model.LastMeasureMode == MeasureMode.Dc && model.LastDisplayMode == M81MeasureDisplayMode.Resistance)
                {
                    if (model.ResistanceDataChannel.Value is not double doubleValue)
                    {
                        return;
                    }
                    MonitorPaneTemplate.Value = FormatValue(doubleValue, ModuleUnitSignificantDigits, ResistanceUnits);
                }                
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating resistance data channel");
            }
        }

        /// <summary>
        /// Priority is Overload, then Unlocked, then Settling, then OK. Example: if the driver is
        /// both overloaded and unlocked, the status is "Overload". Both fault branches return
        /// before ClearFault, so the fault stays set until neither condition is true.
        /// </summary>
        private void UpdateStatus()
        {
            try
            {
                // Check for fault conditions - if not OK - notify Browse of error send
                if (model.Overload)
                {
                    MonitorPaneTemplate.Status = "Overload";
                    MonitorPaneTemplate.SetFault("Module is in overload");
                    SetFaultValues();
                    return;
                }

                if (model.Unlocked)
                {
                    // We have an Unlock condition - exit with a meaningful error message.
                    MonitorPaneTemplate.Status = "Unlocked";
                    MonitorPaneTemplate.SetFault("Lock-in is not detecting a reference signal.");
                    SetFaultValues();
                    return;
                }

                // The fault is cleared before the settling check, so a settling pane is not
                // treated as faulted and channel updates continue.
                MonitorPaneTemplate.ClearFault();

                if (model.IsSettlingCached)
                {
                    MonitorPaneTemplate.Status = "Settling";
                    MonitorPaneTemplate.StatusTooltip = "Measurement settling due to a range change.";                   
                    return;
                }

                MonitorPaneTemplate.Status = "OK";
                MonitorPaneTemplate.StatusTooltip = String.Empty;
            }
            catch (Exception ex)
            {
                MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 measure monitor pane error updating status");
            }
        }

        /// <summary>
        /// Passes only the property name to the virtual method, so overrides in derived panes see
        /// every driver change.
        /// </summary>
        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ModelPropertyChanged(e.PropertyName); 
        }

        /// <summary>
        /// The status is recomputed first so any fault is set before Value is emptied. All
        /// properties are then re-notified, because mode-dependent getters such as Mode now read a
        /// connected driver.
        /// </summary>
        private void Model_ConnectionComplete(object sender, EventArgs e)
        {
            UpdateStatus();
            MonitorPaneTemplate.Value = string.Empty;
            RaisePropertyChanged(null);
        }

        /// <summary>
        /// Restores the placeholders and re-notifies every property, since an empty name means all
        /// properties, just like null. It then clears any fault left from the connected session, so
        /// the next connection starts without one.
        /// </summary>
        private void Model_DisconnectionComplete(object sender, EventArgs e)
        {
            SetNotConnectedValues();
            RaisePropertyChanged(string.Empty);
            MonitorPaneTemplate.ClearFault();
        }
        #endregion  Processing

        #endregion

    }
}
