/*
 * Adds voltage-input settings to the shared measure contract: coupling, input configuration and
 * auto range, each paired with a Last value, plus a data channel for the range.
 */
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Measures
{
    public interface IM81VoltageMeasureDriver : IM81MeasureDriverBase
    {
        MeasurementInputConfiguration LastInputConfiguration { get; }

        CouplingType LastCoupling { get; }

        bool LastAutoRangeEnabled { get; }

        bool AutoRangeEnabled { get; set; }

        CouplingType Coupling { get; set; }

        MeasurementInputConfiguration InputConfiguration { get; set; }

        DataChannel RangeDataChannel { get; }
    }
}
