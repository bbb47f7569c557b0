/*
 * Validates voltage-measure settings with the shared M81 base rules plus a range limit that
 * depends on the filter optimization.
 */
using FluentValidation;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Settings;

namespace PrisaDex.Measures.Validators
{
    public class M81VoltageMeasureSettingsValidator : FluentValidator<M81VoltageMeasureSettings>
    {
        public M81VoltageMeasureSettingsValidator()
        {
            Include(new M81MeasureSettingsBaseValidator());

            // A fixed range of 1.0 fails when applied with Noise optimization, while 0.1 or 0.01
            // pass. With auto range on, the check is skipped.
            RuleFor(s => s.Range).LessThanOrEqualTo(0.1)
                .When(s => s.ApplyRange && !s.AutoRangeEnabled && s.ApplyFilterOptimization && s.FilterOptimization == FilterOptimization.Noise)
                .WithMessage("The range must be Auto, 10 mV, or 100 mV when the Filter Optimization is Lowest Noise.");
        }
    }

}
