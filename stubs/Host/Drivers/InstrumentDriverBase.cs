// Stand-in for the host's instrument driver base (MCSPlatformCommon.Drivers): settings, connection through the
// SCPI communicator, data channels and disconnect callbacks.
namespace MCSPlatformCommon.Drivers
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading;
    using MCSPlatformCommon.Communicators;
    using MCSPlatformCommon.DataFeed;
    using MCSPlatformCommon.Settings;
    using PrisaDex.MLInfrastructure;
    using PrisaDex.MLInfrastructure.Interfaces;
    using Prism.Mvvm;

    public abstract class InstrumentDriverBase : BindableBase
    {
        private readonly List<(Action Callback, int TimeoutInMs)> disconnectCallbacks = new List<(Action Callback, int TimeoutInMs)>();
        private bool connected;

        protected InstrumentDriverBase(IScpiCommunicator communicator)
        {
            this.Communicator = communicator;
        }

        public event EventHandler ConnectionComplete;

        public abstract string DriverName { get; }

        public virtual string FriendlyName => this.DriverName;

        public virtual string Name => this.Settings?.Name ?? this.DriverName;

        public string Description { get; protected set; }

        public string Version { get; protected set; }

        public DeviceSettings Settings { get; set; }

        public virtual bool IsSimulated => this.Settings?.IsSimulated == true;

        public string LastIdQueryResponse { get; private set; } = string.Empty;

        public Dictionary<string, IDataChannel> DataChannels { get; } = new Dictionary<string, IDataChannel>();

        protected IScpiCommunicator Communicator { get; }

        /// <summary>Opens the settings' current interface and reads the identification; closing runs the disconnect callbacks.</summary>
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
                    this.Communicator.Connect(this.Name, this.Settings?.CurrentInterfaceSettings);
                    this.LastIdQueryResponse = this.Communicator.Query("*IDN?");
                    this.connected = true;
                }
                else
                {
                    this.connected = false;
                    foreach (var (callback, timeoutInMs) in this.disconnectCallbacks.ToArray())
                    {
                        var call = System.Threading.Tasks.Task.Run(callback);
                        call.Wait(timeoutInMs);
                    }

                    this.Communicator.Disconnect();
                }

                this.RaisePropertyChanged(nameof(this.Connected));
            }
        }

        public abstract void Initialize();

        public abstract void AddToMonitorPane(IMonitorPaneTemplateService templateService);

        public abstract void AddToUtilities(IUtilityTemplateService templateService);

        public abstract void CancelLongRunningProcesses();

        public abstract DeviceSettings GetDefaultSettings();

        public abstract InstrumentFinishOperation GetFinishOperation();

        public void RegisterDisconnectCallback(Action callback, int timeoutInMs) => this.disconnectCallbacks.Add((callback, timeoutInMs));

        protected void OnConnectedComplete() => this.ConnectionComplete?.Invoke(this, EventArgs.Empty);

        protected void ThrowIfNotConnected()
        {
            if (!this.Connected)
            {
                throw new InstrumentCommunicationException(this.Name, $"{this.Name} is not connected");
            }
        }

        protected string Query(string command) => this.Communicator.Query(command);

        protected T Query<T>(string command)
        {
            string reply = this.Query(command).Trim();
            object value = typeof(T) == typeof(bool) ? ScpiUtilities.FromScpi(reply) : Convert.ChangeType(reply, typeof(T), CultureInfo.InvariantCulture);
            return (T)value;
        }

        protected void Write(string command) => this.Communicator.Write(command);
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
        IReadOnlyList<InstrumentDriverBase> Drivers { get; }

        void Register(InstrumentDriverBase driver, Func<DeviceSettings, InstrumentDriverBase> factory);

        InstrumentDriverBase Create(string driverName, DeviceSettings settings);
    }

    /// <summary>A pane of the host's monitor window: WPF, shown only by the host.</summary>
    public interface IMonitorPaneTemplate
    {
        string Header { get; set; }

        object EmbeddedView { get; set; }

        string Value { get; set; }

        string Status { get; set; }

        bool ValueVisible { get; set; }

        bool StatusVisible { get; set; }

        bool ConnectionSwitchEnabled { get; set; }

        PrisaDex.MLInfrastructure.Interfaces.ITimer RefreshTimer { get; }

        event EventHandler TemplateClosing;

        void SetFault(string fault);

        void ClearFault();

        void ReportMonitorPaneOperationException(Exception exception, string message);

        void ReportMonitorPaneOperationExceptionAndDisconnect(Exception exception, string message);
    }
}

namespace PrisaDex.MLInfrastructure.Interfaces
{
    using MCSPlatformCommon.Drivers;

    public interface IMonitorPaneTemplateService
    {
        string AddTemplate(InstrumentDriverBase driver);

        IMonitorPaneTemplate GetTemplate(string templateId);
    }

    public interface IUtilityTemplateService
    {
        void AddTemplate(InstrumentDriverBase driver, string header, object view);
    }
}
