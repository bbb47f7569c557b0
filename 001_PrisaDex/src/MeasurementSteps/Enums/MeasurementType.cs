/*
 * Chooses between a multiple-fetch and a multiple-read measurement; MultipleFetch is 0.
 */
using System.ComponentModel;

namespace PrisaDex.MeasurementSteps.Enums
{
    public enum MeasurementType
    {
        [Description("Multiple fetch")]
        MultipleFetch,
        [Description("Multiple read")]
        MultipleRead
    }
}
