/*
 * Keeps a monitor pane's status text in step with the instrument driver's connection. When the
 * connection completes, the pane's refresh timer starts at a 500 ms interval. Each tick calls
 * Refresh unless a refresh is still running, and Refresh updates module status and the status
 * text. On disconnect the timer is stopped, the callback waits for any refresh in progress, and
 * the pane is set to "Not connected". The inRefreshCycle flag is shared between Refresh and the
 * disconnect callback so that "Not connected" is not overwritten mid-refresh. Refresh exceptions
 * are handled by type: ignored while disconnected, retried with a read, or reported with a
 * disconnect.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using MCSPlatformCommon.Drivers;
using Prism.Mvvm;

namespace PrisaDex.ViewModels;

public class M81SourceMeasureSystemDriverMonitorViewModel : BindableBase
{
    /// <summary>
    /// Both values are in milliseconds.
    /// </summary>
    private const int RefreshInterval = 500;
    private const int DisconnectTimeout = 3500;
    private readonly IMonitorPaneTemplate monitorPaneTemplate;
    private readonly M81SourceMeasureSystemDriver model;
    private readonly ILoggerFacade logger;

    /// <summary>
    /// Set while Refresh runs. Timer_Tick reads it to skip overlapping ticks, and
    /// Model_DisconnectCallback waits on it.
    /// </summary>
    private bool inRefreshCycle;
    private ushort refreshCount;

    public M81SourceMeasureSystemDriverMonitorViewModel(M81SourceMeasureSystemDriver driver, IMonitorPaneTemplate monitorPaneTemplate, ILoggerFacade logger)
    {
        this.model = driver;
        this.monitorPaneTemplate = monitorPaneTemplate;
        this.logger = logger;
        this.monitorPaneTemplate.ValueVisible = true;
        this.monitorPaneTemplate.TemplateClosing += this.MonitorPaneTemplate_OnTemplateClosing;
        this.monitorPaneTemplate.RefreshTimer.Interval = TimeSpan.FromMilliseconds(RefreshInterval);
        this.monitorPaneTemplate.RefreshTimer.Tick += this.Timer_Tick;
        this.model.ConnectionComplete += this.Model_ConnectionComplete;
        this.model.RegisterDisconnectCallback(this.Model_DisconnectCallback, DisconnectTimeout);
        this.SetNotConnectedValues();
    }

    private void Refresh()
    {
        try
        {
            // Skips the refresh if the driver or any hosted device is offline. The finally block
            // still clears the flag.
            if (!this.model.Connected || this.model.HostedDevices.Any(hd => !hd.Connected))
            {
                return;
            }

            this.inRefreshCycle = true;
            this.UpdateStatus();
            // A null property name tells bindings that every property changed.
            this.RaisePropertyChanged(null);
        }
        catch (InvalidOperationException e)
        {
            // Errors raised during disconnect are expected and ignored. While still connected they
            // are reported and the device is disconnected.
            if (this.model.Connected)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationExceptionAndDisconnect(e, "M81 Refresh exception");
            }
        }
        catch (IndexOutOfRangeException)
        {
            // Sometimes the Ethernet driver will return array index out of range exceptions
            //    for unknown reasons. So if we find one then attempt to re-read and hope
            //    the problem goes away.
            try
            {
                this.logger.Log("M81 Index out range exception. Attempting read.", Category.Info);
                // The driver is read once more; a failure here is written to the console and
                // otherwise ignored.
                this.model.Read();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
        catch (Exception e)
        {
            // The error query afterwards is best effort, and its own failure is only logged.
            this.monitorPaneTemplate.ReportMonitorPaneOperationExceptionAndDisconnect(e, "M81 Refresh exception");
            try
            {
                string errors = this.model.GetErrors();
                this.logger.Log("Post-exception error check:  " + errors);
            }
            catch (Exception)
            {
                this.logger.Log("Post-exception error check failed");
            }
        }
        finally
        {
            this.inRefreshCycle = false;
        }
    }

    private void UpdateStatus()
    {
        this.model.UpdateModuleStatus();

        this.monitorPaneTemplate.ClearFault();

        if (this.model.IsMonitorPaneSuspended)
        {
            // Cycles through 0 to 5 trailing dots, so the seventh consecutive streaming refresh
            // shows no dots again.
            int n = this.refreshCount++ % 6;

            this.monitorPaneTemplate.Status = "Connected, Streaming" + new string('.', n);
        }
        else
        {
            this.monitorPaneTemplate.Status = "Connected";
            // Reset so the next streaming period starts with zero dots.
            this.refreshCount = 0;
        }
    }

    private void SetNotConnectedValues()
    {
        this.monitorPaneTemplate.StatusVisible = true;
        this.monitorPaneTemplate.ClearFault();
        this.monitorPaneTemplate.Status = "Not connected";
    }

    private void MonitorPaneTemplate_OnTemplateClosing(object sender, EventArgs e)
    {
        this.monitorPaneTemplate.TemplateClosing -= this.MonitorPaneTemplate_OnTemplateClosing;
    }

    private void Timer_Tick(object sender, EventArgs e)
    {
        // Prevents re-entry and ignores ticks that arrive after the timer has been stopped.
        if (this.inRefreshCycle || !this.monitorPaneTemplate.RefreshTimer.IsEnabled)
        {
            return;
        }
        this.Refresh();
    }

    private void Model_ConnectionComplete(object sender, EventArgs e)
    {
        string errors = this.model.GetErrors();
        // An empty string means no errors. The dialog is shown from a background task so the timer
        // below starts without waiting for the user to close it.
        if (errors != string.Empty)
        {
            Task.Run(() =>
            {
                Task.Delay(50);
                string text = "Errors were returned during connection from device \"" + this.model.Name + "\".  The device is connected but may not be configured like you expect.  The errors are:\r\n" + errors;
                this.monitorPaneTemplate.ShowErrorDialog("Connection configuration error", text, MessageBoxImage.Exclamation, "", null);
            });
        }

        this.monitorPaneTemplate.RefreshTimer.Start();
    }

    private void Model_DisconnectCallback()
    {
        this.monitorPaneTemplate.RefreshTimer.Stop();
        // Blocks the calling thread in 100 ms steps until the current refresh finishes, so the
        // values set next are final.
        while (this.inRefreshCycle)
        {
            Thread.Sleep(100);
        }
        this.SetNotConnectedValues();
        this.RaisePropertyChanged(null);
        this.monitorPaneTemplate.ClearFault();
    }
}
