/*
 * Holds the M81 rules that the current and voltage validators in this document pull in through
 * Include. Device-level rules are included first, and each setting below is checked only when its
 * own Apply flag is set.
 */
using FluentValidation;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Settings;

namespace PrisaDex.Measures.Validators
{
    public class M81MeasureSettingsBaseValidator : FluentValidator<M81MeasureSettingsBase>
    {
        public M81MeasureSettingsBaseValidator()
        {
            Include(new DeviceSettingsValidator());

            // Inclusive range in power line cycles: 0.01 and 6000 pass, while 0.009 fails.
            RuleFor(msb => msb.AveragingTime)
                .Must(time => time >= 0.01 && time <= 6000).When(msb => msb.ApplyAveragingTime)
                .WithMessage("Averaging Time must be between 0.01 and 6000 power line cycles");

            RuleFor(msb => msb.ReferenceHarmonic)
                .GreaterThanOrEqualTo(1).When(msb => msb.ApplyReferenceHarmonic)
                .WithMessage("Reference Harmonic must be 1 or greater");

            // Bounds are in seconds and inclusive, so 0.0001 passes.
            RuleFor(msb => msb.LockInTimeConstant)
                .InclusiveBetween(0.0001, 10000).When(msb => msb.ApplyLockInTimeConstant)
                .WithMessage("Lock-In Time Constant must be between 0.0001 s and 10,000.0 s");

            // Integer bounds, both accepted: 1 and 1,000,000 pass, while 0 fails.
            RuleFor(msb => msb.ReferenceCycles)
                .InclusiveBetween(1, 1000000).When(msb => msb.ApplyReferenceCycles)
                .WithMessage("Number of reference cycles must be in the range of 1 to 1 million");
        }
    }
}
