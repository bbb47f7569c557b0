// Stand-in for the host program's services: timer, data feed, preferences, execution state, help, monitor panes
// and utilities, the driver and palette registries, the UI dispatcher. Plain objects: the host's windows are not rebuilt.
namespace PrisaDex.MCSPlatform.Host
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using MCSPlatformCommon.DataFeed;
    using MCSPlatformCommon.Drivers;
    using MCSPlatformCommon.Interfaces;
    using MCSPlatformCommon.Settings;
    using PrisaDex.MCSPlatform.Interfaces;
    using PrisaDex.MCSPlatform.Sequence.Interfaces;
    using PrisaDex.MCSPlatform.Sequence.Models;
    using PrisaDex.MLInfrastructure.Interfaces;
    using Prism.Mvvm;

    /// <summary>A periodic timer whose ticks never overlap; a failing tick is traced and the timer goes on.</summary>
    public sealed class PeriodicTimer : PrisaDex.MLInfrastructure.Interfaces.ITimer, IDisposable
    {
        private readonly object tickLock = new object();
        private Timer timer;

        public event EventHandler Tick;

        public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(1);

        public bool IsEnabled { get; private set; }

        public void Start()
        {
            this.IsEnabled = true;
            this.timer ??= new Timer(_ => this.OnTick());
            this.timer.Change(this.Interval, this.Interval);
        }

        public void Stop()
        {
            this.IsEnabled = false;
            this.timer?.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            this.Stop();
            this.timer?.Dispose();
        }

        private void OnTick()
        {
            if (!Monitor.TryEnter(this.tickLock))
            {
                return;
            }

            try
            {
                this.Tick?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                Trace.TraceWarning($"Timer tick failed: {exception.Message}");
            }
            finally
            {
                Monitor.Exit(this.tickLock);
            }
        }
    }

    /// <summary>
    /// The UI dispatcher: the stand-in has no UI thread, so the action runs at once; where it fails (e.g. a WPF
    /// object where WPF can't load) the failure is kept and traced and the caller goes on.
    /// </summary>
    public sealed class DispatcherService : IDispatcherService
    {
        public List<string> Failures { get; } = new List<string>();

        public void BeginInvoke(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                string failure = exception.GetBaseException().Message;
                lock (this.Failures)
                {
                    this.Failures.Add(failure);
                }

                Trace.TraceWarning($"Dispatched action failed: {failure}");
            }
        }
    }

    public sealed class Waiter : IWaiter
    {
        public void WaitUntilWaitTimeElapsed(double waitTimeInSeconds, CancellationToken cancellationToken) => cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(waitTimeInSeconds));
    }

    public sealed class DataFeedEngine : IDataFeedEngine
    {
        private readonly List<IDataChannel> channels = new List<IDataChannel>();

        public IReadOnlyCollection<IDataChannel> Channels
        {
            get
            {
                lock (this.channels)
                {
                    return this.channels.ToList();
                }
            }
        }

        public void AddRange(IEnumerable<IDataChannel> newChannels)
        {
            lock (this.channels)
            {
                this.channels.AddRange(newChannels);
            }
        }
    }

    public sealed class UserPreferences : BindableBase, IUserPreferences
    {
        private int preferredVoltageDigits = 6;
        private int preferredCurrentDigits = 6;
        private bool monitorPaneEnabled = true;

        public int PreferredVoltageDigits
        {
            get => this.preferredVoltageDigits;
            set => this.SetProperty(ref this.preferredVoltageDigits, value);
        }

        public int PreferredCurrentDigits
        {
            get => this.preferredCurrentDigits;
            set => this.SetProperty(ref this.preferredCurrentDigits, value);
        }

        public bool MonitorPaneEnabled
        {
            get => this.monitorPaneEnabled;
            set => this.SetProperty(ref this.monitorPaneEnabled, value);
        }
    }

    public sealed class GlobalExecutionService : IGlobalExecutionService
    {
    }

    /// <summary>The host's help viewer is not rebuilt.</summary>
    public sealed class HelpService : IHelpService
    {
    }

    /// <summary>A monitor pane as plain values; the host's window shows it.</summary>
    public sealed class MonitorPaneTemplate : IMonitorPaneTemplate
    {
        public event EventHandler TemplateClosing;

        public string Header { get; set; }

        public object EmbeddedView { get; set; }

        public string Value { get; set; }

        public string Status { get; set; }

        public string StatusTooltip { get; set; }

        public IUserPreferences UserPreferences { get; set; } = new UserPreferences();

        public bool ValueVisible { get; set; }

        public bool StatusVisible { get; set; }

        public bool ConnectionSwitchEnabled { get; set; }

        public bool StatusIsFault => this.Fault != null;

        public PrisaDex.MLInfrastructure.Interfaces.ITimer RefreshTimer { get; } = new PeriodicTimer();

        public string Fault { get; private set; }

        public void SetFault(string fault) => this.Fault = fault;

        public void ClearFault() => this.Fault = null;

        public void ReportMonitorPaneOperationException(Exception exception, string message) => this.Fault = message + ": " + exception.Message;

        public void ReportMonitorPaneOperationExceptionAndDisconnect(Exception exception, string message) => this.ReportMonitorPaneOperationException(exception, message);

        public void ReportCommunicationsError(Exception exception) => this.Fault = "Communication error: " + exception.Message;

        /// <summary>Keeps the message: the host's window is not rebuilt.</summary>
        public void ShowErrorDialog(string title, string message, System.Windows.MessageBoxImage image, string helpTarget, string helpContext) => this.Fault = title + ": " + message;
    }

    public sealed class MonitorPaneTemplateService : IMonitorPaneTemplateService
    {
        private readonly Dictionary<string, MonitorPaneTemplate> templates = new Dictionary<string, MonitorPaneTemplate>();
        private readonly IUserPreferences userPreferences;

        public MonitorPaneTemplateService(IUserPreferences userPreferences)
        {
            this.userPreferences = userPreferences;
        }

        public string AddTemplate(DriverBase driver)
        {
            string id = $"{driver.Name}#{this.templates.Count + 1}";
            this.templates.Add(id, new MonitorPaneTemplate { UserPreferences = this.userPreferences });
            return id;
        }

        public IMonitorPaneTemplate GetTemplate(string templateId) => this.templates[templateId];
    }

    public sealed class UtilityTemplateService : IUtilityTemplateService
    {
        public List<(DriverBase Driver, string Header, object View)> Templates { get; } = new List<(DriverBase Driver, string Header, object View)>();

        public void AddTemplate(DriverBase driver, string header, object view) => this.Templates.Add((driver, header, view));
    }

    public sealed class DriverRegistry : IDriverRegistry
    {
        private readonly List<DriverBase> drivers = new List<DriverBase>();
        private readonly Dictionary<string, Func<DeviceSettings, DriverBase>> factories = new Dictionary<string, Func<DeviceSettings, DriverBase>>();

        public IReadOnlyList<DriverBase> Drivers => this.drivers;

        public void Register(DriverBase driver, Func<DeviceSettings, DriverBase> factory)
        {
            this.drivers.Add(driver);
            this.factories[driver.DriverName] = factory;
        }

        public DriverBase Create(string driverName, DeviceSettings settings)
        {
            if (!this.factories.TryGetValue(driverName, out var factory))
            {
                throw new KeyNotFoundException($"No driver named {driverName} is registered.");
            }

            return factory(settings);
        }

        /// <summary>Adds a device as the host does: the driver's default settings, under the given name.</summary>
        public DriverBase CreateWithDefaultSettings(string driverName, string deviceName = null)
        {
            var template = this.drivers.First(d => d.DriverName == driverName);
            DeviceSettings settings = template.GetDefaultSettings();
            if (deviceName != null)
            {
                settings.Name = deviceName;
            }

            return this.Create(driverName, settings);
        }
    }

    public sealed class GeneratedSequenceNodeRegistry : IGeneratedSequenceNodeRegistry
    {
        private readonly Dictionary<string, object> groups = new Dictionary<string, object>();
        private readonly List<StepNodeInfo> nodes = new List<StepNodeInfo>();

        public IReadOnlyDictionary<string, object> Groups => this.groups;

        public IReadOnlyList<StepNodeInfo> Nodes => this.nodes;

        public void AddGroup(string groupName, object groupImage) => this.groups[groupName] = groupImage;

        public void Register(StepNodeInfo nodeInfo) => this.nodes.Add(nodeInfo);
    }
}
