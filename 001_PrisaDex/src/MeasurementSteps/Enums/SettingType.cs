/*
 * Default (0) or Custom settings, each shown by its Description label.
 */
using System.ComponentModel;

namespace PrisaDex.MeasurementSteps.Enums
{
    public enum SettingType
    {
        [Description("Default")]
        Default,
        [Description("Custom")]
        Custom
    }
}
