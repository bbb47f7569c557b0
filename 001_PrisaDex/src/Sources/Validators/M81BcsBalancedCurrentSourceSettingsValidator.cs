/*
 * Validates the settings of a balanced current source. It merges in the shared source-setting
 * rules and the device rules, then checks that the combined peak amplitude and DC offset stays
 * within bounds, separately for the starting and the finish totals. Where an output limit is not
 * applied, a fixed bound of ±0.1 (100 mA per the messages) is used instead. Any applied limit must
 * itself fall in that range, and the high limit must exceed the low one.
 */
using FluentValidation;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Settings;

namespace PrisaDex.Sources.Validators
{
    public class M81BcsBalancedCurrentSourceSettingsValidator : FluentValidator<M81BcsBalancedCurrentSourceSettings>
    {
        public M81BcsBalancedCurrentSourceSettingsValidator()
        {
            // Include adds the rules of the other validators to this one, so their failures are
            // reported together with the checks below.
            Include(new M81SourceSettingsBaseValidator());
            Include(new DeviceSettingsValidator());

            // These four checks run only when an amplitude or a DC offset is applied. Each limit
            // flag picks either the fixed ±0.1 bound or the user's limit. Example: a total of 0.12
            // fails when no high limit is applied; with a high limit of 0.15 it passes here, but
            // that limit then fails the range check further down.
            RuleFor(s => s).Must(s => M81SourceSettingsBaseValidator.TotalAmplitude(s) <= 0.1).When(s => (s.ApplyAmplitude || s.ApplyDcOffset) && !s.ApplyOutputLimitHigh)
                .WithMessage("Combined peak current amplitude and DC offset must be <= 100 mA");
            RuleFor(s => s).Must(s => M81SourceSettingsBaseValidator.TotalAmplitude(s) >= -0.1).When(s => (s.ApplyAmplitude || s.ApplyDcOffset) && !s.ApplyOutputLimitLow)
                .WithMessage("Combined peak current amplitude and DC offset must be >= -100 mA");
            RuleFor(s => s).Must(s => M81SourceSettingsBaseValidator.TotalAmplitude(s) <= s.OutputLimitHigh).When(s => (s.ApplyAmplitude || s.ApplyDcOffset) && s.ApplyOutputLimitHigh)
                .WithMessage("Combined peak current amplitude and DC offset cannot exceed the high current output limit");
            RuleFor(s => s).Must(s => M81SourceSettingsBaseValidator.TotalAmplitude(s) >= s.OutputLimitLow).When(s => (s.ApplyAmplitude || s.ApplyDcOffset) && s.ApplyOutputLimitLow)
                .WithMessage("Combined peak current amplitude and DC offset cannot be less than the low current output limit");


            // This repeats the same four checks for the finish total. They are gated by
            // ApplyAmplitudeAtFinish, while the DC offset flag is shared with the starting checks.
            RuleFor(s => s).Must(s => M81SourceSettingsBaseValidator.TotalAmplitudeAtFinish(s) <= 0.1).When(s => (s.ApplyAmplitudeAtFinish || s.ApplyDcOffset) && !s.ApplyOutputLimitHigh)
                .WithMessage("Combined peak current amplitude and DC offset must be <= 100 mA");
            RuleFor(s => s).Must(s => M81SourceSettingsBaseValidator.TotalAmplitudeAtFinish(s) >= -0.1).When(s => (s.ApplyAmplitudeAtFinish || s.ApplyDcOffset) && !s.ApplyOutputLimitLow)
                .WithMessage("Combined peak current amplitude and DC offset must be >= -100 mA");
            RuleFor(s => s).Must(s => M81SourceSettingsBaseValidator.TotalAmplitudeAtFinish(s) <= s.OutputLimitHigh).When(s => (s.ApplyAmplitudeAtFinish || s.ApplyDcOffset) && s.ApplyOutputLimitHigh)
                .WithMessage("Combined peak current amplitude and DC offset cannot exceed the high current output limit");
            RuleFor(s => s).Must(s => M81SourceSettingsBaseValidator.TotalAmplitudeAtFinish(s) >= s.OutputLimitLow).When(s => (s.ApplyAmplitudeAtFinish || s.ApplyDcOffset) && s.ApplyOutputLimitLow)
                .WithMessage("Combined peak current amplitude and DC offset cannot be less than the low current output limit");


            // The range is inclusive, so a limit of exactly 0.1 or -0.1 passes. An applied limit
            // can therefore only narrow the fixed bound.
            RuleFor(s => s.OutputLimitHigh).InclusiveBetween(-0.1, 0.1).When(s => s.ApplyOutputLimitHigh)
                .WithMessage("High peak current output limit must be between -100 mA and 100 mA");
            RuleFor(s => s.OutputLimitLow).InclusiveBetween(-0.1, 0.1).When(s => s.ApplyOutputLimitLow)
                .WithMessage("Low peak current output limit must be between -100 mA and 100 mA");

            // GreaterThan is strict, so equal limits fail, such as 0.05 for both high and low.
            RuleFor(s => s.OutputLimitHigh).GreaterThan(s => s.OutputLimitLow).When(s => s.ApplyOutputLimitHigh && s.ApplyOutputLimitLow)
                .WithMessage("High peak current output limit must be greater than low current output limit");
        }
    }
}
