/*
 * Fixed-interval data (0, the default) or high-quality data, labelled by the Description text.
 */
using System.ComponentModel;

namespace PrisaDex.MeasurementSteps.Enums
{
    public enum SampleIntervalMode
    {
        [Description("Fixed-interval data")]
        FixedIntervalData,
        [Description("High-quality data")]
        HighQualityData
    }
}
