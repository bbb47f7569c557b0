/*
 * Checks M81 source-measure unit settings before they are used. The constructor pulls in the
 * shared device and source-base validators, then adds current-source, voltage-source and
 * measurement rules. Each rule is gated by its matching Apply flag, so a field that will not be
 * applied is not checked. Combined limits rely on helpers that fold amplitude, DC offset and shape
 * into one signed peak. The same check is attached to each contributing property, so the message
 * appears on whichever of those fields the user applied.
 */
using System;
using FluentValidation;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;

namespace PrisaDex.Sources.Validators
{
    public class M81SourceMeasureUnitSettingsValidator : FluentValidator<M81SourceMeasureUnitSettings>
    {
        /// <summary>
        /// Rules run in the order they are added, so device-level messages come before source
        /// messages, and source messages come before measure messages.
        /// </summary>
        public M81SourceMeasureUnitSettingsValidator()
        {
            Include(new DeviceSettingsValidator());

            BuildSourceRules();
            BuildMeasureRules();
        }

		/// <summary>
		/// Returns the signed worst-case peak current. Amplitude and offset are added by magnitude,
		/// and the sum takes the sign of their plain sum. Example: amplitude 0.06 A with offset
		/// -0.05 A gives flatLine 0.01, so the result is +0.11 A. Amplitude 0.03 A with offset
		/// -0.05 A gives -0.08 A. Since the result is ±(|a|+|o|), the paired &lt;= 0.1 and &gt;=
		/// -0.1 rules together limit |a|+|o| to 0.1 A.
		/// </summary>
		private static double TotalCurrentAmplitude(M81SourceMeasureUnitSettings settings)
		{
			// FromRms is applied only when the value is given as RMS and the shape is
			// sine. Every other shape uses the entered value as it stands.
			var isAcMode = settings.AcValueMode == AcValueMode.Rms && settings.Shape == SourceShape.Sine;
			// A disabled amplitude counts as zero, so only the offset is then measured against the
			// limit.
			var amplitude = (settings.ApplyAmplitude ? (isAcMode ? settings.CurrentSourceAmplitude.FromRms() : settings.CurrentSourceAmplitude) : 0);
			// A DC shape returns the amplitude alone and drops the offset, but only when
			// ApplyShape is set; with ApplyShape off, the offset is still added whatever Shape
			// holds.
			if (settings.ApplyShape && settings.Shape == SourceShape.Dc)
				return amplitude;

			var dcOffset = settings.ApplyDcOffset ? settings.CurrentSourceDcOffset : 0;
			var flatLine = amplitude + dcOffset;
			var sum = Math.Abs(amplitude) + Math.Abs(dcOffset);
			return (flatLine >= 0 ? sum : -sum);
		}

		/// <summary>
		/// Same computation as TotalCurrentAmplitude, but using CurrentAmplitudeAtFinish gated by
		/// ApplyAmplitudeAtFinish, combined with the same CurrentSourceDcOffset used at the start.
		/// </summary>
		private static double TotalCurrentAmplitudeAtFinish(M81SourceMeasureUnitSettings settings)
		{
			var isAcMode = settings.AcValueMode == AcValueMode.Rms && settings.Shape == SourceShape.Sine;
			var amplitude = (settings.ApplyAmplitudeAtFinish ? (isAcMode ? settings.CurrentAmplitudeAtFinish.FromRms() : settings.CurrentAmplitudeAtFinish) : 0);
			if (settings.ApplyShape && settings.Shape == SourceShape.Dc)
				return amplitude;

			var dcOffset = settings.ApplyDcOffset ? settings.CurrentSourceDcOffset : 0;
			var flatLine = amplitude + dcOffset;
			var sum = Math.Abs(amplitude) + Math.Abs(dcOffset);
			return (flatLine >= 0 ? sum : -sum);
		}

		/// <summary>
		/// The current and voltage amplitude rules are limited to their own SourceMode, while the
		/// protection-limit and readback rules in both methods depend only on their Apply flags.
		/// </summary>
		private void BuildSourceRules()
		{
			Include(new M81SourceSettingsBaseValidator());
			BuildCurrentSourceRules();
			BuildVoltageSourceRules();
		}

		private void BuildMeasureRules()
		{
			// Must with both bounds inclusive: 0.01 and 6000 pass, while 0.009 fails.
			RuleFor(msb => msb.GeneralMeasureSettings.AveragingTime)
				.Must(time => time >= 0.01 && time <= 6000)
				.When(msb => msb.GeneralMeasureSettings.ApplyAveragingTime)
				.WithMessage("Averaging Time must be between 0.01 and 6000 power line cycles");

			RuleFor(msb => msb.GeneralMeasureSettings.ReferenceHarmonic)
				.GreaterThanOrEqualTo(1)
				.When(msb => msb.GeneralMeasureSettings.ApplyReferenceHarmonic)
				.WithMessage("Reference Harmonic must be 1 or greater");

			RuleFor(msb => msb.GeneralMeasureSettings.LockInTimeConstant)
				.InclusiveBetween(0.0001, 10000.0)
				.When(msb => msb.GeneralMeasureSettings.ApplyLockInTimeConstant)
				.WithMessage("Lock-In Time Constant must be between 0.0001 s and 10,000.0 s");

			RuleFor(msb => msb.GeneralMeasureSettings.ReferenceCycles)
				.InclusiveBetween(1, 1000000)
				.When(msb => msb.GeneralMeasureSettings.ApplyReferenceCycles)
				.WithMessage("Number of reference cycles must be in the range of 1 to 1 million");

			// Both When conditions must hold. With voltage measurement, a manual range and Lowest
			// Noise optimisation, a range of 1 fails while 0.01 or 0.1 pass. With auto-range on,
			// the rule is skipped.
			RuleFor(s => s.VoltageMeasureRange)
				.LessThanOrEqualTo(0.1)
				.When(s => s.MeasureFunction == MeasureFunction.Voltage)
				.When(s => s.ApplyVoltageMeasureRange && !s.VoltageMeasureAutoRangeEnabled && s.GeneralMeasureSettings.ApplyFilterOptimization && s.GeneralMeasureSettings.FilterOptimization == FilterOptimization.Noise)
				.WithMessage("The voltage measure range must be Auto, 10 mV, or 100 mV when the Filter Optimization is Lowest Noise.");
		}

		void BuildCurrentSourceRules()
		{
			// Upper and lower limits are separate rules, each attached to both Amplitude and
			// DcOffset, so an out-of-range sum is reported on every applied field. A positive
			// result can only trip the <= rules, and a negative one only the >= rules.
			RuleFor(s => s.Amplitude)
				.Must((s, amplitude) => TotalCurrentAmplitude(s) <= 0.1)
				.When(s => s.SourceMode == SourceMode.Current && s.ApplyAmplitude)
				.WithMessage("Combined peak current amplitude and DC offset must be <= 100 mA.");

			RuleFor(s => s.DcOffset)
				.Must((s, dcOffset) => TotalCurrentAmplitude(s) <= 0.1)
				.When(s => s.SourceMode == SourceMode.Current && s.ApplyDcOffset)
				.WithMessage("Combined DC offset and peak current amplitude must be <= 100 mA.");

			RuleFor(s => s.Amplitude)
				.Must((s, amplitude) => TotalCurrentAmplitude(s) >= -0.1)
				.When(s => s.SourceMode == SourceMode.Current && s.ApplyAmplitude)
				.WithMessage("Combined peak current amplitude and DC offset must be >= -100 mA.");

			RuleFor(s => s.DcOffset)
				.Must((s, dcOffset) => TotalCurrentAmplitude(s) >= -0.1)
				.When(s => s.SourceMode == SourceMode.Current && s.ApplyDcOffset)
				.WithMessage("Combined DC offset and peak current amplitude must be >= -100 mA.");

			// Add "At Finish" versions of pulse rules

			RuleFor(s => s.Amplitude)
				.Must((s, amplitude) => TotalCurrentAmplitudeAtFinish(s) <= 0.1)
				.When(s => s.SourceMode == SourceMode.Current && s.ApplyAmplitudeAtFinish)
				.WithMessage("Combined peak current amplitude at finish and DC offset must be <= 100 mA.");

			// The DcOffset at-finish rules below also require ApplyDcOffset. The amplitude ones do
			// not, and when the offset is not applied the helper counts it as zero.
			RuleFor(s => s.Amplitude)
				.Must((s, amplitude) => TotalCurrentAmplitudeAtFinish(s) >= -0.1)
				.When(s => s.SourceMode == SourceMode.Current && s.ApplyAmplitudeAtFinish)
				.WithMessage("Combined peak current amplitude at finish and DC offset must be >= -100 mA.");

			RuleFor(s => s.DcOffset)
				.Must((s, currentAmplitudeAtFinish) => TotalCurrentAmplitudeAtFinish(s) <= 0.1)
				.When(s => s.SourceMode == SourceMode.Current && s.ApplyAmplitudeAtFinish && s.ApplyDcOffset)
				.WithMessage("Combined DC offset and peak current amplitude at finish must be <= 100 mA.");

			RuleFor(s => s.DcOffset)
				.Must((s, currentAmplitudeAtFinish) => TotalCurrentAmplitudeAtFinish(s) >= -0.1)
				.When(s => s.SourceMode == SourceMode.Current && s.ApplyAmplitudeAtFinish && s.ApplyDcOffset)
				.WithMessage("Combined DC offset and peak current amplitude at finish must be >= -100 mA.");

			// Ordering is checked only when both limits are applied. The strict > means equal
			// limits fail, and the message is attached to both the low and the high field.
			RuleFor(s => s.VoltageProtectionLimitLow)
				.Must((s, voltageProtectionLimitLow) => s.VoltageProtectionLimitHigh > s.VoltageProtectionLimitLow)
				.When(s => s.ApplyVoltageProtectionLimitHigh && s.ApplyVoltageProtectionLimitLow)
				.WithMessage("'Voltage protection level low' must be less than 'Voltage protection level high'");

			// The range check is independent of the ordering check, so one bad low value can raise
			// both messages at once.
			RuleFor(s => s.VoltageProtectionLimitLow)
				.InclusiveBetween(-10, 10)
				.When(s => s.ApplyVoltageProtectionLimitLow)
				.WithMessage("'Voltage protection level low' must be in the range of -10 V to 10 V");

			RuleFor(s => s.VoltageProtectionLimitHigh)
				.Must((s, voltageProtectionLimitLow) => s.VoltageProtectionLimitHigh > s.VoltageProtectionLimitLow)
				.When(s => s.ApplyVoltageProtectionLimitHigh && s.ApplyVoltageProtectionLimitLow)
				.WithMessage("'Voltage protection level high' must be greater than 'Voltage protection level low'");

			RuleFor(s => s.VoltageProtectionLimitHigh)
				.InclusiveBetween(-10, 10)
				.When(s => s.ApplyVoltageProtectionLimitHigh)
				.WithMessage("'Voltage protection level high' must be in the range of -10 V to 10 V");
		}

		void BuildVoltageSourceRules()
		{
			// Voltage totals come from the base validator's TotalAmplitude and are held to ±10 V
			// rather than ±0.1 A.
			RuleFor(s => s.Amplitude)
				.Must((s, amplitude) => M81SourceSettingsBaseValidator.TotalAmplitude(s) <= 10)
				.When(s => s.SourceMode == SourceMode.Voltage && s.ApplyAmplitude)
				.WithMessage("Combined peak voltage amplitude and DC offset must be <= 10 V.");

			RuleFor(s => s.DcOffset)
				.Must((s, dcOffset) => M81SourceSettingsBaseValidator.TotalAmplitude(s)  <= 10)
				.When(s => s.SourceMode == SourceMode.Voltage && s.ApplyDcOffset)
				.WithMessage("Combined DC offset and peak voltage amplitude must be <= 10 V.");

			RuleFor(s => s.Amplitude)
				.Must((s, amplitude) => M81SourceSettingsBaseValidator.TotalAmplitude(s) >= -10)
				.When(s => s.SourceMode == SourceMode.Voltage && s.ApplyAmplitude)
				.WithMessage("Combined peak voltage amplitude and DC offset must be >= -10 V.");

			RuleFor(s => s.DcOffset)
				.Must((s, dcOffset) => M81SourceSettingsBaseValidator.TotalAmplitude(s) >= -10)
				.When(s => s.SourceMode == SourceMode.Voltage && s.ApplyDcOffset)
				.WithMessage("Combined DC offset and peak voltage amplitude must be >= -10 V.");

			// Add "At Finish" versions of pulse rules

			RuleFor(s => s.Amplitude)
				.Must((s, amplitude) => M81SourceSettingsBaseValidator.TotalAmplitudeAtFinish(s) <= 10)
				.When(s => s.SourceMode == SourceMode.Voltage && s.ApplyAmplitudeAtFinish && !s.ApplyOutputLimitHigh)
				.WithMessage("Combined peak voltage amplitude at finish and DC offset must be <= 10 V.");
			RuleFor(s => s.Amplitude)
				.Must((s, amplitude) => M81SourceSettingsBaseValidator.TotalAmplitudeAtFinish(s) >= -10)
				.When(s => s.SourceMode == SourceMode.Voltage && s.ApplyAmplitudeAtFinish)
				.WithMessage("Combined peak voltage amplitude at finish and DC offset must be >= -10 V.");

			// As on the current side, the at-finish offset checks need both ApplyAmplitudeAtFinish
			// and ApplyDcOffset.
			RuleFor(s => s.DcOffset)
				.Must((s, voltageAmplitudeAtFinish) => M81SourceSettingsBaseValidator.TotalAmplitudeAtFinish(s) <= 10)
				.When(s => s.SourceMode == SourceMode.Voltage && s.ApplyAmplitudeAtFinish && s.ApplyDcOffset)
				.WithMessage("Combined DC offset and peak voltage amplitude at finish must be <= 10 V.");

			RuleFor(s => s.DcOffset)
				.Must((s, voltageAmplitudeAtFinish) => M81SourceSettingsBaseValidator.TotalAmplitudeAtFinish(s) >= -10)
				.When(s => s.SourceMode == SourceMode.Voltage && s.ApplyAmplitudeAtFinish && s.ApplyDcOffset)
				.WithMessage("Combined DC offset and peak voltage amplitude at finish must be >= -10 V.");

			// Current protection limits belong to voltage sourcing. Bounds are ±0.1 A inclusive,
			// and low must be strictly below high whenever both are applied.
			RuleFor(s => s.ProtectionLimitLow)
				.Must((s, voltageProtectionLimitLow) => s.ProtectionLimitHigh > s.ProtectionLimitLow)
				.When(s => s.ApplyProtectionLimitHigh && s.ApplyProtectionLimitLow)
				.WithMessage("'Current protection level low' must be less than 'Current protection level high'");

			RuleFor(s => s.ProtectionLimitLow)
				.InclusiveBetween(-0.1, 0.1)
				.When(s => s.ApplyProtectionLimitLow)
				.WithMessage("'Current protection level low' must be in the range of -100 mA to 100 mA");

			RuleFor(s => s.ProtectionLimitHigh)
				.Must((s, voltageProtectionLimitLow) => s.ProtectionLimitHigh > s.ProtectionLimitLow)
				.When(s => s.ApplyProtectionLimitHigh && s.ApplyProtectionLimitLow)
				.WithMessage("'Current protection level high' must be greater than 'Current protection level low'");

			RuleFor(s => s.ProtectionLimitHigh)
				.InclusiveBetween(-0.1, 0.1)
				.When(s => s.ApplyProtectionLimitHigh)
				.WithMessage("'Current protection level high' must be in the range of -100 mA to 100 mA");

			// The readback floor of 0.012 is higher than the 0.01 floor of the general averaging
			// time. Both bounds are inclusive, so 0.012 and 6000 pass.
			RuleFor(s => s.ReadbackAveragingTime)
				.InclusiveBetween(0.012, 6000.000)
				.When(s => s.ApplyReadbackAveragingTime)
				.WithMessage("'Readback averaging time' must be in the range of 0.012 to 6000 NPLCs.");
		}
	}
}
