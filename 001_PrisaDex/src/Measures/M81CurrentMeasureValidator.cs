/*
 * Validates current-measurement settings by merging in the shared base rules and adding one bias
 * check. Each check runs only when its Apply flag is set.
 */
using FluentValidation;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.Measures
{
    /// <summary>
    /// Apply validations to <see cref="M81CurrentMeasureSettings"/>.
    /// </summary>
    public class M81CurrentMeasureValidator : FluentValidator<M81CurrentMeasureSettings>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public M81CurrentMeasureValidator()
        {
            Include(new M81MeasureSettingsBaseValidator());

            // Both bounds are inclusive, so -10 and 10 pass and 10.5 fails.
            RuleFor(s => s.BiasVoltageAmplitude).Must(voltage => voltage >= -10 && voltage <= 10).WithMessage("The bias voltage amplitude must be between -10 V and 10 V").When(s => s.ApplyBiasVoltageAmplitude);
        }
    }
}
