// Stand-in for the host's meter contract (MCSPlatformCommon.Drivers): what the general steps need of any meter.
namespace MCSPlatformCommon.Drivers
{
    public interface IMeter
    {
        string Name { get; }

        bool SupportsVoltageMeasurements { get; }

        bool SupportsCurrentMeasurements { get; }

        bool SupportsResistanceMeasurements { get; }

        double Range { get; set; }

        void Configure(MeasureMode mode, double range, double resolution);
    }
}
