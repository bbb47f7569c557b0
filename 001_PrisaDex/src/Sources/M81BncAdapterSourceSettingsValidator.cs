/*
 * Validates BNC adapter source settings, with the rules built once in the constructor. Each rule
 * runs only when its Apply flag is true; the voltage check runs when either of its two flags is.
 */
using FluentValidation;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Sources
{
    /// <summary>
    /// Apply validations to <see cref="M81BncAdapterSourceSettings"/>.
    /// </summary>
    public sealed class M81BncAdapterSourceSettingsValidator : FluentValidator<M81BncAdapterSourceSettings>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public M81BncAdapterSourceSettingsValidator()
        {
            BuildRules();
        }

        private void BuildRules()
        {
            // Rejects shape values that are not defined in SourceShape.
            RuleFor(s => s.Shape).IsInEnum().WithMessage("Output Shape must be AC or DC").When(s => s.ApplyShape);

            RuleFor(s => s.SyncPhaseShift).InclusiveBetween(-180.0, +180.0).WithMessage("Sync phase shift must be between -180 and 180 degrees").When(s => s.ApplySyncPhaseShift);

            const double VoltageMaximum = 10.0;
            // Amplitude and offset are checked together, so either flag triggers the check. In Rms
            // mode with a Sine or Arbitrary shape, the amplitude first goes through
            // MathHelper.FromRms. For example, a non-RMS amplitude of 4 with an offset of -3 gives
            // 4 + 3 = 7, which passes.
            RuleFor(s => new { s.Amplitude, s.AcValueMode, s.Shape, Offset = s.DcOffset, VoltageLimit = VoltageMaximum })
                .Must(s => System.Math.Abs(s.AcValueMode == AcValueMode.Rms && (s.Shape == SourceShape.Sine || s.Shape == SourceShape.Arbitrary) ? MathHelper.FromRms(s.Amplitude) : s.Amplitude) + System.Math.Abs(s.Offset) <= s.VoltageLimit)
                .WithMessage($"Combined voltage amplitude and voltage offset cannot exceed {VoltageMaximum} V.")
                .When(s => s.ApplyAmplitude || s.ApplyDcOffset);

            RuleFor(s => s.Frequency).Must(f => MathHelper.IsWithinRange(f, 0.0001, 100e3)).WithMessage("Frequency must be in the range 0.1 mHz to 100 kHz").When(s => s.ApplyFrequency);
        }
    }
}
