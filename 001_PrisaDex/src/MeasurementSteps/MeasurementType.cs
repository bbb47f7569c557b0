using System.ComponentModel;

namespace PrisaDex.MeasurementSteps
{
    /// <summary>
    /// Source measurement 
    /// </summary>
    public enum MeasurementType
    {
        /// <summary>
        /// Multiple fetch sweeps allows the instrument to make measurements continuously without taking a new auto-range or auto-filter action making it more suitable for sweeping sources at high speeds
        /// </summary>
        [Description("Multiple fetch")]
        MultipleFetch = 0,

        /// <summary>
        /// Listed as the alternative to multiple fetch.
        /// </summary>
        [Description("Multiple read")]
        MultipleRead = 1
    }
}
