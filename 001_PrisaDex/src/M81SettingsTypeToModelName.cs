/*
 * Maps a module settings type to the model names it accepts, with the hardware name first and the
 * simulated name or names after it. Both BNC adapter settings types share one list that holds both
 * simulated names, and any other type throws.
 */
using System;
using PrisaDex.Measures;
using PrisaDex.Sources;

namespace PrisaDex;

internal static class M81SettingsTypeToModelName
{
    /// <summary>
    /// Each call returns a new array, so a caller can change it without affecting later lookups.
    /// </summary>
    public static string[] Lookup(Type m81ModuleSettingsType)
    {
        if (m81ModuleSettingsType == typeof(M81BcsBalancedCurrentSourceSettings))
            return new[] { "BCS-10", "Simulated Source" };

        if (m81ModuleSettingsType == typeof(M81VoltageSourceSettings))
            return new[] { "VS-10", "Simulated Source" };

        if (m81ModuleSettingsType == typeof(M81CurrentMeasureSettings))
            return new[] { "CM-10", "Simulated Measure" };

        if (m81ModuleSettingsType == typeof(M81VoltageMeasureSettings))
            return new[] { "VM-10", "Simulated Measure" };

        if (m81ModuleSettingsType == typeof(M81SourceMeasureUnitSettings))
            return new[] { "SMU-10", "Simulated SMU" };

        if (m81ModuleSettingsType == typeof(M81BncAdapterSourceSettings) ||
            m81ModuleSettingsType == typeof(M81BncAdapterMeasureSettings))
            return new[] { "BNC Adapter", "Simulated Measure", "Simulated Source" };

        throw new NotImplementedException("Unexpected module settings type!");
    }
}
