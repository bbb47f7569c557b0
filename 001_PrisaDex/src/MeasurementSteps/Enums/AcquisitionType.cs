/*
 * Selects frequency-based or time-based acquisition, with FrequencyBased as the default value 0.
 */
using System.ComponentModel;

namespace PrisaDex.MeasurementSteps.Enums
{

    public enum AcquisitionType
    {
        [Description("Frequency-based")]
        FrequencyBased,
        [Description("Time-based")]
        TimeBased

    }

}
