/*
 * Validates a ResistanceMeasurementNode with FluentValidation before it is used. The constructor
 * registers every rule once. The rules check that a source and meter are chosen and present, and
 * that the source supports the chosen source mode. They also check that the meter can measure the
 * other quantity, and they bound the settle timeout, the delay, the point count, the sample count
 * and the amplitude signs for logarithmic and inverse-parameter spacing. The custom rules attach
 * failures to named properties. A missing amplitude makes most range checks skip quietly, so the
 * only error it raises is from the NotNull rules.
 */
using System;
using System.Linq;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Models;
using Drivers = MCSPlatformCommon.Drivers;
using FluentValidation;
using PrisaDex.MCSPlatform.Resources;
using FluentValidation.Results;

namespace PrisaDex.Models.Validators
{
    /// <summary>
    /// Every rule is added in the constructor, so one instance can validate any number of nodes.
    /// </summary>
    public sealed class ResistanceMeasurementNodeValidator : AbstractValidator<ResistanceMeasurementNode>
    {
        /// <summary>
        /// Precision passed to MathHelper.AreEqual when amplitudes are compared with each other or
        /// with zero, so both the point-count rule and the logarithmic rule use the same tolerance.
        /// </summary>
        private const int NumberOfSignificantDigits = 16;

        /// <summary>
        /// FluentValidation needs rules registered before Validate is called, so they are all built
        /// here.
        /// </summary>
        public ResistanceMeasurementNodeValidator()
        {
            BuildRules();
        }

        /// <summary>
        /// FluentValidation runs rules in the order they are registered, so this call order is also
        /// the order in which failures appear in the result.
        /// </summary>
        private void BuildRules()
        {
            BuildSelectedInstrumentRules();
            BuildSourceModeRules();
            BuildDelayAndTimeoutRules();
            BuildNumberOfPointsRules();
            BuildNumberOfSamplesRules();
            BuildStartingEndingRules();
            BuildLogarithmicSpacingRules();
            BuildInverseParameterSpacingRules();
        }

        private void BuildSelectedInstrumentRules()
        {
            // Make sure the selected source is not null.
            RuleFor(n => n.SelectedSource)
                .NotNull()
                .WithMessage(McsPlatformResources.Instrument_NotSelected);

            // The When guard keeps the Must lambda from reading Invalid on a null source. A
            // missing source therefore gives only the NotSelected failure and does not throw.
            RuleFor(n => n.SelectedSource)
                .Must((DeviceInfo selected) => (selected.Invalid == false))
                .When((ResistanceMeasurementNode node) => (node.SelectedSource != null))
                .WithMessage(McsPlatformResources.Instrument_NotPresent);

            // Make sure the selected meter is not null.
            RuleFor(n => n.SelectedMeter)
                .NotNull()
                .WithMessage(McsPlatformResources.Instrument_NotSelected);

            // Same guard as for the source, so a null meter is reported once as not selected.
            RuleFor(n => n.SelectedMeter)
                .Must((DeviceInfo selected) => (selected.Invalid == false))
                .When((ResistanceMeasurementNode node) => (node.SelectedMeter != null))
                .WithMessage(McsPlatformResources.Instrument_NotPresent);
        }

        /// <summary>
        /// Both bounds are inclusive, so 0 and 6000 pass and 6000.1 fails.
        /// </summary>
        private void BuildDelayAndTimeoutRules()
        {
            // Make sure the settle timeout is in the correct range.
            RuleFor(n => n.SettleTimeout)
                .InclusiveBetween(0d, 6000d)
                .WithMessage(ResistanceMeasurementNodeValidatorResources.SettleTimeoutRange);

            // Make sure the delay is between zero (inclusive) and 100k seconds (inclusive).
            RuleFor(n => n.MeasurementTimeDelay)
                .Must(delay => (delay >= 0) && (delay <= 100000d))
                .WithMessage(string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.DelayInSeconds_OutOfRange, 100000));
        }

        /// <summary>
        /// These rules use RuleFor(node =&gt; node) with Custom so each failure can be attached to
        /// a chosen property name rather than to the whole node.
        /// </summary>
        private void BuildSourceModeRules()
        {
            // Make sure the selected source supports the requested source mode.
            RuleFor(node => node)
                .Custom((node, context) =>
                {
                    // The as cast gives null both when no source is selected and when the device
                    // is not an ISource. Either way no mode failure is added here.
                    var selectedSource = node.SelectedSource?.Device as Drivers.ISource;
                    if (selectedSource == null) return;

                    // Only the Current and Voltage modes are checked. Any other SourceMode value
                    // passes this rule.
                    if (node.SourceMode == Drivers.SourceMode.Current && selectedSource.IsCurrentSource == false)
                    {
                        ValidationFailure failure = new ValidationFailure("SourceMode", DiscreteElectricalSourceLoopNodeValidatorResources.SourceMode_CurrentNotSupported);
                        context.AddFailure(failure);
                    }

                    if (node.SourceMode == Drivers.SourceMode.Voltage && selectedSource.IsVoltageSource == false)
                    {
                        ValidationFailure failure = new ValidationFailure("SourceMode", DiscreteElectricalSourceLoopNodeValidatorResources.SourceMode_VoltageNotSupported);
                        context.AddFailure(failure);
                    }
                });

            // Make sure the selected meter can measure the quantity opposite to the source mode.
            RuleFor(node => node)
                .Custom((node, context) =>
                {
                    // Same null-or-wrong-type early exit as for the source. A missing meter is
                    // already reported by the SelectedMeter rules.
                    var selectedMeter = node.SelectedMeter?.Device as Drivers.IMeter;
                    if (selectedMeter == null) return;

                    // The meter must measure the opposite quantity to the source. Sourcing current
                    // needs voltage measurement, and sourcing voltage needs current measurement.
                    // Both failures are attached to SelectedMeter.
                    if (node.SourceMode == Drivers.SourceMode.Current && selectedMeter.SupportsVoltageMeasurements == false)
                    {
                        ValidationFailure failure = new ValidationFailure("SelectedMeter", ResistanceMeasurementNodeValidatorResources.MeasureVoltageNotSupported);
                        context.AddFailure(failure);
                    }

                    if (node.SourceMode == Drivers.SourceMode.Voltage && selectedMeter.SupportsCurrentMeasurements == false)
                    {
                        ValidationFailure failure = new ValidationFailure("SelectedMeter", ResistanceMeasurementNodeValidatorResources.MeasureCurrentNotSupported);
                        context.AddFailure(failure);
                    }
                });
        }

        /// <summary>
        /// The allowed point count depends on whether the sweep has any width. It must be exactly 1
        /// when the start equals the end, and 2 to 1000 otherwise.
        /// </summary>
        private void BuildNumberOfPointsRules()
        {
            // Make sure the number of points is valid.
            RuleFor(node => node)
                .Custom((node, context) =>
                {
                    // If either amplitude is null, this rule adds nothing. The NotNull rules in
                    // BuildStartingEndingRules report the missing value instead.
                    double? startValue = node.AmplitudeStartingValueInSourceModeUnits;
                    double? endValue = node.AmplitudeEndingValueInSourceModeUnits;

                    // Only perform validation if there are valid starting and ending points.
                    if (startValue != null && endValue != null)
                    {
                        // Make sure the number of points has a value.
                        if (node.LoopNumberOfPoints == null)
                        {
                            // A null count is reported once here, and the range branches are
                            // skipped.
                            ValidationFailure failure = new ValidationFailure("LoopNumberOfPoints", DiscreteElectricalSourceLoopNodeValidatorResources.LoopNumberOfPoints_MustBeNumeric);
                            context.AddFailure(failure);
                        }
                        else if (MathHelper.AreEqual(startValue.Value, endValue.Value, NumberOfSignificantDigits))
                        {
                            // Make sure the number of points is one when the starting and ending values are equal.
                            if (node.LoopNumberOfPoints != 1)
                            {
                                // For example, start 1.0 and end 1.0 with 5 points fails, and the
                                // same with 1 point passes.
                                ValidationFailure failure = new ValidationFailure("LoopNumberOfPoints", DiscreteElectricalSourceLoopNodeValidatorResources.LoopNumberOfPoints_MustEqualOne);
                                context.AddFailure(failure);
                            }
                        }
                        else
                        {
                            // Make sure the number of points is at least two when the starting and ending values are not equal.
                            if (node.LoopNumberOfPoints < 2)
                            {
                                // For example, start 0 and end 5 with 1 point fails here. A count
                                // of 0 or a negative count also fails.
                                ValidationFailure failure = new ValidationFailure("LoopNumberOfPoints", DiscreteElectricalSourceLoopNodeValidatorResources.LoopNumberOfPoints_TooSmall);
                                context.AddFailure(failure);
                            }

                            // The upper limit is checked only on the unequal branch. With start 0
                            // and end 5, 1000 points pass and 1001 fail.
                            if (node.LoopNumberOfPoints > 1000)
                            {
                                ValidationFailure failure = new ValidationFailure("LoopNumberOfPoints", DiscreteElectricalSourceLoopNodeValidatorResources.LoopNumberOfPoints_TooBig);
                                context.AddFailure(failure);
                            }
                        }
                    }
                });
        }

        /// <summary>
        /// Sample counts are checked only when AverageSamples is true. Otherwise any value,
        /// including null, passes.
        /// </summary>
        private void BuildNumberOfSamplesRules()
        {
            // Make sure the number of samples is valid.
            RuleFor(node => node.NumberOfSamples)
                .GreaterThan(1)
                .When(node => node.AverageSamples)
                .WithMessage(ResistanceMeasurementNodeValidatorResources.NumberOfSamplesRange);

            // Make sure the number of samples is not null when averaging is enabled.
            RuleFor(node => node.NumberOfSamples)
                .NotNull()
                .When(node => node.AverageSamples)
                .WithMessage(ResistanceMeasurementNodeValidatorResources.NumberOfSamplesRange);
        }

        /// <summary>
        /// Logarithmic spacing rejects a zero endpoint and rejects endpoints of opposite sign.
        /// Other spacings return at once.
        /// </summary>
        private void BuildLogarithmicSpacingRules()
        {
            // The starting and ending amplitude values cannot be zero and must share a sign with logarithmic spacing.
            RuleFor(node => node)
                .Custom((node, context) =>
                {
                    // The check stops unless the spacing is logarithmic.
                    if (node.LoopSpacing != Drivers.SourceSweepSpacing.Logarithmic) return;

                    // Do not perform validation when the device data is null.
                    if (node.DeviceMetadata.FirstOrDefault() == null) return;

                    // Check for a zero starting value with logarithmic spacing.
                    if (node.AmplitudeStartingValueInSourceModeUnits.HasValue)
                    {
                        // A zero start adds two failures, one on the starting value and one on
                        // LoopSpacing, so both fields are flagged.
                        bool isZeroStartingPoint = MathHelper.AreEqual(node.AmplitudeStartingValueInSourceModeUnits.Value, 0d, NumberOfSignificantDigits);
                        if (isZeroStartingPoint)
                        {
                            ValidationFailure startValueFailed = new ValidationFailure("AmplitudeStartingValueInSourceModeUnits", string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.AmplitudeStartingValueInSourceModeUnits_ZeroWithLogSpacing));
                            context.AddFailure(startValueFailed);

                            ValidationFailure loopSpacingFailed = new ValidationFailure("LoopSpacing", string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.LoopSpacing_ZeroWithLogSpacing));
                            context.AddFailure(loopSpacingFailed);
                        }
                    }

                    // Check for a zero ending value with logarithmic spacing.
                    if (node.AmplitudeEndingValueInSourceModeUnits.HasValue)
                    {
                        // The same applies to the ending value. If both ends are zero, LoopSpacing
                        // receives two identical failures.
                        bool isZeroEndingPoint = MathHelper.AreEqual(node.AmplitudeEndingValueInSourceModeUnits.Value, 0d, NumberOfSignificantDigits);
                        if (isZeroEndingPoint)
                        {
                            ValidationFailure endValueFailed = new ValidationFailure("AmplitudeEndingValueInSourceModeUnits", string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.AmplitudeEndingValueInSourceModeUnits_ZeroWithLogSpacing));
                            context.AddFailure(endValueFailed);

                            ValidationFailure loopSpacingFailed = new ValidationFailure("LoopSpacing", string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.LoopSpacing_ZeroWithLogSpacing));
                            context.AddFailure(loopSpacingFailed);
                        }
                    }

                    // These are recomputed from the nullable values only to decide whether to skip
                    // the sign check. Zero endpoints were already reported above.
                    bool isZeroStarting = MathHelper.AreEqual(node.AmplitudeStartingValueInSourceModeUnits, 0, NumberOfSignificantDigits);
                    bool isZeroEnding = MathHelper.AreEqual(node.AmplitudeEndingValueInSourceModeUnits, 0, NumberOfSignificantDigits);

                    // Skip the sign check if either starting or ending value is zero.
                    if (isZeroStarting || isZeroEnding) return;

                    // Check sign mismatch with logarithmic spacing.
                    if (node.AmplitudeStartingValueInSourceModeUnits.HasValue)
                    {
                        // The sign is compared only when both ends have values.
                        if (node.AmplitudeEndingValueInSourceModeUnits.HasValue)
                        {
                            double startAmplitudeValue = node.AmplitudeStartingValueInSourceModeUnits.Value;
                            double endAmplitudeValue = node.AmplitudeEndingValueInSourceModeUnits.Value;

                            // Check for matching sign conditions.
                            if (Math.Sign(startAmplitudeValue) != Math.Sign(endAmplitudeValue))
                            {
                                ValidationFailure startValueFailed = new ValidationFailure("AmplitudeStartingValueInSourceModeUnits", string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.AmplitudeStartingValueInSourceModeUnits_InvalidSignWithLogSpacing));
                                context.AddFailure(startValueFailed);

                                ValidationFailure endValueFailed = new ValidationFailure("AmplitudeEndingValueInSourceModeUnits", string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.AmplitudeEndingValueInSourceModeUnits_InvalidSignWithLogSpacing));
                                context.AddFailure(endValueFailed);

                                ValidationFailure loopSpacingFailed = new ValidationFailure("LoopSpacing", string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.LoopSpacing_SignMismatchLogarithmicSpacing));
                                context.AddFailure(loopSpacingFailed);
                            }
                        }
                    }
                });
        }

        private void BuildStartingEndingRules()
        {
            // The field label is formatted into the shared message. This is the only rule that
            // reports a missing amplitude, because the custom rules skip null amplitudes.
            RuleFor(node => node.AmplitudeStartingValueInSourceModeUnits)
                .NotNull()
                .WithMessage(string.Format(ResistanceMeasurementNodeValidatorResources.MustHaveValueFmt, "Starting value"));

            RuleFor(node => node.AmplitudeEndingValueInSourceModeUnits)
                .NotNull()
                .WithMessage(string.Format(ResistanceMeasurementNodeValidatorResources.MustHaveValueFmt, "Ending value"));
        }

        /// <summary>
        /// Inverse-parameter spacing requires both ends to be above zero. Unlike the logarithmic
        /// rule, it adds no LoopSpacing failure and no sign cross-check.
        /// </summary>
        private void BuildInverseParameterSpacingRules()
        {
            // The starting and ending amplitude values must be positive with inverse parameter spacing.
            RuleFor(node => node)
                .Custom((node, context) =>
                {
                    // The check stops unless the spacing is inverse-parameter.
                    if (node.LoopSpacing != Drivers.SourceSweepSpacing.InverseParameter) return;

                    // Do not perform validation when the device data is null.
                    if (node.DeviceMetadata.FirstOrDefault() == null) return;

                    // Check for a negative or zero starting value with inverse parameter spacing.
                    if (node.AmplitudeStartingValueInSourceModeUnits.HasValue)
                    {
                        // For example, start 0.5 and end 2 pass, while start -1 adds a failure
                        // only on the starting value.
                        if (MathHelper.LessThanOrEqual(node.AmplitudeStartingValueInSourceModeUnits.Value, 0))
                        {
                            ValidationFailure startValueFailed = new ValidationFailure("AmplitudeStartingValueInSourceModeUnits", string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.AmplitudeStartingValueInSourceModeUnits_NegativeOrZeroWithInverseParameterSpacing));
                            context.AddFailure(startValueFailed);
                        }
                    }

                    // Check for a negative or zero ending value with inverse parameter spacing.
                    if (node.AmplitudeEndingValueInSourceModeUnits.HasValue)
                    {
                        // Each end is checked on its own, so a start of 0 and an end of -3 add two
                        // failures.
                        if (MathHelper.LessThanOrEqual(node.AmplitudeEndingValueInSourceModeUnits.Value, 0))
                        {
                            ValidationFailure endValueFailed = new ValidationFailure("AmplitudeEndingValueInSourceModeUnits", string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.AmplitudeEndingValueInSourceModeUnits_NegativeOrZeroWithInverseParameterSpacing));
                            context.AddFailure(endValueFailed);
                        }
                    }
                });
        }
    }
}
