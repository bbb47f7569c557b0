// Stand-in for the host's instrument driver base (MCSPlatformCommon.Drivers): settings, connection through the
// SCPI communicator, data channels and disconnect callbacks.
namespace MCSPlatformCommon.Drivers
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Globalization;
    using System.Threading;
    using MCSPlatformCommon.Communicators;
    using MCSPlatformCommon.DataFeed;
    using MCSPlatformCommon.Interfaces;
    using MCSPlatformCommon.Settings;
    using PrisaDex.MLInfrastructure;
    using PrisaDex.MLInfrastructure.Interfaces;
    using Prism.Mvvm;

    /// <summary>What the host and the steps know of any driver.</summary>
    public interface IDriver : INotifyPropertyChanged
    {
        string Name { get; }

        string DriverName { get; }

        string FriendlyName { get; }

        DeviceSettings Settings { get; set; }

        bool Connected { get; set; }

        bool IsSimulated { get; }

        int FirmwareVersion { get; }

        void AddToMonitorPane(IMonitorPaneTemplateService templateService);

        void CancelLongRunningProcesses();
    }

    /// <summary>What the drivers share: settings, identity, connection state, data channels and SCPI helpers.</summary>
    public abstract class DriverBase : BindableBase, IDriver
    {
        private readonly List<(Action Callback, int TimeoutInMs)> disconnectCallbacks = new List<(Action Callback, int TimeoutInMs)>();
        private bool connected;
        private bool isMonitorPaneSuspended;

        public event EventHandler ConnectionComplete;

        public abstract string DriverName { get; }

        public virtual string FriendlyName => this.DriverName;

        public virtual string Name => this.Settings?.Name ?? this.DriverName;

        public string Description { get; protected set; }

        public string Version { get; protected set; }

        public DeviceSettings Settings { get; set; }

        public virtual bool IsSimulated => this.Settings?.IsSimulated == true;

        public string LastIdQueryResponse { get; protected set; } = string.Empty;

        /// <summary>The firmware version the identification reports; a simulator models the newest firmware.</summary>
        public virtual int FirmwareVersion => this.GetXipFirmwareVersion();

        public Dictionary<string, DataChannel> DataChannels { get; } = new Dictionary<string, DataChannel>();

        public IMonitorPaneTemplate MonitorPaneTemplate { get; protected set; }

        /// <summary>Set while the host holds the monitor pane's polling, e.g. during a sequence.</summary>
        public virtual bool IsMonitorPaneSuspended
        {
            get => this.isMonitorPaneSuspended;
            set => this.SetProperty(ref this.isMonitorPaneSuspended, value);
        }

        public virtual bool Connected
        {
            get => this.connected;
            set
            {
                if (value == this.connected)
                {
                    return;
                }

                if (value)
                {
                    this.OpenConnection();
                    this.connected = true;
                }
                else
                {
                    this.connected = false;
                    this.ExecuteDisconnectCallbacks();
                    this.CloseConnection();
                }

                this.RaisePropertyChanged(nameof(this.Connected));
            }
        }

        protected abstract IScpiCommunicator ScpiCommunicator { get; }

        public abstract void Initialize();

        public abstract void AddToMonitorPane(IMonitorPaneTemplateService templateService);

        public abstract void AddToUtilities(IUtilityTemplateService templateService);

        public abstract void CancelLongRunningProcesses();

        public abstract DeviceSettings GetDefaultSettings();

        /// <summary>What the driver does when a sequence ends; null when it has nothing to do.</summary>
        public virtual InstrumentFinishOperation GetFinishOperation() => null;

        public virtual void Disconnect() => this.Connected = false;

        public void RegisterDisconnectCallback(Action callback, int timeoutInMs) => this.disconnectCallbacks.Add((callback, timeoutInMs));

        /// <summary>Marks every data channel inactive and clears its value (on disconnect).</summary>
        public virtual void SetDataChannelsInactive()
        {
            foreach (var channel in this.DataChannels.Values)
            {
                channel.SetInactiveAndClearValue();
            }
        }

        public string Query(string command) => this.ScpiCommunicator.Query(command);

        public string Query(string command, int timeoutOverrideInMilliseconds) => this.ScpiCommunicator.Query(command, timeoutOverrideInMilliseconds);

        public T Query<T>(string format, params object[] args)
        {
            string command = args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            return this.Query(command).ScpiConvert<T>();
        }

        /// <summary>Sends a query followed by *OPC? and converts the part of the reply before the *OPC? answer.</summary>
        protected T QueryOpc<T>(string query, int timeoutOverrideInMilliseconds = 0)
        {
            string command = query + ";*OPC?";
            string reply = timeoutOverrideInMilliseconds > 0 ? this.Query(command, timeoutOverrideInMilliseconds) : this.Query(command);
            return reply.Split(';')[0].ScpiConvert<T>();
        }

        public void Write(string command) => this.ScpiCommunicator.Write(command);

        public string Read() => this.ScpiCommunicator.Read();

        protected abstract void OpenConnection();

        protected abstract void CloseConnection();

        protected virtual void OnConnectedComplete() => this.ConnectionComplete?.Invoke(this, EventArgs.Empty);

        /// <summary>Runs the registered disconnect callbacks, each within its time.</summary>
        protected void ExecuteDisconnectCallbacks()
        {
            foreach (var (callback, timeoutInMs) in this.disconnectCallbacks.ToArray())
            {
                System.Threading.Tasks.Task.Run(callback).Wait(timeoutInMs);
            }
        }

        /// <summary>Clears the values the data channels show (e.g. when they no longer apply).</summary>
        protected void ClearDataChannelValues()
        {
            foreach (var channel in this.DataChannels.Values)
            {
                channel.UpdateCurrentValue(double.NaN);
            }
        }

        /// <summary>Fails when the instrument's firmware is older than the given build.</summary>
        protected void ThrowIfVersionLess(int firmwareVersion, string operation = null)
        {
            if (this.FirmwareVersion < firmwareVersion)
            {
                throw new InvalidOperationException(
                    $"{operation ?? "This operation"} on \"{this.Name}\" requires firmware build {firmwareVersion}. You have {this.FirmwareVersion} installed.");
            }
        }

        protected void ThrowIfNotConnected()
        {
            if (!this.Connected)
            {
                throw new InstrumentCommunicationException(this.Name, $"{this.Name} is not connected");
            }
        }

        protected int GetXipFirmwareVersion()
        {
            string[] fields = (this.LastIdQueryResponse ?? string.Empty).Split(',');
            string version = fields.Length > 3 ? fields[3].Trim().Split('.').Last() : string.Empty;
            if (int.TryParse(version, NumberStyles.Integer, CultureInfo.InvariantCulture, out int firmware))
            {
                return firmware;
            }

            return this.IsSimulated ? int.MaxValue : 0;
        }
    }

    /// <summary>A driver with its own connection to the instrument.</summary>
    public abstract class InstrumentDriverBase : DriverBase
    {
        protected InstrumentDriverBase(IScpiCommunicator communicator)
        {
            this.Communicator = communicator;
        }

        protected IScpiCommunicator Communicator { get; }

        protected override IScpiCommunicator ScpiCommunicator => this.Communicator;

        /// <summary>Opens the settings' current interface and reads the identification.</summary>
        protected override void OpenConnection()
        {
            this.Communicator.Connect(this.Name, this.Settings?.CurrentInterfaceSettings);
            var simulator = this.Settings?.CurrentInterfaceSettings as SimulatorSettings;
            this.LastIdQueryResponse = simulator != null && !simulator.TryGetReply("*IDN?", out _)
                ? this.Settings.InstrumentSignature
                : this.Communicator.Query("*IDN?");
        }

        protected override void CloseConnection() => this.Communicator.Disconnect();
    }

    /// <summary>
    /// An instrument that hosts module drivers: the host program links the devices whose hosted settings name this
    /// device, and they connect and disconnect with it through its communicator.
    /// </summary>
    public abstract class HostDriverBase : InstrumentDriverBase
    {
        protected HostDriverBase(IScpiCommunicator communicator, IGlobalExecutionService globalExecutionService)
            : base(communicator)
        {
            this.GlobalExecutionService = globalExecutionService;
        }

        public List<HostedDriverBase> HostedDevices { get; } = new List<HostedDriverBase>();

        protected IGlobalExecutionService GlobalExecutionService { get; }

        public override bool Connected
        {
            get => base.Connected;
            set
            {
                if (value == base.Connected)
                {
                    return;
                }

                if (value)
                {
                    this.ValidateHostedDevices();
                    base.Connected = true;
                    this.UpdateHostedDevicesConnectedState(true);
                }
                else
                {
                    this.UpdateHostedDevicesConnectedState(false);
                    base.Connected = false;
                }
            }
        }

        /// <summary>Called by the host program when a sequence is halted.</summary>
        public void HaltMeasurement() => this.MeasurementHalted();

        protected virtual bool ValidateHostedDevices() => true;

        protected virtual void UpdateHostedDevicesConnectedState(bool connectedState)
        {
            foreach (var hosted in this.HostedDevices)
            {
                if (connectedState)
                {
                    hosted.SetHostCommunicator(new HostCommunicator(this.Communicator, this));
                    hosted.SetLastIdQueryResponse(this.LastIdQueryResponse);
                    hosted.Host = this;
                }

                hosted.Connected = connectedState;
            }
        }

        protected virtual void MeasurementHalted()
        {
        }

        /// <summary>The host's connection as a module sees it; a module inside another module (the SMU's measure part) gets it handed on.</summary>
        internal sealed class HostCommunicator : IHostCommunicator
        {
            private readonly IScpiCommunicator communicator;

            public HostCommunicator(IScpiCommunicator communicator, HostDriverBase host)
            {
                this.communicator = communicator;
                this.Host = host;
            }

            public HostDriverBase Host { get; }

            public bool IsConnected => this.communicator.IsConnected;

            public void Connect(string instrumentName, InterfaceSettings interfaceSettings)
            {
            }

            public void Disconnect()
            {
            }

            public string Query(string command) => this.communicator.Query(command);

            public string Query(string command, int timeoutOverrideInMilliseconds) => this.communicator.Query(command, timeoutOverrideInMilliseconds);

            public void Write(string command) => this.communicator.Write(command);

            public string Read() => this.communicator.Read();
        }
    }

    /// <summary>A module driver inside a host instrument: it talks through the host's communicator and is simulated when the host is.</summary>
    public abstract class HostedDriverBase : DriverBase
    {
        private IHostCommunicator communicator;

        public HostDriverBase Host { get; internal set; }

        /// <summary>The host instrument's driver, once the host has linked this module.</summary>
        public HostDriverBase HostDriver => this.Host;

        /// <summary>Simulated when its host is; a module handed the host's communicator by another module (the SMU's measure side) is too.</summary>
        public override bool IsSimulated => (this.Host ?? (this.communicator as HostDriverBase.HostCommunicator)?.Host)?.IsSimulated ?? base.IsSimulated;

        protected IHostCommunicator Communicator
        {
            get => this.communicator;
            set => this.communicator = value;
        }

        protected override IScpiCommunicator ScpiCommunicator => this.communicator;

        public virtual void SetHostCommunicator(IHostCommunicator hostCommunicator) => this.communicator = hostCommunicator;

        public virtual void SetLastIdQueryResponse(string hostIdQueryResponse) => this.LastIdQueryResponse = hostIdQueryResponse;

        protected override void OpenConnection()
        {
            if (this.communicator == null)
            {
                throw new InstrumentCommunicationException(this.Name, $"{this.Name} connects with its host instrument.");
            }
        }

        protected override void CloseConnection()
        {
        }
    }

    /// <summary>What a driver does when a sequence ends.</summary>
    public class InstrumentFinishOperation
    {
        private readonly Action<CancellationToken> operation;

        public InstrumentFinishOperation(string description, Action<CancellationToken> operation)
        {
            this.Description = description;
            this.operation = operation;
        }

        public string Description { get; }

        public bool IsEnabled { get; set; }

        public string InstrumentName { get; set; }

        public void Execute(CancellationToken cancellationToken)
        {
            if (this.IsEnabled)
            {
                this.operation(cancellationToken);
            }
        }
    }

    /// <summary>The drivers the modules offer, each with the factory that builds one from settings.</summary>
    public interface IDriverRegistry
    {
        IReadOnlyList<DriverBase> Drivers { get; }

        void Register(DriverBase driver, Func<DeviceSettings, DriverBase> factory);

        DriverBase Create(string driverName, DeviceSettings settings);
    }

    /// <summary>A pane of the host's monitor window: WPF, shown only by the host.</summary>
    public interface IMonitorPaneTemplate
    {
        string Header { get; set; }

        object EmbeddedView { get; set; }

        string Value { get; set; }

        string Status { get; set; }

        string StatusTooltip { get; set; }

        /// <summary>The user's display preferences (digits shown), as the pane formats its values.</summary>
        MCSPlatformCommon.Interfaces.IUserPreferences UserPreferences { get; }

        bool ValueVisible { get; set; }

        bool StatusVisible { get; set; }

        bool ConnectionSwitchEnabled { get; set; }

        bool StatusIsFault { get; }

        PrisaDex.MLInfrastructure.Interfaces.ITimer RefreshTimer { get; }

        event EventHandler TemplateClosing;

        void SetFault(string fault);

        void ClearFault();

        void ReportMonitorPaneOperationException(Exception exception, string message);

        void ReportMonitorPaneOperationExceptionAndDisconnect(Exception exception, string message);

        /// <summary>Shows a failure to talk to the instrument in the pane.</summary>
        void ReportCommunicationsError(Exception exception);

        /// <summary>Shows a message box over the host's window (WPF).</summary>
        void ShowErrorDialog(string title, string message, System.Windows.MessageBoxImage image, string helpTarget, string helpContext);
    }
}

namespace PrisaDex.MLInfrastructure.Interfaces
{
    using MCSPlatformCommon.Drivers;

    public interface IMonitorPaneTemplateService
    {
        string AddTemplate(DriverBase driver);

        IMonitorPaneTemplate GetTemplate(string templateId);
    }

    public interface IUtilityTemplateService
    {
        void AddTemplate(DriverBase driver, string header, object view);
    }
}
