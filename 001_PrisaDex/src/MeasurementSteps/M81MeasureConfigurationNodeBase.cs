/*
 * Turns the measure settings shared by M81 measure modules into lines of script for the
 * configuration subroutine. Subclasses expose their settings object through MeasureSettings and
 * call this method before adding their own lines. Each setting is written only when its Apply flag
 * is set, as an assignment or call on InstrumentName, in the fixed order of the blocks below. Enum
 * values are written as TypeName.Member, and several numeric values use invariant formatting.
 */
using System;
using System.Linq.Expressions;
using System.Text;
using PrisaDex.Measures;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MCSPlatform.Sequence.Models;

// ReSharper disable PossibleNullReferenceException
namespace PrisaDex.MeasurementSteps
{
    [System.Runtime.Serialization.DataContract(Namespace = "")]
    public abstract class M81MeasureConfigurationNodeBase : M81ConfigurationNodeBase
    {
        /// <summary>
        /// This is read on every use here, and it must return a non-null object when the script is
        /// built, since each check dereferences it.
        /// </summary>
        protected abstract M81MeasureSettingsBase MeasureSettings { get; }

        protected override void BuildScriptApplySettings(StringBuilder subRoutines, ushort currentIndent)
        {
            // This is an alias of the same builder, so appending through either name writes to the
            // caller's subroutine text.
            StringBuilder strBldr = subRoutines;

            string applySetting;

            if (MeasureSettings.ApplyAveragingTime)
            {
                // Invariant formatting keeps the decimal separator a point regardless of the
                // current culture, so the line reads the same everywhere.
                applySetting = FormattableString.Invariant($"{InstrumentName}.{nameof(M81MeasureSettingsBase.AveragingTime)} = {MeasureSettings.AveragingTime}");
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyMode)
            {
                // The property is written as MeasureMode and the value as an enum member, e.g.
                // InstrumentName.MeasureMode = MeasureMode.Dc.
                applySetting = $"{InstrumentName}.MeasureMode = {nameof(MeasureMode)}.{MeasureSettings.Mode}";
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyPreferredDisplayMode)
            {
                M81MeasureDisplayMode measureDisplayMode;
                // The preferred display mode is forced to one of two modes valid for the current
                // measure mode, and any other preference falls back to the second, e.g. Dc with
                // TotalRMS preferred writes RelativeDC.
                switch (MeasureSettings.Mode)
                {
                    case MeasureMode.Dc:
                        measureDisplayMode = MeasureSettings.PreferredDisplayMode == M81MeasureDisplayMode.DC
                            ? measureDisplayMode = M81MeasureDisplayMode.DC
                            : measureDisplayMode = M81MeasureDisplayMode.RelativeDC;
                        break;
                    case MeasureMode.Ac:
                        measureDisplayMode = MeasureSettings.PreferredDisplayMode == M81MeasureDisplayMode.TotalRMS
                            ? measureDisplayMode = M81MeasureDisplayMode.TotalRMS
                            : measureDisplayMode = M81MeasureDisplayMode.RelativeRMS;
                        break;
                    case MeasureMode.Lia:
                        measureDisplayMode = MeasureSettings.PreferredDisplayMode == M81MeasureDisplayMode.Rectangular
                            ? measureDisplayMode = M81MeasureDisplayMode.Rectangular
                            : measureDisplayMode = M81MeasureDisplayMode.Polar;
                        break;
                    // Any Mode other than Dc, Ac or Lia stops script generation with an exception,
                    // so a new measure mode needs its own case here.
                    default:
                        throw new ArgumentOutOfRangeException($"Unrecognized M81 measure module measurement mode: {MeasureSettings.Mode.GetDescription()}.");
                }
                // The display mode written depends on Mode as well as on the preference, so this
                // line can differ from PreferredDisplayMode.
                applySetting = $"{InstrumentName}.DisplayMode = {nameof(M81MeasureDisplayMode)}.{measureDisplayMode}";
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyResistanceSource)
            {
                // Resistance and reference sources are both written as SourceChannel members.
                applySetting = $"{InstrumentName}.{nameof(M81MeasureSettingsBase.ResistanceSource)} = {nameof(SourceChannel)}.{MeasureSettings.ResistanceSource}";
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyFilterEnabled)
            {
                // FilterEnabled is interpolated directly, which gives True or False.
                applySetting = $"{InstrumentName}.{nameof(M81MeasureSettingsBase.FilterEnabled)} = {MeasureSettings.FilterEnabled}";
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyLowpassCornerFrequency)
            {
                // Low-pass and high-pass corner frequencies share the FilterCornerFrequency enum,
                // and the two rolloffs below share FilterRolloff.
                applySetting = $"{InstrumentName}.{nameof(M81MeasureSettingsBase.LowpassCornerFrequency)} = {nameof(FilterCornerFrequency)}.{MeasureSettings.LowpassCornerFrequency}";
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyHighpassCornerFrequency)
            {
                applySetting = $"{InstrumentName}.{nameof(M81MeasureSettingsBase.HighpassCornerFrequency)} = {nameof(FilterCornerFrequency)}.{MeasureSettings.HighpassCornerFrequency}";
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyLowpassRolloff)
            {
                applySetting = $"{InstrumentName}.{nameof(M81MeasureSettingsBase.LowpassRolloff)} = {nameof(FilterRolloff)}.{MeasureSettings.LowpassRolloff}";
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyHighpassRolloff)
            {
                applySetting = $"{InstrumentName}.{nameof(M81MeasureSettingsBase.HighpassRolloff)} = {nameof(FilterRolloff)}.{MeasureSettings.HighpassRolloff}";
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyFilterOptimization)
            {
                applySetting = $"{InstrumentName}.{nameof(M81MeasureSettingsBase.FilterOptimization)} = {nameof(FilterOptimization)}.{MeasureSettings.FilterOptimization}";
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyRange)
            {
                // Auto range and a fixed range exclude each other here. With AutoRangeEnabled true
                // the line is InstrumentName.AutoRangeEnabled = True and Range is not written, and
                // with it false only the invariant-formatted Range value is written.
                applySetting = MeasureSettings.AutoRangeEnabled
                    ? $"{InstrumentName}.{nameof(M81MeasureSettingsBase.AutoRangeEnabled)} = {MeasureSettings.AutoRangeEnabled}"
                    : FormattableString.Invariant($"{InstrumentName}.{nameof(M81MeasureSettingsBase.Range)} = {MeasureSettings.Range}");
                
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyReferenceSource)
            {
                applySetting = $"{InstrumentName}.{nameof(M81MeasureSettingsBase.ReferenceSource)} = {nameof(SourceChannel)}.{MeasureSettings.ReferenceSource}";
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyReferenceHarmonic)
            {
                applySetting = $"{InstrumentName}.{nameof(M81MeasureSettingsBase.ReferenceHarmonic)} = {MeasureSettings.ReferenceHarmonic}";
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyReferencePhaseShift)
            {
                // UseAutoPhase replaces a fixed phase shift with a call to AutoPhase(), so
                // ReferencePhaseShift is not written when it is set.
                applySetting = MeasureSettings.UseAutoPhase
                    ? $"{InstrumentName}.AutoPhase()"
                    : FormattableString.Invariant($"{InstrumentName}.{nameof(M81MeasureSettingsBase.ReferencePhaseShift)} = {MeasureSettings.ReferencePhaseShift}");
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyLockInTimeConstant)
            {
                // The time constant is written with invariant formatting, as are averaging time
                // and phase shift.
                applySetting = FormattableString.Invariant($"{InstrumentName}.{nameof(M81MeasureSettingsBase.LockInTimeConstant)} = {MeasureSettings.LockInTimeConstant}");
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyLockInRolloff)
            {
                applySetting = $"{InstrumentName}.{nameof(M81MeasureSettingsBase.LockInRolloff)} = {nameof(LockInFilterRolloff)}.{MeasureSettings.LockInRolloff}";
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyLockInHighpassDigitalFilterEnabled)
            {
                // The two lock-in filter switches go through ToVb() rather than plain
                // interpolation, unlike FilterEnabled above.
                applySetting = $"{InstrumentName}.{nameof(M81MeasureSettingsBase.LockInHighpassDigitalFilterEnabled)} = {MeasureSettings.LockInHighpassDigitalFilterEnabled.ToVb()}";
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyLockInAveragingFilterEnabled)
            {
                applySetting = $"{InstrumentName}.{nameof(M81MeasureSettingsBase.LockInAveragingFilterEnabled)} = {MeasureSettings.LockInAveragingFilterEnabled.ToVb()}";
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyReferenceCycles)
            {
                applySetting = $"{InstrumentName}.{nameof(M81MeasureSettingsBase.ReferenceCycles)} = {MeasureSettings.ReferenceCycles}";
                strBldr.Append(applySetting.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyReadTimeoutInSeconds)
            {
                // Read timeout is the last line this method writes, so any subclass lines appended
                // after the base call follow it.
                applySetting = FormattableString.Invariant($"{InstrumentName}.{nameof(M81MeasureSettingsBase.ReadTimeoutInSeconds)} = {MeasureSettings.ReadTimeoutInSeconds}");
                strBldr.Append(applySetting.Indent(currentIndent));
            }
        }
    }
}
