// Stand-in for the host's SCPI communicator (MCSPlatformCommon.Communicators). In simulation it answers from
// the settings' simulated commands and writes go nowhere; a real interface needs the instrument, which is not here.
namespace MCSPlatformCommon.Communicators
{
    using System;
    using MCSPlatformCommon.Drivers;
    using MCSPlatformCommon.Settings;

    public interface IScpiCommunicator
    {
        bool IsConnected { get; }

        void Connect(string instrumentName, InterfaceSettings interfaceSettings);

        void Disconnect();

        string Query(string command);

        string Query(string command, int timeoutOverrideInMilliseconds);

        void Write(string command);

        string Read();
    }

    /// <summary>The host instrument's connection, as its hosted module drivers use it.</summary>
    public interface IHostCommunicator : IScpiCommunicator
    {
    }

    public sealed class ScpiCommunicator : IScpiCommunicator
    {
        private SimulatorSettings simulator;
        private string instrumentName;

        public bool IsConnected => this.simulator != null;

        public void Connect(string instrumentName, InterfaceSettings interfaceSettings)
        {
            this.instrumentName = instrumentName;
            this.simulator = interfaceSettings as SimulatorSettings
                ?? throw new InstrumentCommunicationException(instrumentName, $"The {interfaceSettings?.Name ?? "selected"} interface needs the instrument, which is not connected to this machine.");
        }

        public void Disconnect() => this.simulator = null;

        public string Query(string command)
        {
            this.ThrowIfNotConnected();
            if (this.simulator.TryGetReply(command, out string reply))
            {
                return reply;
            }

            throw new InstrumentCommunicationException(this.instrumentName, $"The simulator has no reply to {command}");
        }

        public string Query(string command, int timeoutOverrideInMilliseconds) => this.Query(command);

        public void Write(string command) => this.ThrowIfNotConnected();

        public string Read()
        {
            this.ThrowIfNotConnected();
            throw new InstrumentCommunicationException(this.instrumentName, "The simulator has nothing to read");
        }

        private void ThrowIfNotConnected()
        {
            if (this.simulator == null)
            {
                throw new InstrumentCommunicationException(this.instrumentName, "Not connected");
            }
        }
    }
}
