/*
 * Validates a discrete electrical source loop node with FluentValidation. The constructor
 * registers every rule once, grouped by concern, and each Validate call runs them against a node,
 * collecting failures keyed by property name. Most rules are plain property checks. The others are
 * Custom rules that inspect the whole node, look up the first device entry or the selected
 * instrument as an ISource, and add failures themselves. The amplitude and frequency limit rules
 * share instance fields that cache the selected instrument's limits, and UpdateInstrumentLimits
 * must run before ValidateAmplitudeLimit or ValidateFrequencyLimit so those fields match the node
 * being checked.
 */
using FluentValidation;
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Resources;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using System;
using System.Linq;
using ISource = MCSPlatformCommon.Drivers.ISource;

namespace PrisaDex.Models.Validators
{
    /// <summary>
    /// Holds both the rule set and the cached instrument limits, so one instance carries limit
    /// state from one Validate call to the next; a fresh instance starts with no instrument name,
    /// no limits and the default SourceMode.
    /// </summary>
    public sealed class DiscreteElectricalSourceLoopNodeValidator : AbstractValidator<DiscreteElectricalSourceLoopNode>
    {
        /// <summary>
        /// Significant digits handed to MathHelper.AreEqual whenever sweep endpoints are compared
        /// with each other or with zero.
        /// </summary>
        private const int NumberOfSignificantDigits = 16;

        // these values can be cached to enhance performance
        private string selectedInstrument;
        /// <summary>
        /// Null until UpdateInstrumentLimits reads it from an ISource, and left null when no source
        /// is selected or the read throws; a null amplitude limit makes ValidateAmplitudeLimit
        /// return without a failure.
        /// </summary>
        private double? amplitudeLimit;
        /// <summary>
        /// When this maximum is null the whole frequency check is skipped, even if a minimum is
        /// known.
        /// </summary>
        private double? frequencyMaxLimit;
        /// <summary>
        /// A null minimum does not skip the check: ValidateFrequencyLimit then demands a strictly
        /// positive frequency instead.
        /// </summary>
        private double? frequencyMinLimit;
        /// <summary>
        /// Mode the cached limits were read for; together with selectedInstrument it forms the
        /// cache key, and ValidateAmplitudeLimit also reads it to pick the V or A unit in its
        /// message.
        /// </summary>
        private SourceMode sourceMode;

        /// <summary>
        /// Registers the rule groups in a fixed order; FluentValidation runs rules in registration
        /// order and by default keeps going after a failure, so one node can collect failures from
        /// several groups, reported in this order.
        /// </summary>
        public DiscreteElectricalSourceLoopNodeValidator()
        {
            BuildSelectedInstrumentRules();
            BuildDelayRules();
            BuildAmplitudeAndFrequencyLimitRules();
            BuildSourceModeRules();
            BuildSourceShapeRules();
            BuildLoopParameterRules();
            BuildNumberOfPointsRules();
            BuildLogarithmicSpacingRules();
            BuildInverseParameterSpacingRules();
            BuildOtherRules();
        }


        private void BuildSelectedInstrumentRules()
        {
            // A node with no device entries fails here; the capability and spacing rules that read
            // the first device entry then find none and return, so this is the failure reported
            // for that case.
            RuleFor(n => n.DeviceMetadata.Count).Must(count => count > 0).WithMessage(McsPlatformResources.Instrument_NotSelected);

            // Invalid is only read when an instrument is selected and device entries exist, so a
            // null selection or an empty list does not add a second failure on top of the one
            // above.
            RuleFor(n => n.SelectedInstrument).Must(selected => !selected.Invalid).When(node => node.SelectedInstrument != null && node.DeviceMetadata.Count > 0).WithMessage(McsPlatformResources.Instrument_NotPresent);
        }

        private void BuildDelayRules()
        {
            // Accepts 0 through 10000 seconds inclusive; the message is formatted with the same
            // 10000.
            RuleFor(n => n.DelayInSeconds).Must(delay => delay >= 0 && delay <= 10000).WithMessage(string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.DelayInSeconds_OutOfRange, 10000));
        }

        private void BuildAmplitudeAndFrequencyLimitRules()
        {
            // Custom rule because the check needs the instrument's limits, which are not node
            // properties; it runs only when a starting amplitude is in use or amplitude is swept,
            // and always checks the starting value.
            RuleFor(node => node).Custom((node, context) =>
            {
                // Must precede the checks below, otherwise the limit fields could still hold
                // values from a previous node or instrument.
                UpdateInstrumentLimits(node);

                ValidateAmplitudeLimit(node.AmplitudeStartingValueInSourceModeUnits, nameof(node.AmplitudeStartingValueInSourceModeUnits), @"Amplitude starting value", context);

                // The ending amplitude is only checked while amplitude is the swept parameter;
                // with another sweep parameter only the starting value is compared with the limit.
                if (node.LoopParameter != SourceSweepParameter.Amplitude)
                {
                    return;
                }

                ValidateAmplitudeLimit(node.AmplitudeEndingValueInSourceModeUnits, nameof(node.AmplitudeEndingValueInSourceModeUnits), @"Amplitude ending value", context);
            }).When(n => n.UseAmplitudeStartingValue || n.LoopParameter == SourceSweepParameter.Amplitude);

            // Same pattern for frequency, but its condition also excludes the Dc shape, matching
            // the rule that forbids frequency sweeps for Dc; a Dc node with
            // UseFrequencyStartingValue set gets no frequency limit failure.
            RuleFor(node => node).Custom((node, context) =>
            {
                // Refreshed again here because this rule can run when the amplitude rule above was
                // skipped by its own condition.
                UpdateInstrumentLimits(node);

                ValidateFrequencyLimit(node.FrequencyStartingValueInHertz, nameof(node.FrequencyStartingValueInHertz), @"Frequency starting value", context);

                if (node.LoopParameter != SourceSweepParameter.Frequency)
                {
                    return;
                }

                ValidateFrequencyLimit(node.FrequencyEndingValueInHertz, nameof(node.FrequencyEndingValueInHertz), @"Frequency ending value", context);
            }).When(n => (n.UseFrequencyStartingValue || n.LoopParameter == SourceSweepParameter.Frequency) && n.InstrumentSourceShape != SourceShape.Dc);
        }

        /// <summary>
        /// Renders a limit in engineering notation with a unit prefix symbol separated by a space;
        /// callers append the unit letter themselves and pass 3 significant digits for amplitude
        /// and 2 for frequency.
        /// </summary>
        private string FormatHelper(double value, int numberOfSignificantDigits)
        {
            return EngineeringNotationWithUnitPrefix.ToEngineeringNotationWithUnitPrefix(value, numberOfSignificantDigits, EngineeringNotationWithUnitPrefix.OptionFlags.MultiplyToEliminateNonZeroDecimals |
                                                                                                                         EngineeringNotationWithUnitPrefix.OptionFlags.IncludeUnitPrefixSymbol |
                                                                                                                         EngineeringNotationWithUnitPrefix.OptionFlags.SpaceBetweenValueAndUnitPrefixSymbol).ToString();
        }

        private void BuildSourceModeRules()
        {
            // Rejects Current mode when the source reports no current sourcing; a missing first
            // entry, or one whose Device is not an ISource, skips the check.
            RuleFor(node => node).Custom((node, context) =>
            {
                // These capability rules read the first DeviceMetadata entry, whereas the limit
                // cache reads SelectedInstrument.
                var instrument = node.DeviceMetadata.FirstOrDefault()?.Device as ISource;
                if (instrument == null)
                {
                    return;
                }

                if (node.InstrumentSourceMode == SourceMode.Current && instrument.IsCurrentSource == false)
                {
                    var failure = new ValidationFailure(nameof(node.InstrumentSourceMode), DiscreteElectricalSourceLoopNodeValidatorResources.SourceMode_CurrentNotSupported);
                    context.AddFailure(failure);
                }
            });

            // Mirror of the rule above for Voltage mode and IsVoltageSource; each mode has its own
            // rule and its own message.
            RuleFor(node => node).Custom((node, context) =>
            {
                var instrument = node.DeviceMetadata.FirstOrDefault()?.Device as ISource;
                if (instrument == null)
                {
                    return;
                }

                if (node.InstrumentSourceMode == SourceMode.Voltage && instrument.IsVoltageSource == false)
                {
                    var failure = new ValidationFailure(nameof(node.InstrumentSourceMode), DiscreteElectricalSourceLoopNodeValidatorResources.SourceMode_VoltageNotSupported);
                    context.AddFailure(failure);
                }
            });
        }

        private void BuildSourceShapeRules()
        {
            // Sine, Square and Triangle each get a separate rule with the same AC-not-supported
            // message; since the shape holds one value, at most one of the three can fail for a
            // node, and Dc is never rejected here.
            RuleFor(node => node).Custom((node, context) =>
            {
                var instrument = node.DeviceMetadata.FirstOrDefault()?.Device as ISource;
                if (instrument == null)
                {
                    return;
                }

                if (node.InstrumentSourceShape == SourceShape.Sine && instrument.IsAcSupported == false)
                {
                    var failure = new ValidationFailure(nameof(node.InstrumentSourceShape), DiscreteElectricalSourceLoopNodeValidatorResources.SourceShape_AcNotSupported);
                    context.AddFailure(failure);
                }
            });

            RuleFor(node => node).Custom((node, context) =>
            {
                var instrument = node.DeviceMetadata.FirstOrDefault()?.Device as ISource;
                if (instrument == null)
                {
                    return;
                }

                if (node.InstrumentSourceShape == SourceShape.Square && instrument.IsAcSupported == false)
                {
                    var failure = new ValidationFailure(nameof(node.InstrumentSourceShape), DiscreteElectricalSourceLoopNodeValidatorResources.SourceShape_AcNotSupported);
                    context.AddFailure(failure);
                }
            });

            RuleFor(node => node).Custom((node, context) =>
            {
                var instrument = node.DeviceMetadata.FirstOrDefault()?.Device as ISource;
                if (instrument == null)
                {
                    return;
                }

                if (node.InstrumentSourceShape == SourceShape.Triangle && instrument.IsAcSupported == false)
                {
                    var failure = new ValidationFailure(nameof(node.InstrumentSourceShape), DiscreteElectricalSourceLoopNodeValidatorResources.SourceShape_AcNotSupported);
                    context.AddFailure(failure);
                }
            });
        }

        private void BuildLoopParameterRules()
        {
            // With a Dc shape only an amplitude sweep is allowed among the three parameters
            // handled here; frequency and offset sweeps are rejected, each with its own message.
            RuleFor(node => node.LoopParameter).NotEqual(SourceSweepParameter.Frequency).When(node => node.InstrumentSourceShape == SourceShape.Dc).WithMessage(
                DiscreteElectricalSourceLoopNodeValidatorResources.LoopParameter_FrequencyNotSupportedForDc);

            RuleFor(node => node.LoopParameter).NotEqual(SourceSweepParameter.Offset).When(node => node.InstrumentSourceShape == SourceShape.Dc).WithMessage(
                DiscreteElectricalSourceLoopNodeValidatorResources.LoopParameter_OffsetNotSupportedForDc);

            // Whichever parameter is swept must have both a start and an end, and the message
            // names it through its description; values for parameters that are not swept stay
            // optional.
            RuleFor(node => node.AmplitudeStartingValueInSourceModeUnits).NotNull().When(node => node.LoopParameter == SourceSweepParameter.Amplitude)
                .WithMessage(string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.Start_MustHaveValueFmt, SourceSweepParameter.Amplitude.GetDescription()));

            RuleFor(node => node.AmplitudeEndingValueInSourceModeUnits).NotNull().When(node => node.LoopParameter == SourceSweepParameter.Amplitude)
                .WithMessage(string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.End_MustHaveValueFmt, SourceSweepParameter.Amplitude.GetDescription()));

            RuleFor(node => node.FrequencyStartingValueInHertz).NotNull().When(node => node.LoopParameter == SourceSweepParameter.Frequency)
                .WithMessage(string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.Start_MustHaveValueFmt, SourceSweepParameter.Frequency.GetDescription()));

            RuleFor(node => node.FrequencyEndingValueInHertz).NotNull().When(node => node.LoopParameter == SourceSweepParameter.Frequency)
                .WithMessage(string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.End_MustHaveValueFmt, SourceSweepParameter.Frequency.GetDescription()));

            RuleFor(node => node.OffsetStartingValueInSourceModeUnits).NotNull().When(node => node.LoopParameter == SourceSweepParameter.Offset)
                .WithMessage(string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.Start_MustHaveValueFmt, SourceSweepParameter.Offset.GetDescription()));

            RuleFor(node => node.OffsetEndingValueInSourceModeUnits).NotNull().When(node => node.LoopParameter == SourceSweepParameter.Offset)
                .WithMessage(string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.End_MustHaveValueFmt, SourceSweepParameter.Offset.GetDescription()));
        }

        private void BuildNumberOfPointsRules()
        {
            // Checks the point count against the swept range, choosing the start and end by
            // LoopParameter; this rule has no condition, so it runs for every node.
            RuleFor(node => node).Custom((node, context) =>
            {
                double? startingValue;
                double? endingValue;

                switch (node.LoopParameter)
                {
                    case SourceSweepParameter.Amplitude:
                        startingValue = node.AmplitudeStartingValueInSourceModeUnits;
                        endingValue = node.AmplitudeEndingValueInSourceModeUnits;
                        break;
                    case SourceSweepParameter.Frequency:
                        startingValue = node.FrequencyStartingValueInHertz;
                        endingValue = node.FrequencyEndingValueInHertz;
                        break;
                    case SourceSweepParameter.Offset:
                        startingValue = node.OffsetStartingValueInSourceModeUnits;
                        endingValue = node.OffsetEndingValueInSourceModeUnits;
                        break;
                    default:
                        // Any LoopParameter outside the three cases throws out of validation
                        // instead of becoming a failure, even when no sweep values are set.
                        throw new ArgumentOutOfRangeException();
                }

                // starting value and ending value must have a value to validate number of points
                // if they are not specified, skip validation
                // leave required field validation to property validation on property page
                if (startingValue.HasValue && endingValue.HasValue)
                {
                    // Once both ends are known, a missing point count is reported and the rule
                    // stops there.
                    if (!node.LoopNumberOfPoints.HasValue)
                    {
                        var failure = new ValidationFailure(nameof(node.LoopNumberOfPoints), DiscreteElectricalSourceLoopNodeValidatorResources.LoopNumberOfPoints_MustBeNumeric);
                        context.AddFailure(failure);

                        return;
                    }

                    // Equal endpoints describe a single point, so the count must be exactly 1; for
                    // example, start 5 and end 5 with 3 points fails with MustEqualOne.
                    if (MathHelper.AreEqual(startingValue.Value, endingValue.Value, NumberOfSignificantDigits))
                    {
                        if (node.LoopNumberOfPoints != 1)
                        {
                            var failure = new ValidationFailure(nameof(node.LoopNumberOfPoints), DiscreteElectricalSourceLoopNodeValidatorResources.LoopNumberOfPoints_MustEqualOne);
                            context.AddFailure(failure);
                            return;
                        }
                    }
                    else
                    {
                        // Distinct endpoints need between 2 and 100000 points inclusive; for
                        // example, 0 to 10 with 1 point fails with TooSmall, and 200000 points
                        // fails with TooBig. The two checks cannot both fire.
                        if (node.LoopNumberOfPoints < 2)
                        {
                            var failure = new ValidationFailure(nameof(node.LoopNumberOfPoints), DiscreteElectricalSourceLoopNodeValidatorResources.LoopNumberOfPoints_TooSmall);
                            context.AddFailure(failure);
                        }

                        if (node.LoopNumberOfPoints > 100000)
                        {
                            var failure = new ValidationFailure(nameof(node.LoopNumberOfPoints), DiscreteElectricalSourceLoopNodeValidatorResources.LoopNumberOfPoints_TooBig);
                            context.AddFailure(failure);
                        }
                    }
                }
            });
        }

        private void BuildLogarithmicSpacingRules()
        {
            // Logarithmic spacing needs non-zero endpoints of one sign; other spacings, and nodes
            // with no device entry, skip the rule.
            RuleFor(node => node).Custom((node, context) =>
            {
                if (node.LoopSpacing != SourceSweepSpacing.Logarithmic)
                {
                    return;
                }

                // Only the presence of a first entry matters here; its Device is not inspected.
                var instrument = node.DeviceMetadata.FirstOrDefault();
                if (instrument == null)
                {
                    return;
                }

                // Amplitude and Offset run the same zero check followed by a sign check; Frequency
                // passes untouched and an unknown parameter throws.
                switch (node.LoopParameter)
                {
                    case SourceSweepParameter.Amplitude:
                    {
                        // starting value and ending value must have a value to validate for zero error
                        // if they are not specified, skip zero check
                        // leave required field validation to property validation on property page

                        if (node.AmplitudeStartingValueInSourceModeUnits.HasValue)
                        {
                            // A zero start adds two failures, one on the start value and one on
                            // LoopSpacing, so the error shows on both fields; a zero end does the
                            // same, so two zero ends give four failures.
                            if (MathHelper.AreEqual(node.AmplitudeStartingValueInSourceModeUnits.Value, 0, NumberOfSignificantDigits))
                            {
                                var failure = new ValidationFailure(nameof(node.AmplitudeStartingValueInSourceModeUnits), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.AmplitudeStartingValueInSourceModeUnits_ZeroWithLogSpacing));
                                context.AddFailure(failure);

                                failure = new ValidationFailure(nameof(node.LoopSpacing), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.LoopSpacing_ZeroWithLogSpacing));
                                context.AddFailure(failure);
                            }
                        }

                        if (node.AmplitudeEndingValueInSourceModeUnits.HasValue)
                        {
                            if (MathHelper.AreEqual(node.AmplitudeEndingValueInSourceModeUnits.Value, 0, NumberOfSignificantDigits))
                            {
                                var failure = new ValidationFailure(nameof(node.AmplitudeEndingValueInSourceModeUnits), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.AmplitudeEndingValueInSourceModeUnits_ZeroWithLogSpacing));
                                context.AddFailure(failure);

                                failure = new ValidationFailure(nameof(node.LoopSpacing), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.LoopSpacing_ZeroWithLogSpacing));
                                context.AddFailure(failure);
                            }
                        }

                        // If either endpoint equals zero the rule ends here, so a zero endpoint
                        // never also produces the sign-mismatch failures, which Math.Sign(0) would
                        // otherwise trigger.
                        if (MathHelper.AreEqual(node.AmplitudeStartingValueInSourceModeUnits, 0, NumberOfSignificantDigits) ||
                            MathHelper.AreEqual(node.AmplitudeEndingValueInSourceModeUnits, 0, NumberOfSignificantDigits))
                        {
                            return;
                        }

                        // starting value and ending value must have a value to validate sign
                        // if they are not specified, skip sign check
                        // leave required field validation to property validation on property page

                        if (!node.AmplitudeStartingValueInSourceModeUnits.HasValue || !node.AmplitudeEndingValueInSourceModeUnits.HasValue)
                        {
                            // A missing start or end leaves nothing to compare, so the sign check
                            // is skipped while the required-value rules report the gap.
                            break;
                        }

                        var start = node.AmplitudeStartingValueInSourceModeUnits.Value;
                        var end = node.AmplitudeEndingValueInSourceModeUnits.Value;

                        // Same sign passes, e.g. -1 to -100 or 1 to 100; start -1 and end 10 give
                        // Math.Sign values -1 and 1, so control falls through to the failures
                        // below.
                        if (Math.Sign(start) == Math.Sign(end))
                        {
                            break;
                        }

                        {
                            // A sign mismatch flags the start, the end and LoopSpacing: three
                            // failures in all.
                            var failure = new ValidationFailure(nameof(node.AmplitudeStartingValueInSourceModeUnits), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.AmplitudeStartingValueInSourceModeUnits_InvalidSignWithLogSpacing));
                            context.AddFailure(failure);

                            failure = new ValidationFailure(nameof(node.AmplitudeEndingValueInSourceModeUnits), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.AmplitudeEndingValueInSourceModeUnits_InvalidSignWithLogSpacing));
                            context.AddFailure(failure);

                            failure = new ValidationFailure(nameof(node.LoopSpacing), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.LoopSpacing_SignMismatchLogarithmicSpacing));
                            context.AddFailure(failure);
                        }

                        break;
                    }

                    // Same sequence as the Amplitude case, applied to the offset values and their
                    // own messages.
                    case SourceSweepParameter.Offset:
                    {
                        // starting value and ending value must have a value to validate for zero error
                        // if they are not specified, skip zero check
                        // leave required field validation to property validation on property page

                        if (node.OffsetStartingValueInSourceModeUnits.HasValue)
                        {
                            if (MathHelper.AreEqual(node.OffsetStartingValueInSourceModeUnits.Value, 0, NumberOfSignificantDigits))
                            {
                                var failure = new ValidationFailure(nameof(node.OffsetStartingValueInSourceModeUnits), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.OffsetStartingValueInSourceModeUnits_ZeroWithLogSpacing));
                                context.AddFailure(failure);

                                failure = new ValidationFailure(nameof(node.LoopSpacing), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.LoopSpacing_ZeroWithLogSpacing));
                                context.AddFailure(failure);
                            }
                        }

                        if (node.OffsetEndingValueInSourceModeUnits.HasValue)
                        {
                            if (MathHelper.AreEqual(node.OffsetEndingValueInSourceModeUnits.Value, 0, NumberOfSignificantDigits))
                            {
                                var failure = new ValidationFailure(nameof(node.OffsetEndingValueInSourceModeUnits), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.OffsetEndingValueInSourceModeUnits_ZeroWithLogSpacing));
                                context.AddFailure(failure);

                                failure = new ValidationFailure(nameof(node.LoopSpacing), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.LoopSpacing_ZeroWithLogSpacing));
                                context.AddFailure(failure);
                            }
                        }

                        if (MathHelper.AreEqual(node.OffsetStartingValueInSourceModeUnits, 0, NumberOfSignificantDigits) ||
                            MathHelper.AreEqual(node.OffsetEndingValueInSourceModeUnits, 0, NumberOfSignificantDigits))
                        {
                            return;
                        }

                        // starting value and ending value must have a value to validate sign
                        // if they are not specified, skip sign check
                        // leave required field validation to property validation on property page

                        if (!node.OffsetStartingValueInSourceModeUnits.HasValue || !node.OffsetEndingValueInSourceModeUnits.HasValue)
                        {
                            break;
                        }

                        var start = node.OffsetStartingValueInSourceModeUnits.Value;
                        var end = node.OffsetEndingValueInSourceModeUnits.Value;

                        if (Math.Sign(start) == Math.Sign(end))
                        {
                            break;
                        }

                        {
                            var failure = new ValidationFailure(nameof(node.OffsetStartingValueInSourceModeUnits), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.OffsetStartingValueInSourceModeUnits_InvalidSignWithLogSpacing));
                            context.AddFailure(failure);

                            failure = new ValidationFailure(nameof(node.OffsetEndingValueInSourceModeUnits), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.OffsetEndingValueInSourceModeUnits_InvalidSignWithLogSpacing));
                            context.AddFailure(failure);

                            failure = new ValidationFailure(nameof(node.LoopSpacing), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.LoopSpacing_SignMismatchLogarithmicSpacing));
                            context.AddFailure(failure);
                        }

                        break;
                    }

                    case SourceSweepParameter.Frequency:
                        // frequency can be zero
                        break;

                    default:
                        // Reached only for a LoopParameter outside the three cases; the exception
                        // escapes validation rather than becoming a failure.
                        throw new ArgumentOutOfRangeException();
                }
            });
        }

        private void BuildInverseParameterSpacingRules()
        {
            // Inverse-parameter spacing needs strictly positive endpoints; like the logarithmic
            // rule, it returns for other spacings or when there is no first device entry.
            RuleFor(node => node).Custom((node, context) =>
            {
                if (node.LoopSpacing != SourceSweepSpacing.InverseParameter)
                {
                    return;
                }

                var instrument = node.DeviceMetadata.FirstOrDefault();
                if (instrument == null)
                {
                    return;
                }

                switch (node.LoopParameter)
                {
                    case SourceSweepParameter.Amplitude:
                    {
                        // starting value and ending value must have a value to validate for zero or negative error
                        // if they are not specified, skip zero or negative check
                        // leave required field validation to property validation on property page

                        if (node.AmplitudeStartingValueInSourceModeUnits.HasValue)
                        {
                            // Zero and negative values both fail, e.g. 0 or -2; each bad endpoint
                            // adds a failure on itself and one on LoopSpacing, so two bad
                            // endpoints give four failures, and each endpoint is checked on its
                            // own when present.
                            if (MathHelper.LessThanOrEqual(node.AmplitudeStartingValueInSourceModeUnits.Value, 0))
                            {
                                var failure = new ValidationFailure(nameof(node.AmplitudeStartingValueInSourceModeUnits), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.AmplitudeStartingValueInSourceModeUnits_NegativeOrZeroWithInverseParameterSpacing));
                                context.AddFailure(failure);

                                failure = new ValidationFailure(nameof(node.LoopSpacing), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.LoopSpacing_NegativeOrZeroWithInverseParameterSpacing));
                                context.AddFailure(failure);
                            }
                        }

                        // Same check for the end, written as one condition; a missing end is
                        // skipped.
                        if (node.AmplitudeEndingValueInSourceModeUnits.HasValue && MathHelper.LessThanOrEqual(node.AmplitudeEndingValueInSourceModeUnits.Value, 0))
                        {
                            var failure = new ValidationFailure(nameof(node.AmplitudeEndingValueInSourceModeUnits), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.AmplitudeEndingValueInSourceModeUnits_NegativeOrZeroWithInverseParameterSpacing));
                            context.AddFailure(failure);

                            failure = new ValidationFailure(nameof(node.LoopSpacing), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.LoopSpacing_NegativeOrZeroWithInverseParameterSpacing));
                            context.AddFailure(failure);
                        }

                        break;
                    }

                    // Offset follows the same rules as amplitude, with its own messages.
                    case SourceSweepParameter.Offset:
                    {
                        // starting value and ending value must have a value to validate for zero or negative error
                        // if they are not specified, skip zero or negative check
                        // leave required field validation to property validation on property page

                        if (node.OffsetStartingValueInSourceModeUnits.HasValue)
                        {
                            if (MathHelper.LessThanOrEqual(node.OffsetStartingValueInSourceModeUnits.Value, 0))
                            {
                                var failure = new ValidationFailure(nameof(node.OffsetStartingValueInSourceModeUnits), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.OffsetStartingValueInSourceModeUnits_NegativeOrZeroWithInverseParameterSpacing));
                                context.AddFailure(failure);

                                failure = new ValidationFailure(nameof(node.LoopSpacing), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.LoopSpacing_NegativeOrZeroWithInverseParameterSpacing));
                                context.AddFailure(failure);
                            }
                        }

                        if (node.OffsetEndingValueInSourceModeUnits.HasValue && MathHelper.LessThanOrEqual(node.OffsetEndingValueInSourceModeUnits.Value, 0))
                        {
                            var failure = new ValidationFailure(nameof(node.OffsetEndingValueInSourceModeUnits), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.OffsetEndingValueInSourceModeUnits_NegativeOrZeroWithInverseParameterSpacing));
                            context.AddFailure(failure);

                            failure = new ValidationFailure(nameof(node.LoopSpacing), string.Format(DiscreteElectricalSourceLoopNodeValidatorResources.LoopSpacing_NegativeOrZeroWithInverseParameterSpacing));
                            context.AddFailure(failure);
                        }

                        break;
                    }

                    case SourceSweepParameter.Frequency:
                        // frequency can be zero
                        break;

                    default:
                        // Reached only for a LoopParameter outside the three cases, and throws
                        // rather than adding a failure.
                        throw new ArgumentOutOfRangeException();
                }
            });
        }

        private void BuildOtherRules()
        {
            // A LoopName of 30 characters passes; 31 fails.
            RuleFor(n => n.LoopName).Must(s => s.Length <= 30).WithMessage(DiscreteElectricalSourceLoopNodeValidatorResources.LoopName_TooLong);

            // Only enforced while the cutoff is switched on; then it must be present and strictly
            // above zero, so a null or 0 cutoff fails with the same single message.
            RuleFor(n => n.AmplitudeMeasureCutoffLimit).Must(limit => limit.HasValue && limit.Value > 0).When(n => n.UseAmplitudeMeasureCutoffLimit)
                .WithMessage(DiscreteElectricalSourceLoopNodeValidatorResources.AmplitudeMeasureCutoffLimit_MustBeGreaterThanZero);
        }

        private void ValidateAmplitudeAndFrequencyLimits(DiscreteElectricalSourceLoopNode node, ValidationContext<DiscreteElectricalSourceLoopNode> context)
        {
            UpdateInstrumentLimits(node);

            ValidateAmplitudeLimit(node.AmplitudeStartingValueInSourceModeUnits, nameof(node.AmplitudeStartingValueInSourceModeUnits), @"Amplitude starting value", context);

            if (node.LoopParameter != SourceSweepParameter.Amplitude)
            {
                return;
            }

            ValidateAmplitudeLimit(node.AmplitudeEndingValueInSourceModeUnits, nameof(node.AmplitudeEndingValueInSourceModeUnits), @"Amplitude ending value", context);
        }

        private void ValidateFrequencyAndFrequencyLimits(DiscreteElectricalSourceLoopNode node, ValidationContext<DiscreteElectricalSourceLoopNode> context)
        {
            UpdateInstrumentLimits(node);

            ValidateFrequencyLimit(node.FrequencyStartingValueInHertz, nameof(node.FrequencyStartingValueInHertz), @"Frequency starting value", context);

            if (node.LoopParameter != SourceSweepParameter.Frequency)
            {
                return;
            }

            ValidateFrequencyLimit(node.FrequencyEndingValueInHertz, nameof(node.FrequencyEndingValueInHertz), @"Frequency ending value", context);
        }

        /// <summary>
        /// Rereads limits only when the selected instrument's name or the source mode differs from
        /// the cached pair; validating the same node twice reads the instrument once, while
        /// switching from Voltage to Current rereads so the amplitude limit follows MaxCurrent.
        /// </summary>
        private void UpdateInstrumentLimits(DiscreteElectricalSourceLoopNode node)
        {
            if (node.SelectedInstrument?.Name == selectedInstrument && node.InstrumentSourceMode == sourceMode)
            {
                return;
            }

            // Limits are cleared before anything is read, so a skipped or failed read leaves null
            // instead of a value from the previous instrument.
            amplitudeLimit = null;
            frequencyMinLimit = null;
            frequencyMaxLimit = null;

            // The name is stored before the ISource test, so a selection that is not a source is
            // cached too, and later calls with the same name and mode return early with null
            // limits.
            selectedInstrument = node.SelectedInstrument?.Name;

            var instrument = node.SelectedInstrument?.Device as ISource;
            if (instrument == null)
            {
                return;
            }

            sourceMode = node.InstrumentSourceMode;

            try
            {
                // The limit is the absolute maximum current in Current mode and the absolute
                // maximum voltage in any other mode; a throwing getter leaves it null, which
                // disables the amplitude limit check.
                amplitudeLimit = Math.Abs(node.InstrumentSourceMode == SourceMode.Current ? instrument.MaxCurrent : instrument.MaxVoltage);
            }
            catch (Exception)
            {
                // ignored
            }

            try
            {
                // Each frequency bound is read in its own try, so a source that throws for one
                // bound still supplies the other.
                frequencyMaxLimit = instrument.MaxFrequency;
            }
            catch (Exception)
            {
                // ignored
            }

            try
            {
                frequencyMinLimit = instrument.MinFrequency;
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Compares magnitude against a symmetric range: with a limit of 10, both -10 and 10 pass
        /// and -10.5 fails; nothing is reported when either the value or the limit is missing.
        /// </summary>
        private void ValidateAmplitudeLimit(double? nodeValue, string propertyName, string propertyDescription, ValidationContext<DiscreteElectricalSourceLoopNode> context)
        {
            if (!nodeValue.HasValue || !amplitudeLimit.HasValue)
            {
                return;
            }

            if (Math.Abs(nodeValue.Value) <= amplitudeLimit.Value)
            {
                return;
            }

            var limit = FormatHelper(amplitudeLimit.Value, 3);

            // The unit is V only in Voltage mode and A otherwise, taken from the cached sourceMode
            // that UpdateInstrumentLimits sets when it reads a source.
            var message = $"{propertyDescription} must be in the range of ±{limit}{(this.sourceMode == SourceMode.Voltage ? "V" : "A")}";

            var failure = new ValidationFailure(propertyName, message);
            context.AddFailure(failure);
        }

        private void ValidateFrequencyLimit(double? nodeValue, string propertyName, string propertyDescription, ValidationContext<DiscreteElectricalSourceLoopNode> context)
        {
            // Without a known maximum there is no check at all, even when a minimum is known.
            if (!nodeValue.HasValue || !frequencyMaxLimit.HasValue)
            {
                return;
            }

            // Passes only at or below the maximum and above the lower bound: with a known minimum
            // the value must be at least that minimum, otherwise strictly above 0. For example,
            // with a max of 1e6 and no min, 0 fails, 500 passes and 2e6 fails.
            if (nodeValue.Value <= frequencyMaxLimit.Value)
            {
                if (frequencyMinLimit.HasValue && MathHelper.LessThanOrEqual(frequencyMinLimit.Value, nodeValue.Value) ||
                    !frequencyMinLimit.HasValue && nodeValue.Value > 0)
                {
                    return;
                }
            }

            // The minimum is printed as a raw number while the maximum goes through FormatHelper
            // with 2 significant digits; the message states both bounds whichever one was broken.
            var min = frequencyMinLimit.HasValue ? $"greater than or equal to {frequencyMinLimit.Value}" : "greater than 0";
            var max = FormatHelper(frequencyMaxLimit.Value, 2);

            var message = $"{propertyDescription} must be {min} and less than or equal to {max}Hz";

            var failure = new ValidationFailure(propertyName, message);
            context.AddFailure(failure);
        }

    }
}
