/*
 * Checks an Ls155Settings object against the source's allowed ranges using FluentValidation rules
 * that are declared once, in the constructor. Most rules run only when the field's Apply flag is
 * set, so values that will not be applied are not checked. Many rules are also limited to one
 * OutputShape (Dc or Sine) and one Mode (Voltage or Current). For Sine output, an amplitude given
 * in Rms AcValueMode is first turned into a peak with MathHelper.FromRms. That peak is checked on
 * its own and again with the DC offset added, against either the user's limit or a fixed ceiling.
 */
using System;
using FluentValidation;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;

namespace PrisaDex
{
    /// <summary>
    /// Each rule below is chained with When calls, and a rule produces an error only when every one
    /// of its conditions holds.
    /// </summary>
    public class Ls155SettingsValidator : FluentValidator<Ls155Settings>
    {
        /// <summary>
        /// Rules are registered in declaration order, and each one reads the settings object
        /// independently. Adding a rule here changes validation for every caller of this validator.
        /// </summary>
        public Ls155SettingsValidator()
        {
            // Pulls in the rules of DeviceSettingsValidator so they run against the same object
            // alongside the source-specific rules below.
            Include(new DeviceSettingsValidator());

            // IsInEnum rejects integer values cast into the enum that match no declared member.
            // The three enum rules are checked only when their value will be applied.
            RuleFor(s => s.ActiveTerminals)
                .IsInEnum()
                .WithMessage("Active Terminal selection must be 'Front' or 'Rear'")
                .When(s => s.ApplyActiveTerminals);

            RuleFor(s => s.Mode)
                .IsInEnum()
                .WithMessage("Mode must be 'Voltage' or 'Current'")
                .When(s => s.ApplyMode);

            RuleFor(s => s.OutputShape)
                .IsInEnum()
                .WithMessage("Output Shape must be AC or DC")
                .When(s => s.ApplyOutputShape);

            // The bounds are inclusive at both ends, so 0.1 and 100000 both pass, while 0.09
            // fails.
            RuleFor(s => s.Frequency)
                .InclusiveBetween(0.1, 100000)
                .WithMessage("Frequency must be between 100 mHz and 100 kHz")
                .When(s => s.ApplyFrequency);

            // Both -180 and 180 are accepted, even though they describe the same phase angle.
            RuleFor(s => s.Phase)
                .InclusiveBetween(-180, 180)
                .WithMessage("Phase must be between -180 and 180 degrees")
                .When(s => s.ApplyPhase);

            // This signed range applies only to DC output, where a negative voltage is meaningful.
            // Sine amplitudes are handled by the anonymous-object rules further down.
            RuleFor(s => s.Voltage)
                .InclusiveBetween(-100, 100)
                .WithMessage("Voltage must be between -100 V and 100 V when the output shape is set to DC")
                .When(s => s.ApplyVoltage)
                .When(s => s.OutputShape.Equals(SourceShape.Dc));

            RuleFor(s => s.VoltageAtFinish)
                .InclusiveBetween(-100, 100)
                .WithMessage("Voltage at finish must be between -100 V and 100 V when the output shape is set to DC")
                .When(s => s.ApplyVoltageAtFinish)
                .When(s => s.OutputShape.Equals(SourceShape.Dc));

            // The anonymous object gathers the three fields the check needs. Because the rule is
            // already restricted to Sine, the conversion in Must depends only on AcValueMode: Rms
            // values are converted to a peak first, and Peak values are used as they are. The peak
            // must fall within 0 to 100, and WithName supplies the name reported for this
            // composite rule.
            RuleFor(s => new { s.Voltage, s.OutputShape, s.AcValueMode })
                .Must(s => (s.AcValueMode == AcValueMode.Rms && s.OutputShape == SourceShape.Sine ? MathHelper.FromRms(s.Voltage) : s.Voltage) <= 100 && (s.AcValueMode == AcValueMode.Rms && s.OutputShape == SourceShape.Sine ? MathHelper.FromRms(s.Voltage) : s.Voltage) >= 0)
                .WithMessage("Peak Voltage must be between 0 V and 100 V when the output shape is set to AC")
                .When(s => s.ApplyVoltage)
                .When(s => s.OutputShape.Equals(SourceShape.Sine))
                .WithName("AcPeakVoltageRule");

            RuleFor(s => new { s.VoltageAtFinish, s.OutputShape, s.AcValueMode })
                .Must(s => (s.AcValueMode == AcValueMode.Rms && s.OutputShape == SourceShape.Sine ? MathHelper.FromRms(s.VoltageAtFinish) : s.VoltageAtFinish) <= 100 && (s.AcValueMode == AcValueMode.Rms && s.OutputShape == SourceShape.Sine ? MathHelper.FromRms(s.VoltageAtFinish) : s.VoltageAtFinish) >= 0)
                .WithMessage("Peak Voltage at finish must be between 0 V and 100 V when the output shape is set to AC")
                .When(s => s.ApplyVoltageAtFinish)
                .When(s => s.OutputShape.Equals(SourceShape.Sine))
                .WithName("AcPeakVoltageAtFinishRule");

            // The DC offset is range-checked only for Sine output. For DC output the offset plays
            // no part, and no rule here looks at it.
            RuleFor(s => s.VoltageDCOffset)
                .InclusiveBetween(-100, 100)
                .WithMessage("Voltage DC Offset must be between -100 V and 100 V")
                .When(s => s.ApplyVoltageDCOffset)
                .When(s => s.OutputShape.Equals(SourceShape.Sine));

            // This limit is also the bound for the combined-peak rules that follow, but only while
            // ApplyMaxVoltage is set.
            RuleFor(s => s.MaxVoltage)
                .InclusiveBetween(0, 100)
                .WithMessage("Voltage limit must be between 0 V and 100 V")
                .When(s => s.ApplyMaxVoltage);

            // This rule guards the worst-case output swing: peak magnitude plus offset magnitude
            // must stay within MaxVoltage. For example, a 60 V peak with a -50 V offset gives 60 +
            // 50 = 110. That fails against a limit of 100 but would pass against 120. Abs is used
            // so that a negative offset counts as much as a positive one.
            RuleFor(s => new { s.Voltage, s.VoltageDCOffset, s.MaxVoltage, s.AcValueMode, s.OutputShape })
                .Must(s => Math.Abs(s.AcValueMode == AcValueMode.Rms && s.OutputShape == SourceShape.Sine
                                            ? MathHelper.FromRms(s.Voltage)
                                            : s.Voltage) + Math.Abs(s.VoltageDCOffset) <= s.MaxVoltage)
                .WithMessage("Combined Peak Voltage and Voltage DC Offset cannot exceed Voltage limit")
                .When(s => s.OutputShape.Equals(SourceShape.Sine))
                .When(s => s.Mode.Equals(SourceMode.Voltage))
                .When(s => s.ApplyMaxVoltage);

            RuleFor(s => new { s.VoltageAtFinish, s.VoltageDCOffset, s.MaxVoltage, s.AcValueMode, s.OutputShape })
                .Must(s => Math.Abs(s.AcValueMode == AcValueMode.Rms && s.OutputShape == SourceShape.Sine
                                            ? MathHelper.FromRms(s.VoltageAtFinish)
                                            : s.VoltageAtFinish) + Math.Abs(s.VoltageDCOffset) <= s.MaxVoltage)
                .WithMessage("Combined Peak Voltage a finish and Voltage DC Offset cannot exceed Voltage limit")
                .When(s => s.OutputShape.Equals(SourceShape.Sine))
                .When(s => s.Mode.Equals(SourceMode.Voltage))
                .When(s => s.ApplyMaxVoltage);

            // This rule is the counterpart of the one above, for when no voltage limit is applied.
            // The sum is compared with a fixed 100 instead of MaxVoltage. The !ApplyMaxVoltage
            // condition means exactly one of the two checks runs for each shape-and-mode case.
            RuleFor(s => new { s.Voltage, s.VoltageDCOffset, s.MaxVoltage, s.AcValueMode, s.OutputShape })
                .Must(s => Math.Abs(s.AcValueMode == AcValueMode.Rms && s.OutputShape == SourceShape.Sine
                                            ? MathHelper.FromRms(s.Voltage)
                                            : s.Voltage) + Math.Abs(s.VoltageDCOffset) <= 100)
                .WithMessage("Combined Peak Voltage and Voltage DC Offset cannot exceed 100V")
                .When(s => s.OutputShape.Equals(SourceShape.Sine))
                .When(s => s.Mode.Equals(SourceMode.Voltage))
                .When(s => !s.ApplyMaxVoltage)
                .When(s => s.Voltage <= 100);

            // This rule mirrors the previous one for VoltageAtFinish and runs under the same When
            // conditions, including the condition on Voltage.
            RuleFor(s => new { s.VoltageAtFinish, s.VoltageDCOffset, s.MaxVoltage, s.AcValueMode, s.OutputShape })
                .Must(s => Math.Abs(s.AcValueMode == AcValueMode.Rms && s.OutputShape == SourceShape.Sine
                                            ? MathHelper.FromRms(s.VoltageAtFinish)
                                            : s.VoltageAtFinish) + Math.Abs(s.VoltageDCOffset) <= 100)
                .WithMessage("Combined Peak Voltage at finish and Voltage DC Offset cannot exceed 100V")
                .When(s => s.OutputShape.Equals(SourceShape.Sine))
                .When(s => s.Mode.Equals(SourceMode.Voltage))
                .When(s => !s.ApplyMaxVoltage)
                .When(s => s.Voltage <= 100);

            // Amounts are in amperes, so 0.0000001 and 0.1 match the 0.1 μA and 100 mA in the
            // message. In this validator the limit is range-checked only for a DC voltage source,
            // but the Sine current-mode rules below still use it as a bound.
            RuleFor(s => s.MaxCurrent)
                .InclusiveBetween(0.0000001, 0.1)
                .WithMessage("Current limit must be between 0.1 μA and 100 mA when operating as a DC voltage source")
                .When(s => s.Mode.Equals(SourceMode.Voltage))
                .When(s => s.OutputShape.Equals(SourceShape.Dc))
                .When(s => s.ApplyMaxCurrent);
            
            // This range and the one for CurrentAtFinish are signed because they apply only to DC
            // output.
            RuleFor(s => s.Current)
                .InclusiveBetween(-0.1, 0.1)
                .WithMessage("Current must be between -100 mA and 100 mA when the output shape is set to DC")
                .When(s => s.ApplyCurrent)
                .When(s => s.OutputShape.Equals(SourceShape.Dc));

            RuleFor(s => s.CurrentAtFinish)
                .InclusiveBetween(-0.1, 0.1)
                .WithMessage("Current must be between -100 mA and 100 mA when the output shape is set to DC")
                .When(s => s.ApplyCurrentAtFinish)
                .When(s => s.OutputShape.Equals(SourceShape.Dc));

            // This rule works like the AC peak-voltage rule, with a ceiling of 0.1 A. It has no
            // WithName, so errors are reported under whatever name FluentValidation gives the
            // expression.
            RuleFor(s => new { s.Current, s.OutputShape, s.AcValueMode })
                .Must(s => (s.AcValueMode == AcValueMode.Rms && s.OutputShape == SourceShape.Sine ? MathHelper.FromRms(s.Current) : s.Current) <= 0.1 && (s.AcValueMode == AcValueMode.Rms && s.OutputShape == SourceShape.Sine ? MathHelper.FromRms(s.Current) : s.Current) >= 0)
                .WithMessage("Peak current must be between 0 and 100 mA when the output shape is set to AC")
                .When(s => s.ApplyCurrent)
                .When(s => s.OutputShape.Equals(SourceShape.Sine));

            RuleFor(s => new { s.CurrentAtFinish, s.OutputShape, s.AcValueMode })
                .Must(s => (s.AcValueMode == AcValueMode.Rms && s.OutputShape == SourceShape.Sine ? MathHelper.FromRms(s.CurrentAtFinish) : s.CurrentAtFinish) <= 0.1 && (s.AcValueMode == AcValueMode.Rms && s.OutputShape == SourceShape.Sine ? MathHelper.FromRms(s.CurrentAtFinish) : s.CurrentAtFinish) >= 0)
                .WithMessage("Peak current at finish must be between 0 and 100 mA when the output shape is set to AC")
                .When(s => s.ApplyCurrentAtFinish)
                .When(s => s.OutputShape.Equals(SourceShape.Sine));

            // As with the voltage offset, the current offset is checked only for Sine output.
            RuleFor(s => s.CurrentDCOffset)
                .InclusiveBetween(-0.1, 0.1)
                .WithMessage("Current DC Offset must be between -100 mA and 100 mA")
                .When(s => s.ApplyCurrentDCOffset)
                .When(s => s.OutputShape.Equals(SourceShape.Sine));

            // In current mode, the peak current plus the offset magnitude must not exceed
            // MaxCurrent when that limit is applied. For example, 0.06 A with a 0.03 A offset
            // gives 0.09, which passes against a limit of 0.1.
            RuleFor(s => new { s.Current, s.CurrentDCOffset, s.MaxCurrent, s.AcValueMode, s.OutputShape })
                .Must(s => Math.Abs(s.AcValueMode == AcValueMode.Rms && s.OutputShape == SourceShape.Sine
                                        ? MathHelper.FromRms(s.Current)
                                        : s.Current) + Math.Abs(s.CurrentDCOffset) <= s.MaxCurrent)
                .WithMessage("Combined Peak Current and Current DC Offset cannot exceed Current limit")
                .When(s => s.OutputShape.Equals(SourceShape.Sine))
                .When(s => s.Mode.Equals(SourceMode.Current))
                .When(s => s.ApplyMaxCurrent);

            RuleFor(s => new { s.CurrentAtFinish, s.CurrentDCOffset, s.MaxCurrent, s.AcValueMode, s.OutputShape })
                .Must(s => Math.Abs(s.AcValueMode == AcValueMode.Rms && s.OutputShape == SourceShape.Sine
                                            ? MathHelper.FromRms(s.CurrentAtFinish)
                                            : s.CurrentAtFinish) + Math.Abs(s.CurrentDCOffset) <= s.MaxCurrent)
                .WithMessage("Combined Peak Current at finish and Current DC Offset cannot exceed Current limit")
                .When(s => s.OutputShape.Equals(SourceShape.Sine))
                .When(s => s.Mode.Equals(SourceMode.Current))
                .When(s => s.ApplyMaxCurrent);

            // When no current limit is applied, the fixed 0.1 A ceiling takes its place. This
            // gating matches the voltage pair, and ApplyMaxCurrent selects which of the two rules
            // runs.
            RuleFor(s => new { s.Current, s.CurrentDCOffset, s.MaxCurrent, s.AcValueMode, s.OutputShape })
                .Must(s => Math.Abs(s.AcValueMode == AcValueMode.Rms && s.OutputShape == SourceShape.Sine
                                        ? MathHelper.FromRms(s.Current)
                                        : s.Current) + Math.Abs(s.CurrentDCOffset) <= 0.1)
                .WithMessage("Combined Peak Current and Current DC Offset cannot exceed 100mA")
                .When(s => s.OutputShape.Equals(SourceShape.Sine))
                .When(s => s.Mode.Equals(SourceMode.Current))
                .When(s => !s.ApplyMaxCurrent);

            RuleFor(s => new { s.CurrentAtFinish, s.CurrentDCOffset, s.MaxCurrent, s.AcValueMode, s.OutputShape })
                .Must(s => Math.Abs(s.AcValueMode == AcValueMode.Rms && s.OutputShape == SourceShape.Sine
                                            ? MathHelper.FromRms(s.CurrentAtFinish)
                                            : s.CurrentAtFinish) + Math.Abs(s.CurrentDCOffset) <= 0.1)
                .WithMessage("Combined Peak Current at finish and Current DC Offset cannot exceed 100mA")
                .When(s => s.OutputShape.Equals(SourceShape.Sine))
                .When(s => s.Mode.Equals(SourceMode.Current))
                .When(s => !s.ApplyMaxCurrent);
            

            // The two compliance rules split on CurrentRange at 0.01, using <= here and > in the
            // next rule. As a result, exactly one of them applies to a DC current source, and a
            // range of exactly 0.01 gets the 100 V ceiling.
            RuleFor(s => s.VoltageCompliance)
                .InclusiveBetween(1, 100)
                .WithMessage("Compliance Voltage must be between 1 V and 100 V when operating as a DC current source in the 1 μA to 10 mA range")
                .When(s => s.OutputShape.Equals(SourceShape.Dc))
                .When(s => s.Mode.Equals(SourceMode.Current))
                .When(s => s.CurrentRange <= 0.01)
                .When(s => s.ApplyVoltageCompliance);

            // With CurrentRange above 0.01, for example 0.1, the allowed compliance shrinks to 1
            // to 10, so a value of 20 that passed the rule above fails here.
            RuleFor(s => s.VoltageCompliance)
                .InclusiveBetween(1, 10)
                .WithMessage("Compliance Voltage must be between 1 V and 10 V when operating as a DC current source in the 100 mA range")
                .When(s => s.OutputShape.Equals(SourceShape.Dc))
                .When(s => s.Mode.Equals(SourceMode.Current))
                .When(s => s.CurrentRange > 0.01)
                .When(s => s.ApplyVoltageCompliance);
        }
    }
}
