/*
 * Defines FluentValidation rules for an M81 source's output settings, with each rule checked only
 * when its matching Apply flag is set. Two static helpers combine the AC amplitude and the DC
 * offset into one signed total. Both helpers use the same logic: one reads Amplitude with
 * ApplyAmplitude, the other reads AmplitudeAtFinish with ApplyAmplitudeAtFinish.
 */
using FluentValidation;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;
using System;

namespace PrisaDex.Sources.Validators
{
    // Validates the output settings of an M81 source module.
    public class M81SourceSettingsBaseValidator : FluentValidator<M81SourceSettingsBase>
    {
        public M81SourceSettingsBaseValidator()
        {
            RuleFor(s => s.Shape).IsInEnum().When(s => s.ApplyShape).WithMessage("Output Shape must be AC or DC");
            RuleFor(s => s.SyncPhaseShift).InclusiveBetween(-180, 180).When(s => s.ApplySyncPhaseShift).WithMessage("Sync phase shift must be between -180 and 180 degrees");
            RuleFor(s => s.Frequency).Must(f => MathHelper.IsWithinRange(f, 0.0001, 100000, 1e-10)).When(s => s.ApplyFrequency).WithMessage("Frequency must be in the range 0.1 mHz to 100 kHz");
            // Duty is a fraction, so 0 to 1 corresponds to the 0% to 100% in the message.
            RuleFor(s => s.Duty).InclusiveBetween(0, 1).When(s => s.ApplyDuty).WithMessage("Duty Cycle must be set between 0% and 100%");
            // This Must overload also passes the whole settings object, so the check can compare
            // the channel against the module's own channel.
            RuleFor(s => s.SyncSource).Must((settings, channel) => settings.IsChannelValidSyncSource(channel)).When(settings => settings.ApplySyncSource)
                .WithMessage("Sync source must be a valid channel and different from the module's channel");
        }

        public static double TotalAmplitude(M81SourceSettingsBase settings)
        {
            // The AC part is zero when its flag is off. In Rms mode with a sine shape, the
            // amplitude goes through MathHelper.FromRms first.
            var ampAc = settings.ApplyAmplitude ? settings.AcValueMode == AcValueMode.Rms && (settings.Shape == SourceShape.Sine || settings.Shape == SourceShape.Sine) ? MathHelper.FromRms(settings.Amplitude) : settings.Amplitude : 0;
            // For a DC shape the DC offset is ignored and only the amplitude counts.
            if (settings.ApplyShape && settings.Shape == SourceShape.Dc)
                return ampAc;
            var ampDc = settings.ApplyDcOffset ? settings.DcOffset : 0;
            var totalAmp = ampAc + ampDc;
            var totalMagnitude = Math.Abs(ampAc) + Math.Abs(ampDc);
            // The result is the sum of the magnitudes with the sign of the plain sum. For example,
            // AC 2 and offset -3 give a sum of -1 and magnitudes of 5, so the result is -5.
            return totalAmp >= 0 ? totalMagnitude : -totalMagnitude;
        }

        /// <summary>
        /// Only the amplitude and its flag differ from TotalAmplitude; the DC offset and the shape
        /// handling are the same.
        /// </summary>
        public static double TotalAmplitudeAtFinish(M81SourceSettingsBase settings)
        {
            var ampAc = settings.ApplyAmplitudeAtFinish ? settings.AcValueMode == AcValueMode.Rms && (settings.Shape == SourceShape.Sine || settings.Shape == SourceShape.Sine) ? MathHelper.FromRms(settings.AmplitudeAtFinish) : settings.AmplitudeAtFinish : 0;
            if (settings.ApplyShape && settings.Shape == SourceShape.Dc)
                return ampAc;
            var ampDc = settings.ApplyDcOffset ? settings.DcOffset : 0;
            var totalAmp = ampAc + ampDc;
            var totalMagnitude = Math.Abs(ampAc) + Math.Abs(ampDc);
            return totalAmp >= 0 ? totalMagnitude : -totalMagnitude;
        }
    }
}
