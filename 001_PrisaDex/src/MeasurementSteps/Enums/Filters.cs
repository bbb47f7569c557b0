/*
 * Filter setting: Auto (0, the default), Off, or UserDefined, with labels taken from the
 * Description text.
 */
using System.ComponentModel;

namespace PrisaDex.MeasurementSteps.Enums
{
    public enum Filters
    {
        [Description("Auto")]
        Auto,
        [Description("Off")]
        Off,
        [Description("User-defined")]
        UserDefined
    }
}
