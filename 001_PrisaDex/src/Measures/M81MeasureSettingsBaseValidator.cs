/*
 * Holds the rules shared by the current and voltage measurement validators, which pull them in
 * with Include. Each rule is skipped unless its matching Apply flag is true, so values that are
 * not being applied are never checked.
 */
using FluentValidation;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.Measures
{
    /// <summary>
    /// Apply validations to <see cref="M81MeasureSettingsBase"/>.
    /// </summary>
    public class M81MeasureSettingsBaseValidator : FluentValidator<M81MeasureSettingsBase>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public M81MeasureSettingsBaseValidator()
        {
            // Both ends are inclusive, so 0.01 passes and 0.009 fails.
            RuleFor(msb => msb.AveragingTime).Must(time => time >= 0.01 && time <= 600).WithMessage("Averaging Time must be between 0.01 and 600 power line cycles").When(msb => msb.ApplyAveragingTime);

            RuleFor(msb => msb.ReferenceHarmonic).GreaterThanOrEqualTo(1).WithMessage("Reference Harmonic must be 1 or greater").When(msb => msb.ApplyReferenceHarmonic);

            // The range is 1e-4 to 1e4 inclusive.
            RuleFor(msb => msb.LockInTimeConstant).InclusiveBetween(1e-4, 1e4).WithMessage("Lock-In Time Constant must be between 0.0001 s and 10,000.0 s").When(msb => msb.ApplyLockInTimeConstant);

            // The FIR cycle count must be a whole number from 1 through 1,000,000; 0 fails.
            RuleFor(msb => msb.FirCycles).InclusiveBetween(1, 1_000_000).WithMessage("Number of FIR Cycles must be in the range of 1 to 1 million").When(msb => msb.ApplyFirCycles);
        }
    }
}
