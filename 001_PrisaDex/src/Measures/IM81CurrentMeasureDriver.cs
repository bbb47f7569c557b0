/*
 * Adds a voltage side to the shared measure contract: MaxVoltage, VoltageAmplitude, Voltage in
 * volts and OutputEnabled, plus settle timeout, auto range and one Configure call.
 */
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Measures
{
    public interface IM81CurrentMeasureDriver : IM81MeasureDriverBase
    {
        double MaxVoltage { get; }

        double VoltageAmplitude { get; set; }

        double SettleTimeout { get; set; }
        bool AutoRangeEnabled { get; set; }
        bool OutputEnabled { get; set; }

        void Configure(MeasureMode mode, double range, double resolution);

        void Voltage(double voltageInVolts);
    }
}
