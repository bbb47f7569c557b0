/*
 * Validates M81 voltage source settings with FluentValidation rules, on top of the base M81 source
 * rules and the device rules it includes. The rules keep the AC range within the DC range, hold
 * the start and finish output totals between ±10 V or between the output limits, keep those limits
 * consistent, and bound the current protection level. Most checks run only when the matching Apply
 * flag is set, so settings that are not applied are not checked.
 */
namespace PrisaDex.Sources.Validators
{
    using FluentValidation;

    using MCSPlatformCommon.Settings;

    using MLInfrastructure;


    /// <summary>
    /// Each failure is reported under a property name, so one bad total yields errors under both
    /// the amplitude name and DcOffset.
    /// </summary>
    public sealed class M81VoltageSourceSettingsValidator : FluentValidator<M81VoltageSourceSettings>
    {
        public M81VoltageSourceSettingsValidator()
        {
            // All rules are registered once here, so every validation of an instance runs the same
            // rule set.
            this.BuildRules();
        }

        private void BuildRules()
        {
            // Rules from the included validators run along with the rules below, and their
            // failures are added to the same result.
            this.Include(new M81SourceSettingsBaseValidator());
            this.Include(new DeviceSettingsValidator());

            // AllValidators makes the condition cover every validator in this chain. The check is
            // skipped under auto-ranging or unless both ranges are applied.
            this.RuleFor(s => s.AcVoltageRange)
                .LessThanOrEqualTo(s => s.DcVoltageRange)
                .When(s => !s.AutoRangeEnabled && s.ApplyAcVoltageRange && s.ApplyDcVoltageRange, ApplyConditionTo.AllValidators)
                .WithMessage("AC voltage range cannot exceed DC voltage range");

            // The same check is registered twice with different names so the error shows on both
            // the Amplitude and DcOffset fields. The fixed 10 V ceiling applies only while no high
            // output limit is applied; otherwise the rules further down use OutputLimitHigh. For
            // example, if TotalAmplitude returns 11 with no high limit applied, both this rule and
            // the next fail.
            this.RuleFor(s => s)
                .Must(s => M81SourceSettingsBaseValidator.TotalAmplitude(s) <= 10)
                .When(s => (s.ApplyAmplitude || s.ApplyDcOffset) && !s.ApplyOutputLimitHigh, ApplyConditionTo.CurrentValidator)
                .WithName("Amplitude")
                .WithMessage("Combined voltage amplitude and DC offset cannot exceed 10 V.");

            this.RuleFor(s => s)
                .Must(s => M81SourceSettingsBaseValidator.TotalAmplitude(s) <= 10)
                .When(s => (s.ApplyAmplitude || s.ApplyDcOffset) && !s.ApplyOutputLimitHigh, ApplyConditionTo.CurrentValidator)
                .WithName("DcOffset")
                .WithMessage("Combined DC offset and voltage amplitude cannot exceed 10 V.");

            // The lower bound depends on ApplyOutputLimitLow, not on the high-side flag, so each
            // side switches between its fixed bound and its limit on its own.
            this.RuleFor(s => s)
                .Must(s => M81SourceSettingsBaseValidator.TotalAmplitude(s) >= -10)
                .When(s => (s.ApplyAmplitude || s.ApplyDcOffset) && !s.ApplyOutputLimitLow, ApplyConditionTo.CurrentValidator)
                .WithName("Amplitude")
                .WithMessage("Combined voltage amplitude and DC offset cannot be less than -10 V.");

            this.RuleFor(s => s)
                .Must(s => M81SourceSettingsBaseValidator.TotalAmplitude(s) >= -10)
                .When(s => (s.ApplyAmplitude || s.ApplyDcOffset) && !s.ApplyOutputLimitLow, ApplyConditionTo.CurrentValidator)
                .WithName("DcOffset")
                .WithMessage("Combined DC offset and voltage amplitude cannot be less than -10 V.");

            // With a high limit applied, that limit replaces the 10 V ceiling. With
            // OutputLimitHigh at 5 and TotalAmplitude at 6, both this rule and the next fail. The
            // rule further down bounds the limit itself to ±10 V.
            this.RuleFor(s => s)
                .Must(
                    s => M81SourceSettingsBaseValidator.TotalAmplitude(s) <= s.OutputLimitHigh)
                .When(s =>  (s.ApplyAmplitude || s.ApplyDcOffset) && s.ApplyOutputLimitHigh, ApplyConditionTo.CurrentValidator)
                .WithName("Amplitude")
                .WithMessage("Combined voltage amplitude and DC offset cannot exceed the high voltage output limit");

            this.RuleFor(s => s)
                .Must(s => M81SourceSettingsBaseValidator.TotalAmplitude(s) <= s.OutputLimitHigh)
                .When(s =>  (s.ApplyAmplitude || s.ApplyDcOffset) && s.ApplyOutputLimitHigh, ApplyConditionTo.CurrentValidator)
                .WithName("DcOffset")
                .WithMessage("Combined DC offset and voltage amplitude cannot exceed the high voltage output limit");

            // With a low limit applied, that limit replaces the -10 V floor. OutputLimitLow -3 and
            // TotalAmplitude -4 fail this rule and the next.
            this.RuleFor(s => s)
                .Must(
                    s => M81SourceSettingsBaseValidator.TotalAmplitude(s) >= s.OutputLimitLow)
                .When(s => (s.ApplyAmplitude || s.ApplyDcOffset) && s.ApplyOutputLimitLow, ApplyConditionTo.CurrentValidator)
                .WithName("Amplitude")
                .WithMessage("Combined voltage amplitude and DC offset cannot be less than the low voltage output limit");

            this.RuleFor(s => s)
                .Must(s => M81SourceSettingsBaseValidator.TotalAmplitude(s) >= s.OutputLimitLow)
                .When(s => (s.ApplyAmplitude || s.ApplyDcOffset) && s.ApplyOutputLimitLow, ApplyConditionTo.CurrentValidator)
                .WithName("DcOffset")
                .WithMessage("Combined DC offset and voltage amplitude cannot be less than the low voltage output limit");

            // The eight checks repeat here for the value given by TotalAmplitudeAtFinish, gated on
            // ApplyAmplitudeAtFinish. Because ApplyDcOffset alone also enables them, applying only
            // the offset checks both the start and finish totals.
            this.RuleFor(s => s)
                .Must(s => M81SourceSettingsBaseValidator.TotalAmplitudeAtFinish(s) <= 10)
                .When(s => (s.ApplyAmplitudeAtFinish || s.ApplyDcOffset) && !s.ApplyOutputLimitHigh, ApplyConditionTo.CurrentValidator)
                .WithName("AmplitudeAtFinish")
                .WithMessage("Combined voltage amplitude and DC offset cannot exceed 10 V.");

            this.RuleFor(s => s)
                .Must(s => M81SourceSettingsBaseValidator.TotalAmplitudeAtFinish(s) <= 10)
                .When(s => (s.ApplyAmplitudeAtFinish || s.ApplyDcOffset) && !s.ApplyOutputLimitHigh, ApplyConditionTo.CurrentValidator)
                .WithName("DcOffset")
                .WithMessage("Combined DC offset and voltage amplitude cannot exceed 10 V.");

            this.RuleFor(s => s)
                .Must(s => M81SourceSettingsBaseValidator.TotalAmplitudeAtFinish(s) >= -10)
                .When(s => (s.ApplyAmplitudeAtFinish || s.ApplyDcOffset) && !s.ApplyOutputLimitLow, ApplyConditionTo.CurrentValidator)
                .WithName("AmplitudeAtFinish")
                .WithMessage("Combined voltage amplitude and DC offset cannot be less than -10 V.");

            this.RuleFor(s => s)
                .Must(s => M81SourceSettingsBaseValidator.TotalAmplitudeAtFinish(s) >= -10)
                .When(s => (s.ApplyAmplitudeAtFinish || s.ApplyDcOffset) && !s.ApplyOutputLimitLow, ApplyConditionTo.CurrentValidator)
                .WithName("DcOffset")
                .WithMessage("Combined DC offset and voltage amplitude cannot be less than -10 V.");

            // With a high limit applied, the finish total is checked against OutputLimitHigh
            // instead of 10 V, mirroring the start-side rule above.
            this.RuleFor(s => s)
                .Must(
                    s => M81SourceSettingsBaseValidator.TotalAmplitudeAtFinish(s) <= s.OutputLimitHigh)
                .When(s =>  (s.ApplyAmplitudeAtFinish || s.ApplyDcOffset) && s.ApplyOutputLimitHigh, ApplyConditionTo.CurrentValidator)
                .WithName("AmplitudeAtFinish")
                .WithMessage("Combined voltage amplitude and DC offset cannot exceed the high voltage output limit");

            this.RuleFor(s => s)
                .Must(s => M81SourceSettingsBaseValidator.TotalAmplitudeAtFinish(s) <= s.OutputLimitHigh)
                .When(s =>  (s.ApplyAmplitudeAtFinish || s.ApplyDcOffset) && s.ApplyOutputLimitHigh, ApplyConditionTo.CurrentValidator)
                .WithName("DcOffset")
                .WithMessage("Combined DC offset and voltage amplitude cannot exceed the high voltage output limit");

            this.RuleFor(s => s)
                .Must(
                    s => M81SourceSettingsBaseValidator.TotalAmplitudeAtFinish(s) >= s.OutputLimitLow)
                .When(s => (s.ApplyAmplitudeAtFinish || s.ApplyDcOffset) && s.ApplyOutputLimitLow, ApplyConditionTo.CurrentValidator)
                .WithName("AmplitudeAtFinish")
                .WithMessage("Combined voltage amplitude and DC offset cannot be less than the low voltage output limit");

            this.RuleFor(s => s)
                .Must(s => M81SourceSettingsBaseValidator.TotalAmplitudeAtFinish(s) >= s.OutputLimitLow)
                .When(s => (s.ApplyAmplitudeAtFinish || s.ApplyDcOffset) && s.ApplyOutputLimitLow, ApplyConditionTo.CurrentValidator)
                .WithName("DcOffset")
                .WithMessage("Combined DC offset and voltage amplitude cannot be less than the low voltage output limit");

            // Each limit is range-checked only when it is applied, so an unused limit may hold any
            // value.
            this.RuleFor(s => s.OutputLimitHigh)
                .InclusiveBetween(-10, 10).When(s => s.ApplyOutputLimitHigh, ApplyConditionTo.CurrentValidator)
                .WithMessage("High voltage output limit must be between -10 V and 10 V");
            this.RuleFor(s => s.OutputLimitLow)
                .InclusiveBetween(-10, 10).When(s => s.ApplyOutputLimitLow, ApplyConditionTo.CurrentValidator)
                .WithMessage("Low voltage output limit must be between -10 V and 10 V");
            // The comparison is strict: with both limits applied, 2 and 2 fail. Nothing is checked
            // when only one side is applied.
            this.RuleFor(s => s.OutputLimitHigh)
                .GreaterThan(s => s.OutputLimitLow).When(s => s.ApplyOutputLimitHigh && s.ApplyOutputLimitLow, ApplyConditionTo.CurrentValidator)
                .WithMessage("High voltage output limit must be greater than low voltage output limit");
            // Accepts 0 through 0.1 inclusive, and reports the failure under the name
            // ProtectionLimit rather than ProtectionLimitHigh.
            this.RuleFor(s => s.ProtectionLimitHigh)
                .InclusiveBetween(0, 0.1)
                .When(s => s.ApplyProtectionLimitHigh, ApplyConditionTo.CurrentValidator)
                .OverridePropertyName("ProtectionLimit")
                .WithMessage("Current protection level must be greater than 0 and less or equal to than 100mA");
        }
    }
}
