using MCSPlatformCommon.Drivers;

namespace PrisaDex.Sources
{
    /// <summary>
    /// Voltage source driver with separate AC and DC ranges and a current compliance limit.
    /// </summary>
    public interface IM81VoltageSourceDriver : IM81SourceDriverBase, IM81SourceSweepApi
    {
        /// <summary>
        /// SOURce:VOLTage:COMPLiance?
        /// </summary>
        bool InCompliance { get; }

        /// <summary>
        /// SOURce:VOLTage:AMPlitude
        /// </summary>
        double VoltageAmplitude { get; set; }

        /// <summary>
        /// SOURce:VOLTage:RANGe:AUTO
        /// </summary>
        bool AutoRangeEnabled { get; set; }

        /// <summary>
        /// [SOURce:]VOLTage:RANGe:AC
        /// </summary>
        double AcVoltageRange { get; set; }

        /// <summary>
        /// [SOURce:]VOLTage:RANGe:DC
        /// </summary>
        double DcVoltageRange { get; set; }

        /// <summary>
        /// SOURce:VOLTage:COMPLiance
        /// </summary>
        double CurrentCompliance { get; set; }
    }
}
