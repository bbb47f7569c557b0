/*
 * Validates voltage-measurement settings by combining the shared base rules with one range check
 * that is tied to the Noise gain allocation strategy.
 */
using FluentValidation;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.Measures
{
    /// <summary>
    /// Apply validations to <see cref="M81VoltageMeasureSettings"/>.
    /// </summary>
    public class M81VoltageMeasureSettingsValidator : FluentValidator<M81VoltageMeasureSettings>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public M81VoltageMeasureSettingsValidator()
        {
            Include(new M81MeasureSettingsBaseValidator());

            // Applies only when a fixed range is applied with auto range off and the Noise
            // strategy is applied. For example, a range of 0.1 passes and 1.0 fails.
            RuleFor(s => s.Range).LessThanOrEqualTo(0.1).WithMessage("The range must be Auto, 10 mV, or 100 mV when the Gain Allocation Strategy is Lowest Noise.").When(s => s.ApplyRange && !s.AutoRangeEnabled && s.ApplyGainAllocationStrategy && s.GainAllocationStrategy == GainAllocationStrategy.Noise);
        }
    }
}
