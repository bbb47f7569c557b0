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

        void Write(string command);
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

        public void Write(string command) => this.ThrowIfNotConnected();

        private void ThrowIfNotConnected()
        {
            if (this.simulator == null)
            {
                throw new InstrumentCommunicationException(this.instrumentName, "Not connected");
            }
        }
    }
}
