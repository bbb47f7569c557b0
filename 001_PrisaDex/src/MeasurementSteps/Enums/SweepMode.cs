/*
 * Fixed (0) or Sweep, each labelled by its Description text.
 */
using System.ComponentModel;

namespace PrisaDex.MeasurementSteps.Enums
{
    public enum SweepMode
    {
        [Description("Fixed")]
        Fixed,
        [Description("Sweep")]
        Sweep
    }
}
