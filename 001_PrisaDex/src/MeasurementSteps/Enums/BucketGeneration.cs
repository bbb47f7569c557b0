/*
 * Bucket generation is Auto (0, the default) or Manual.
 */
using System.ComponentModel;

namespace PrisaDex.MeasurementSteps.Enums
{

    public enum BucketGeneration
    {
        [Description("Auto")]
        Auto,
        [Description("Manual")]
        Manual
    }

}
