/*
 * Polls an Ls155Driver on the monitor pane's refresh timer and copies its output, range, AC
 * settings, terminals and compliance state into bindable properties and into the pane's Value,
 * Status and fault display. The constructor hooks the timer tick, the driver's connection-complete
 * event and a disconnect callback. Once the connection completes, the timer starts, and each tick
 * runs Refresh unless one is already running. On disconnect, the timer stops, the code waits for
 * any running Refresh to finish, then shows placeholders. The inRefreshCycle flag is the state
 * shared between ticks and the disconnect callback.
 */
namespace PrisaDex
{
    using System;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using PrisaDex.MLInfrastructure;
    using MCSPlatformCommon.Drivers;
    using Prism.Mvvm;

    /// <summary>
    /// Interacts with the Ls155DriverMonitor.xaml.
    /// </summary>
    public class Ls155DriverMonitorViewModel : BindableBase
    {
        /// <summary>
        /// Tick period in milliseconds; at 500 the driver is polled twice a second.
        /// </summary>
        private const int RefreshInterval = 500;
        /// <summary>
        /// The digit counts go to ToEngineeringNotationWithUnitPrefix; current readings get one
        /// more digit than voltage and frequency.
        /// </summary>
        private const int VoltageSignificantDigits = 4;
        private const int CurrentSignificantDigits = 5;
        private const int FrequencySignificantDigits = 4;
        private readonly Ls155Driver model;
        private readonly IMonitorPaneTemplate monitorPaneTemplate;
        /// <summary>
        /// Backing field that mirrors the driver; UpdateStatus writes it directly so that polling
        /// never goes through the setter and writes back to the instrument.
        /// </summary>
        private bool outputEnabled;
        /// <summary>
        /// True while Refresh runs; Timer_Tick uses it to skip overlapping ticks, and
        /// Model_DisconnectCallback waits on it.
        /// </summary>
        private bool inRefreshCycle;

        /// <summary>
        /// Initializes a new instance of the <see cref="Ls155DriverMonitorViewModel"/> class.
        /// </summary>
        /// <param name="driver">Instance of the Ls155Driver class.</param>
        /// <param name="monitorPaneTemplate">Instance of the monitor pane template.</param>
        public Ls155DriverMonitorViewModel(Ls155Driver driver, IMonitorPaneTemplate monitorPaneTemplate)
        {
            this.model = driver;
            this.monitorPaneTemplate = monitorPaneTemplate;

            // MonitorPaneTemplate_OnTemplateClosing removes this handler and the tick handler
            // again.
            this.monitorPaneTemplate.TemplateClosing += this.MonitorPaneTemplate_OnTemplateClosing;
            this.monitorPaneTemplate.RefreshTimer.Interval = TimeSpan.FromMilliseconds(RefreshInterval);
            this.monitorPaneTemplate.RefreshTimer.Tick += this.Timer_Tick;
            // A weak subscription, so the driver's event does not hold a strong reference to this
            // view model.
            WeakEventManager<Ls155Driver, EventArgs>.AddHandler(this.model, nameof(this.model.ConnectionComplete), this.Model_ConnectionComplete);
            this.model.RegisterDisconnectCallback(this.Model_DisconnectCallback, 750);

            // Placeholders stay until the first Refresh after a connection.
            this.SetNotConnectedValues();
        }

        /// <summary>
        /// Gets or sets a value indicating whether the current output is enabled.
        /// </summary>
        public bool OutputEnabled
        {
            get => this.outputEnabled;
            set
            {
                try
                {
                    // The chained assignment sets the field first, then the driver; if the driver
                    // throws, the field keeps the new value until the next UpdateStatus overwrites
                    // it.
                    this.model.OutputEnabled = this.outputEnabled = value;
                }
                catch (Exception e)
                {
                    // Unlike refresh errors, a failure to switch the output also disconnects the
                    // pane.
                    this.monitorPaneTemplate.ReportMonitorPaneOperationExceptionAndDisconnect(e, "LS155 monitor pane error updating output enabled");
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether in AC value mode.
        /// </summary>
        public bool IsAcValueMode
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a string that describes the AC value mode.
        /// </summary>
        public string AcValueMode
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a string indicating the current source's active terminals.
        /// </summary>
        public string ActiveTerminals
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the current source's frequency.
        /// </summary>
        public string Frequency
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the DC offset of the current source.
        /// </summary>
        public string DCOffset
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the Range of the output.
        /// </summary>
        public string Range
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether the auto range is enabled.
        /// </summary>
        public bool AutoRange
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether the source is in its rated output/limit.
        /// </summary>
        public bool InCompliance
        {
            get;
            private set;
        }

        private SourceMode Mode
        {
            get;
            set;
        }

        private void Refresh()
        {
            // Nothing is read while disconnected, so the placeholder values stay on screen.
            if (!this.model.Connected)
            {
                return;
            }

            try
            {
                // Set before the first driver read so that a disconnect arriving mid-cycle waits
                // for this cycle to end.
                this.inRefreshCycle = true;
                // Computed first because UpdateOutput and UpdateStatus both branch on it.
                this.IsAcValueMode = this.model.Shape == SourceShape.Sine;
                this.UpdateOutput();
                this.UpdateStatus();

                // A null property name tells WPF bindings that every property changed. This is
                // needed because the auto-properties raise no notifications of their own.
                this.RaisePropertyChanged(null);
            }
            catch (Exception e)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(e, "LS155 refresh error");
            }
            finally
            {
                // Cleared in finally so that an exception cannot leave ticks skipped forever or
                // leave the disconnect callback spinning.
                this.inRefreshCycle = false;
            }
        }

        private void UpdateOutput()
        {
            try
            {
                this.Mode = this.model.LastSourceMode;

                this.AcValueMode = this.model.AcValueMode.GetDescription();

                // For example, Voltage mode gives "V" with 4 digits; any other mode gives "A" with
                // 5 digits.
                var units = this.Mode == SourceMode.Voltage ? "V" : "A";
                var digits = this.Mode == SourceMode.Voltage ? VoltageSignificantDigits : CurrentSignificantDigits;

                // The pane value changes only when the matching channel is active; otherwise it
                // keeps its previous text.
                if (this.model.LastSourceMode == SourceMode.Voltage && this.model.VoltageOutputDataChannel.IsActive)
                {
                    var value = this.model.VoltageOutputDataChannel.Value;
                    this.monitorPaneTemplate.Value = this.FormatValue(value, digits, "V");
                }

                if (this.model.LastSourceMode == SourceMode.Current && this.model.CurrentOutputDataChannel.IsActive)
                {
                    var value = this.model.CurrentOutputDataChannel.Value;
                    this.monitorPaneTemplate.Value = this.FormatValue(value, digits, "A");
                }

                if (this.model.LastSourceMode == SourceMode.Voltage && this.model.RangeDataChannel.IsActive)
                {
                    var value = this.model.RangeDataChannel.Value;
                    this.Range = this.FormatValue(value, digits, "V");
                }

                if (this.model.LastSourceMode == SourceMode.Current && this.model.RangeDataChannel.IsActive)
                {
                    var value = this.model.RangeDataChannel.Value;
                    this.Range = this.FormatValue(value, digits, "A");
                }

                // Frequency and DC offset are refreshed only for a sine shape; in DC they keep
                // their last text, or "--".
                if (this.IsAcValueMode)
                {
                    this.Frequency = this.model.Frequency.ToEngineeringNotationWithUnitPrefix(FrequencySignificantDigits).ToString() + "Hz";
                    this.DCOffset = this.FormatValue(this.Mode == SourceMode.Voltage ? this.model.VoltageDcOffset : this.model.CurrentDcOffset, digits, units);
                }
            }
            catch (Exception e)
            {
                // Reported without disconnecting, and caught here so that UpdateStatus still runs
                // in the same cycle.
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(e, "LS155 monitor pane error updating output.");
            }
        }

        private void UpdateStatus()
        {
            try
            {
                this.ActiveTerminals = this.model.ActiveTerminals == TerminalPosition.Front ? "Front" : "Rear";
                // Written to the field, not the property, so the setter does not push the polled
                // value back to the driver.
                this.outputEnabled = this.model.OutputEnabled;
                this.AutoRange = this.model.AutoRangeEnabled;
                // The getter returns the field that was just refreshed from the driver.
                if (this.OutputEnabled)
                {
                    this.monitorPaneTemplate.Status = this.IsAcValueMode ? "AC " + this.AcValueMode + " amplitude" : "DC amplitude";

                    var questionableFlags = this.model.QuestionableRegister;
                    // The current-limit flag is tested first, so if both compliance flags are set,
                    // only that fault is shown.
                    if ((questionableFlags & Ls155Driver.QuestionableRegisterFlags.VoltageSourceCurrentLimit) != 0)
                    {
                        this.monitorPaneTemplate.SetFault("Voltage source current limit");
                        this.InCompliance = true;
                    }
                    else if ((questionableFlags & Ls155Driver.QuestionableRegisterFlags.CurrentSourceVoltageCompliance) != 0)
                    {
                        this.monitorPaneTemplate.SetFault("Current compliance limit");
                        this.InCompliance = true;
                    }
                    else
                    {
                        this.InCompliance = false;
                        this.monitorPaneTemplate.ClearFault();
                    }
                }
                else
                {
                    this.monitorPaneTemplate.ClearFault();
                    this.monitorPaneTemplate.Status = "Off";
                }
            }
            catch (Exception e)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(e, "LS155 monitor pane error updating status.");
            }
        }

        /// <summary>
        /// Builds the engineering-notation text for the value and appends the units string.
        /// </summary>
        private string FormatValue(double value, int significantDigits, string units)
        {
            return value.ToEngineeringNotationWithUnitPrefix(significantDigits).ToString() + units;
        }

        private void SetNotConnectedValues()
        {
            this.ActiveTerminals = "--";
            this.AutoRange = false;
            this.Range = "--";
            this.Frequency = "--";
            this.monitorPaneTemplate.Value = "--";
            this.monitorPaneTemplate.Status = "Not connected";
            this.DCOffset = "--";
            this.AcValueMode = "--";
        }

        /// <summary>
        /// Detaches from the pane's events so a closed pane's timer no longer drives refreshes.
        /// </summary>
        private void MonitorPaneTemplate_OnTemplateClosing(object sender, EventArgs e)
        {
            this.monitorPaneTemplate.TemplateClosing -= this.MonitorPaneTemplate_OnTemplateClosing;
            this.monitorPaneTemplate.RefreshTimer.Tick -= this.Timer_Tick;

            this.model.ConnectionComplete -= this.Model_ConnectionComplete;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Also skips a tick that fires after the timer was stopped, for example one that runs
            // after Model_DisconnectCallback.
            if (this.inRefreshCycle || !this.monitorPaneTemplate.RefreshTimer.IsEnabled)
            {
                return;
            }

            this.Refresh();
        }

        private void Model_ConnectionComplete(object sender, EventArgs e)
        {
            // Polling begins only once the driver reports a completed connection.
            this.monitorPaneTemplate.RefreshTimer.Start();
        }

        private void Model_DisconnectCallback()
        {
            // Stopped before waiting so that no new Refresh can start while the running one
            // drains.
            this.monitorPaneTemplate.RefreshTimer.Stop();
            // Polls in 50 ms steps until the running Refresh clears the flag, so that a late
            // refresh cannot overwrite the placeholders set below.
            while (this.inRefreshCycle)
            {
                Thread.Sleep(50);
            }

            this.SetNotConnectedValues();
            // Pushes the placeholders to the bindings, since the auto-properties do not notify on
            // their own.
            this.RaisePropertyChanged(null);
            this.monitorPaneTemplate.ClearFault();
        }
    }
}
