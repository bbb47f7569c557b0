/*
 * Drives a monitor pane for an M81 source module by turning a M81SourceDriverBase's events and
 * data-channel values into display strings, a status text and a fault on an IMonitorPaneTemplate.
 * The constructor subscribes weakly to driver property changes, connection and disconnection, user
 * preference changes, and the frequency, phase, shape and AC value mode channels. Shape and AC
 * value mode updates set AcShape, IsSine and AcValueMode, which UpdateStatus combines with the
 * compliance flags and output state to choose the status. When the driver is disconnected or the
 * pane is suspended, the displayed values fall back to "--" placeholders. Derived classes add
 * amplitude channels and may override units, digits, ModelPropertyChanged and UpdateStatus.
 */
namespace PrisaDex.Sources.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using MCSPlatformCommon.Drivers;
    using MLInfrastructure;
    using MCSPlatformCommon.Interfaces;
    using Prism.Mvvm;

    public abstract class M81SourceMonitorPaneViewModelBase : BindableBase
    {
        /// <summary>
        /// Frequency is always shown with four significant digits, independent of the user's digit
        /// preferences.
        /// </summary>
        private const int FrequencySignificantDigits = 4;

        private readonly M81SourceDriverBase model;
        private readonly IUserPreferences userPreferences;
        
        /// <summary>
        /// Cached output state. It is updated both by the OutputEnabled setter and by the driver's
        /// LastOutputEnabled read-back in ModelPropertyChanged.
        /// </summary>
        protected bool outputEnabled;
        private bool autoRange;

        /// <summary>
        /// Placeholders are set before the property-changed handlers are attached, so the pane
        /// starts in the "Not connected" state.
        /// </summary>
        protected M81SourceMonitorPaneViewModelBase(M81SourceDriverBase driver, IMonitorPaneTemplate monitorPaneTemplate, IUserPreferences userPreferences)
        {
            this.model = driver;
            this.userPreferences = userPreferences;
            this.MonitorPaneTemplate = monitorPaneTemplate;
            this.MonitorPaneTemplate.TemplateClosing += this.MonitorPaneTemplate_OnTemplateClosing;
            // WeakEventManager finds the event by its name string, so renaming the driver event
            // breaks this only at run time. The weak subscription means the driver does not keep
            // the pane alive.
            WeakEventManager<M81SourceDriverBase, EventArgs>.AddHandler(this.model, "ConnectionComplete", this.Model_ConnectionComplete);
            WeakEventManager<M81SourceDriverBase, EventArgs>.AddHandler(this.model, "DisconnectionComplete", this.Model_DisconnectionComplete);
            this.SetNotConnectedValues();
            Utilities.AddWeakPropertyChangedHandler(this.model, this.Model_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(this.MonitorPaneTemplate.UserPreferences, this.UserPreferences_PropertyChanged);
            this.AddDataChannelEventHandlers();
        }

        /// <summary>
        /// Defaults suit a voltage module. Derived panes for other quantities override these.
        /// </summary>
        public virtual int ModuleUnitSignificantDigits => this.userPreferences.PreferredVoltageDigits;

        public virtual string ModuleUnits => "V";

        public bool OutputEnabled
        {
            get => this.outputEnabled;
            set
            {
                try
                {
                    // The chained assignment stores the field before calling the driver. If the
                    // driver throws, the field still holds the new value and the pane reports the
                    // error and disconnects. This setter raises no notification itself.
                    this.model.OutputEnabled = this.outputEnabled = value;
                }
                catch (Exception ex)
                {
                    this.MonitorPaneTemplate.ReportMonitorPaneOperationExceptionAndDisconnect(ex, "M81 monitor pane set output enabled");
                }
            }
        }
       
        public bool Connected => this.model.Connected;

        public bool AcShape { get; private set; }

        public string Shape { get; private set; }
        
        /// <summary>
        /// SetProperty returns true only on an actual change. Only then is the dependent
        /// ShowAutoRange announced.
        /// </summary>
        public bool AutoRange
        {
            get => this.autoRange;
            protected set
            {
                if (this.SetProperty(ref this.autoRange, value))
                {
                    this.autoRange = value;
                    this.RaisePropertyChanged(nameof(this.ShowAutoRange));
                }
            }
        }

        /// <summary>
        /// ShowAutoRange depends on both Connected and AutoRange, so changes to either one must
        /// raise it.
        /// </summary>
        public bool ShowAutoRange => this.Connected && this.AutoRange;

        public string Range { get; protected set; }

        /// <summary>
        /// Resolution order: "--" when disconnected or suspended, "None" when sync is disabled or
        /// the source text is empty, the SourceChannel description when the text parses, and
        /// "Unknown" otherwise.
        /// </summary>
        public string SyncSource
        {
            get
            {
                if (!this.model.Connected || this.model.IsMonitorPaneSuspended)
                {
                    return "--";
                }

                if (!this.model.LastSyncEnabled)
                {
                    return "None";
                }

                var syncSource = this.model.LastSyncSource.ToString();
                if (string.IsNullOrEmpty(syncSource))
                {
                    return "None";
                }

                if (Enum.TryParse(syncSource, out SourceChannel syncChannel))
                {
                    if (!this.Connected || !this.model.LastSyncEnabled)
                    {
                        return "None";
                    }

                    return syncChannel.GetDescription();
                }

                return "Unknown";
            }
        }

        public string Frequency { get; private set; }

        public string DcOffset { get; protected set; }

        public string AcValueMode { get; private set; }

        public bool IsSine { get; private set; }

        protected IMonitorPaneTemplate MonitorPaneTemplate { get; }

        /// <summary>
        /// Formats in engineering notation restricted to the listed prefixes, then appends the
        /// units directly after the formatted number.
        /// </summary>
        protected string FormatValue(double value, int significantDigits, string units)
        {
            const EngineeringNotationWithUnitPrefix.OptionFlags flags =
                EngineeringNotationWithUnitPrefix.OptionFlags.EnsureMinimumMantissaPlusDecimal |
                EngineeringNotationWithUnitPrefix.OptionFlags.ExcludeSubUnitPrefixes;
            const string supportedPrefixes = "pmnkuµfazyrqMGT";
            return EngineeringNotationWithUnitPrefix.ToEngineeringNotationWithUnitPrefix(
                       value,
                       significantDigits,
                       flags,
                       supportedPrefixes) +
                   units;
        }

        /// <summary>
        /// Reached only while connected, through Model_PropertyChanged. Property names not listed
        /// here are ignored at this level.
        /// </summary>
        protected virtual void ModelPropertyChanged(string propertyName)
        {
            switch (propertyName)
            {
                // The driver read-back sets the backing field directly, so it is not written back
                // to the driver; only the toggle goes through the OutputEnabled setter.
                case nameof(this.model.LastOutputEnabled):
                    {
                        this.outputEnabled = this.model.LastOutputEnabled;
                        this.RaisePropertyChanged(nameof(this.OutputEnabled));
                        // Turning the output on recomputes the full status. Turning it off clears
                        // any compliance fault and shows "Off".
                        if (this.OutputEnabled)
                        {
                            this.UpdateStatus();
                        }
                        else
                        {
                            this.MonitorPaneTemplate.ClearFault();
                            this.MonitorPaneTemplate.Status = "Off";
                        }

                        break;
                    }

                case nameof(this.model.LastSyncSource):
                case nameof(this.model.LastSyncEnabled):
                    {
                        this.RaisePropertyChanged(nameof(this.SyncSource));
                        break;
                    }

                // Suspension swaps in the placeholders and raises a null name, which asks bindings
                // to refresh every property. Resuming is not handled here.
                case nameof(this.model.IsMonitorPaneSuspended):
                    {
                        if (this.model.IsMonitorPaneSuspended)
                        {
                            this.SetNotEnabledValues();
                            this.RaisePropertyChanged(null);
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Voltage compliance takes priority over current compliance, and both set a fault.
        /// Otherwise the status reflects the shape: a sine with AcValueMode X shows "AC X
        /// Amplitude", any other AC shape shows "AC Peak Amplitude", and DC shows "DC Amplitude".
        /// Errors are reported here without disconnecting, unlike the OutputEnabled setter.
        /// </summary>
        protected virtual void UpdateStatus()
        {
            try
            {
                if (this.model.VoltageLimit)
                {
                    this.MonitorPaneTemplate.Status = "Voltage Limit";
                    this.MonitorPaneTemplate.SetFault("Module is in voltage compliance");
                }
                else if (this.model.CurrentLimit)
                {
                    this.MonitorPaneTemplate.Status = "Current Limit";
                    this.MonitorPaneTemplate.SetFault("Module is in current compliance");
                }
                else
                {
                    this.MonitorPaneTemplate.ClearFault();
                    if (this.OutputEnabled)
                    {
                        this.MonitorPaneTemplate.Status = this.AcShape
                                                              ? this.IsSine
                                                                    ? "AC " + this.AcValueMode + " Amplitude"
                                                                    : "AC Peak Amplitude"
                                                              : "DC Amplitude";
                        this.MonitorPaneTemplate.StatusTooltip = string.Empty;
                    }
                    else
                    {
                        this.MonitorPaneTemplate.Status = "Off";
                    }
                }
            }
            catch (Exception ex)
            {
                this.MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 monitor pane error updating status");
            }
        }

        /// <summary>
        /// Only ShowAutoRange is raised here. Callers that need the placeholder strings to appear
        /// raise a null name afterwards. AcShape, IsSine and AutoRange keep their previous values.
        /// </summary>
        protected void SetNotEnabledValues()
        {
            this.MonitorPaneTemplate.Value = "--";
            this.Range = "--";
            this.Frequency = "--";
            this.DcOffset = "--";
            this.Shape = "--";
            this.AcValueMode = "--";
            this.RaisePropertyChanged(nameof(this.ShowAutoRange));
        }

        /// <summary>
        /// Without a driver there are no channels to watch, so no handlers are attached.
        /// </summary>
        private void AddDataChannelEventHandlers()
        {
            if (this.model == null)
            {
                return;
            }

            Utilities.AddWeakPropertyChangedHandler(this.model.FrequencyDataChannel, this.FrequencyDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(this.model.PhaseDataChannel, this.PhaseDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(this.model.ShapeDataChannel, this.ShapeDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(this.model.AcValueModeDataChannel, this.AcValueModeDataChannel_PropertyChanged);
        }

        /// <summary>
        /// Status is set before SetNotEnabledValues, which does not touch Status.
        /// </summary>
        private void SetNotConnectedValues()
        {
            this.MonitorPaneTemplate.Status = "Not connected";
            this.SetNotEnabledValues();
            this.MonitorPaneTemplate.ClearFault();
        }

        private void MonitorPaneTemplate_OnTemplateClosing(object sender, EventArgs e)
        {
            this.MonitorPaneTemplate.TemplateClosing -= this.MonitorPaneTemplate_OnTemplateClosing;
            this.model.ConnectionComplete -= this.Model_ConnectionComplete;
        }

        /// <summary>
        /// Only a change to the MonitorPaneEnabled preference triggers a status recompute.
        /// </summary>
        private void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IUserPreferences.MonitorPaneEnabled))
            {
                this.UpdateStatus();
            }
        }

        private void FrequencyDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.model.FrequencyDataChannel.Value))
            {
                return;
            }

            try
            {
                // A non-double value is ignored, and the last displayed frequency stays in place.
                if (!(this.model.FrequencyDataChannel.Value is double currentValue))
                {
                    return;
                }

                this.Frequency = EngineeringNotationWithUnitPrefix.ToEngineeringNotationWithUnitPrefix(
                                     currentValue,
                                     FrequencySignificantDigits,
                                     EngineeringNotationWithUnitPrefix.OptionFlags.EnsureMinimumMantissaPlusDecimal |
                                     EngineeringNotationWithUnitPrefix.OptionFlags.ExcludeSubUnitPrefixes,
                                     "pmnkuµfazyrqMGT") +
                                 "Hz";
                this.RaisePropertyChanged(nameof(this.Frequency));
            }
            catch (Exception ex)
            {
                this.MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 source monitor pane error updating frequency data channel");
            }
        }

        private void PhaseDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        private void ShapeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.model.ShapeDataChannel.Value))
            {
                return;
            }

            try
            {
                var valueString = this.model.ShapeDataChannel.Value?.ToString();
                if (string.IsNullOrEmpty(valueString))
                {
                    return;
                }

                // Empty or unrecognised shape text is ignored, and the previous Shape, AcShape and
                // IsSine are kept.
                if (!Enum.TryParse(valueString, out SourceShape currentShape))
                {
                    return;
                }

                this.Shape = currentShape.GetDescription();
                // AcShape is true for every shape except Dc, and IsSine is true only for Sine.
                // Together they choose the status text in UpdateStatus.
                this.AcShape = currentShape != SourceShape.Dc;
                this.IsSine = currentShape == SourceShape.Sine;
                this.RaisePropertyChanged(nameof(this.Shape));
                this.RaisePropertyChanged(nameof(this.AcShape));
                this.RaisePropertyChanged(nameof(this.IsSine));
                this.UpdateStatus();
            }
            catch (Exception ex)
            {
                this.MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 source monitor pane error updating shape data channel");
            }
        }

        private void AcValueModeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.model.AcValueModeDataChannel.Value))
            {
                return;
            }

            try
            {
                var valueString = this.model.AcValueModeDataChannel.Value?.ToString();
                if (string.IsNullOrEmpty(valueString))
                {
                    return;
                }

                // An unchanged mode is skipped unless the status currently reads "Off". In that
                // case the value is rewritten and UpdateStatus runs again.
                if (valueString == this.AcValueMode && this.MonitorPaneTemplate.Status != "Off")
                {
                    // no need to update status
                    return;
                }

                this.AcValueMode = valueString;
                this.RaisePropertyChanged(nameof(this.AcValueMode));
                this.UpdateStatus();
            }
            catch (Exception ex)
            {
                this.MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 source monitor pane error updating AC value data channel");
            }
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Driver notifications are dropped while disconnected, so ModelPropertyChanged never
            // runs against a disconnected driver.
            if (!this.model.Connected)
            {
                return;
            }

            try
            {
                this.ModelPropertyChanged(e.PropertyName);
            }
            catch (Exception ex)
            {
                this.MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 source monitor pane error on model property changed");
            }
        }

        private void Model_ConnectionComplete(object sender, EventArgs e)
        {
            // ShowAutoRange is raised as well, because it depends on Connected.
            this.RaisePropertyChanged(nameof(this.Connected));
            this.RaisePropertyChanged(nameof(this.ShowAutoRange));
            this.UpdateStatus();
        }

        private void Model_DisconnectionComplete(object sender, EventArgs e)
        {
            // The null name refreshes every binding after the placeholders and "Not connected"
            // status are set.
            this.SetNotConnectedValues();
            this.RaisePropertyChanged(null);
            this.MonitorPaneTemplate.ClearFault();
        }
    }
}
