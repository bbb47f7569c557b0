/*
 * Three optimization choices, labelled by their Description text; None is 0 and so is the default.
 */
using System.ComponentModel;

namespace PrisaDex.MeasurementSteps.Enums
{
    public enum AcResistanceOptimization
    {
        [Description("None")]
        None,
        [Description("Once")]
        Once,
        [Description("Enabled")]
        Enabled
    }
}
