/*
 * Validates current-measure settings by combining the shared M81 base rules with one extra check
 * on the bias voltage amplitude.
 */
using FluentValidation;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Settings;

namespace PrisaDex.Measures.Validators
{
    public class M81CurrentMeasureSettingsValidator : FluentValidator<M81CurrentMeasureSettings>
    {
        public M81CurrentMeasureSettingsValidator()
        {
            Include(new M81MeasureSettingsBaseValidator());

            // Both limits are inclusive, so -10.0 and 10.0 pass, and an amplitude whose apply flag
            // is off is not checked at all.
            RuleFor(s => s.BiasVoltageAmplitude)
                .Must(voltage => voltage >= -10.0 && voltage <= 10.0).When(s => s.ApplyBiasVoltageAmplitude)
                .WithMessage("The bias voltage amplitude must be between -10 V and 10 V");
        }
    }
}
