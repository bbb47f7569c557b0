using PrisaDex.MCSPlatform.Scripting.Scripting;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Sources
{
    /// <summary>
    /// Settings shared by every source module, each mapped to the command named beside it.
    /// </summary>
    public interface IM81SourceDriverBase : IM81ModuleBase, IDriver
    {
        string ModuleScpiAddress { get; }

        string ModuleTypeScpiAddress { get; }

        AcValueMode AcValueMode { get; set; }

        /// <summary>
        /// The Last* members hold the most recently applied synchronization settings.
        /// </summary>
        SourceChannel LastSyncSource { get; }

        bool LastSyncEnabled { get; }

        bool IsAcSupported { get; set; }

        /// <summary>
        /// Voltage limit condition; OperationStatus reports it as VoltageLimit.
        /// </summary>
        bool VoltageLimit { get; }

        bool CurrentLimit { get; }

        M81SourceOperationStatus OperationStatus { get; }

        /// <summary>
        /// OUTPut[:STATe]
        /// </summary>
        bool OutputEnabled { get; set; }

        /// <summary>
        /// SOURce:MODE DC | AC
        /// </summary>
        SourceMode SourceMode { get; set; }

        /// <summary>
        /// The mode read back from the instrument; SourceMode is the mode that was requested.
        /// </summary>
        SourceMode ExcitationMode { get; }

        /// <summary>
        /// SOURce:FUNCtion:SHAPe [SINusoid | SQUare]
        /// </summary>
        SourceShape Shape { get; set; }


        /// <summary>
        /// SOURce:FREQuency
        /// </summary>
        double Frequency { get; set; }

        /// <summary>
        /// Used with SyncSource and Phase to lock this output to another channel.
        /// </summary>
        bool SyncEnabled { get; set; }

        SourceChannel SyncSource { get; set; }

        /// <summary>
        /// [SOURce:]SYNC:PHASe
        /// </summary>
        double Phase { get; set; }

        double Duty { get; set; }

        void Abort();
    }

    /// <summary>
    /// State of a simulated source, which mirrors the real settings and adds writable sweep
    /// progress.
    /// </summary>
    public interface IM81SourceSimulatorBase
    {
        SourceShape Shape { get; set; }

        double DcOffset { get; set; }

        SourceMode Mode { get; set; }

        AcValueMode AcValueMode { get; set; }

        bool OutputEnabled { get; set; }

        double Duty { get; set; }

        bool SyncEnabled { get; set; }

        double Frequency { get; set; }

        SourceChannel SyncSource { get; set; }

        double Phase { get; set; }

        double Amplitude { get; set; }

        bool SourceAutoRangeEnabled { get; set; }

        double OutputLimitHigh { get; set; }

        double OutputLimitLow { get; set; }

        SweepType SweepType { get; set; }

        AmplitudeSweepMode AmplitudeSweepMode { get; set; }

        FrequencySweepMode FrequencySweepMode { get; set; }

        double SweepStart { get; set; }

        double SweepEnd { get; set; }

        double SweepStep { get; set; }

        SourceSweepSpacing SweepSpacing { get; set; }

        double SweepDwell { get; set; }

        double SweepTime { get; set; }

        int SweepPoints { get; set; }

        /// <summary>
        /// Settable here so the simulation can mark a sweep as running; on IM81SourceSweepApi it
        /// can only be read.
        /// </summary>
        bool SweepActive { get; set; }

        bool SweepRoundTrip { get; set; }

        bool SweepDown { get; set; }

        double UserBlankingDelay { get; set; }

        double InitialDelay { get; set; }

        string ModuleName { get; set; }

        string Model { get; }

        string SerialNumber { get; }

        string HardwareVersion { get; }

        void SweepReset();
    }

    /// <summary>
    /// Sweep settings shared by voltage and current sources.
    /// </summary>
    public interface IM81SourceSweepApi
    {
        SweepType SweepType { get; set; }

        AmplitudeSweepMode AmplitudeSweepMode { get; set; }

        FrequencySweepMode FrequencySweepMode { get; set; }

        double SweepStart { get; set; }

        double SweepEnd { get; set; }

        double SweepStep { get; set; }

        SourceSweepSpacing SweepSpacing { get; set; }

        double SweepDwell { get; set; }

        double SweepTime { get; set; }

        int SweepPoints { get; set; }

        /// <summary>
        /// Reports whether a sweep is running and cannot be set directly.
        /// </summary>
        bool SweepActive { get; }

        bool SweepRoundTrip { get; set; }

        bool SweepDown { get; set; }

        double UserBlankingDelay { get; set; }

        double InitialDelay { get; set; }

        /// <summary>
        /// Runs a simulated sweep through the acquisition API until it finishes or the token is
        /// cancelled.
        /// </summary>
        void StartSimulatedSweep(
            DataAcquisitionApi api,
            System.Threading.CancellationToken cancellationToken);

        void ResetSimulatedSweep();
    }

    public interface IM81SourceSweepApiProvider : IM81SourceSweepApi
    {
        /// <summary>
        /// Initializes the sweep API provider with the specified source and simulator.
        /// </summary>
        /// <remarks>This method must be called before using any methods on this interface. Both the
        /// source and simulator must be properly initialized prior to passing them to this method. Repeated
        /// initialization may override previous settings.</remarks>
        /// <param name="source">The source instance implementing <see cref="IM81SourceDriverBase"/> to be used for sweep operations.
        /// Cannot be null.</param>
        /// <param name="simulator">The simulator instance implementing <see cref="IM81SourceSimulatorBase"/> used for simulated sweep
        /// operations. Cannot be null.</param>
        void Initialize(IM81SourceDriverBase source, IM81SourceSimulatorBase simulator);
    }
}
