/*
 * Validates the adapter's source settings with FluentValidation: the general device rules come
 * first, then each setting is checked only when its Apply flag is set. The amplitude and offset
 * checks each run twice, once under the amplitude name and once under the offset name, so a breach
 * is reported on both fields. Peak voltage is the amplitude (converted from RMS in RMS mode with a
 * sine shape) plus the absolute offset, and it must not exceed 10 V.
 */
using System;
using System.Linq;
using FluentValidation;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;

namespace PrisaDex.Sources.Validators
{
    public sealed class M81BncAdapterSourceSettingsValidator : FluentValidator<M81BncAdapterSourceSettings>
    {
        public M81BncAdapterSourceSettingsValidator()
            : base()
        {
            // Rules are built once, in the constructor, so each validation reuses them and never
            // adds them again.
            BuildRules();
        }

        private void BuildRules()
        {
            // Device-level rules are merged in, so their failures appear in the same result.
            Include(new DeviceSettingsValidator());

            RuleFor(s => s.Shape).IsInEnum().When(s => s.ApplyShape)
                .WithMessage("Output Shape must be AC or DC");

            RuleFor(s => s.SyncPhaseShift).InclusiveBetween(-180, 180).When(s => s.ApplySyncPhaseShift)
                .WithMessage("Sync phase shift must be between -180 and 180 degrees");

            // The bounds are in hertz: 0.0001 Hz is 0.1 mHz and 100000 Hz is 100 kHz, as the
            // message states.
            RuleFor(s => s.Frequency).Must(f => MathHelper.IsWithinRange(f, 0.0001, 100000d, 1e-10)).When(s => s.ApplyFrequency)
                .WithMessage("Frequency must be in the range 0.1 mHz to 100 kHz");

            // This overload also passes in the whole settings object, because whether a channel is
            // valid depends on the module's own channel.
            RuleFor(s => s.SyncSource).Must((s, channel) => s.IsChannelValidSyncSource(channel)).When(s => s.ApplySyncSource)
                .WithMessage("Sync source must be a valid channel and different from the module's channel");

            // The anonymous object lets one predicate see all the fields it needs. For example,
            // outside RMS mode an amplitude of 6 with an offset of -5 gives 6 + 5 = 11, which
            // fails.
            RuleFor(c => new { c.Amplitude, c.AcValueMode, c.Shape, Offset = c.DcOffset, VoltageLimit = 10d }).Must(s => Math.Abs(s.AcValueMode == AcValueMode.Rms && (s.Shape == SourceShape.Sine || s.Shape == SourceShape.Sine) ? MathHelper.FromRms(s.Amplitude) : s.Amplitude) + Math.Abs(s.Offset) <= s.VoltageLimit).When(s => s.ApplyAmplitude || s.ApplyDcOffset).WithName(nameof(M81BncAdapterSourceSettings.Amplitude))
                .WithMessage("Combined voltage amplitude and voltage offset cannot exceed 10 V.");

            RuleFor(c => new { c.Amplitude, c.AcValueMode, c.Shape, Offset = c.DcOffset, VoltageLimit = 10d }).Must(s => Math.Abs(s.AcValueMode == AcValueMode.Rms && (s.Shape == SourceShape.Sine || s.Shape == SourceShape.Sine) ? MathHelper.FromRms(s.Amplitude) : s.Amplitude) + Math.Abs(s.Offset) <= s.VoltageLimit).When(s => s.ApplyAmplitude || s.ApplyDcOffset).WithName(nameof(M81BncAdapterSourceSettings.DcOffset))
                .WithMessage("Combined voltage offset and voltage amplitude cannot exceed 10 V.");

            // Same limit for the amplitude at finish, combined with the current DC offset.
            RuleFor(c => new { c.AmplitudeAtFinish, c.AcValueMode, c.Shape, Offset = c.DcOffset, VoltageLimit = 10d }).Must(s => Math.Abs(s.AcValueMode == AcValueMode.Rms && (s.Shape == SourceShape.Sine || s.Shape == SourceShape.Sine) ? MathHelper.FromRms(s.AmplitudeAtFinish) : s.AmplitudeAtFinish) + Math.Abs(s.Offset) <= s.VoltageLimit).When(s => s.ApplyAmplitudeAtFinish || s.ApplyDcOffset).WithName(nameof(M81BncAdapterSourceSettings.AmplitudeAtFinish))
                .WithMessage("Combined voltage amplitude at finish and voltage offset cannot exceed 10 V.");

            // Repeats the check above under the DcOffset name, so an offset that is too large for
            // the finish amplitude is also reported on the offset field.
            RuleFor(c => new { c.AmplitudeAtFinish, c.AcValueMode, c.Shape, Offset = c.DcOffset, VoltageLimit = 10d }).Must(s => Math.Abs(s.AcValueMode == AcValueMode.Rms && (s.Shape == SourceShape.Sine || s.Shape == SourceShape.Sine) ? MathHelper.FromRms(s.AmplitudeAtFinish) : s.AmplitudeAtFinish) + Math.Abs(s.Offset) <= s.VoltageLimit).When(s => s.ApplyAmplitudeAtFinish || s.ApplyDcOffset).WithName(nameof(M81BncAdapterSourceSettings.DcOffset))
                .WithMessage("Combined voltage offset and voltage amplitude at finish cannot exceed 10 V.");
        }
    }
}
