/*
 * Checks an M81 source-module settings model with FluentValidation. The constructor registers four
 * groups of rules: the sweep module must be hosted by the chosen M81 device, sweep point counts
 * must agree with the start and end values, and logarithmic or inverse-parameter spacing must have
 * allowed endpoints. Every rule targets the whole model, so each rule reads several properties
 * together and decides for itself whether it applies. All of them are gated on SweepModeSelected
 * plus group-specific flags, so a model outside those cases passes untouched. Failures name the
 * offending property, and every message except the host-device one starts with the selected sweep
 * device's name.
 */
using System;
using System.Linq;
using FluentValidation;
using PrisaDex.MLInfrastructure;
using PrisaDex.MeasurementSteps.Enums;
using PrisaDex.MeasurementSteps.Models;
using PrisaDex.Sources;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;

namespace PrisaDex.MeasurementSteps.Validators
{
    /// <summary>
    /// Holds no state beyond its registered rules. By default, FluentValidation runs the rules in
    /// registration order and keeps running later rules after an earlier one fails, so one model
    /// can collect failures from several groups at once.
    /// </summary>
    public class M81SourceModuleSettingsValidator : AbstractValidator<M81SourceModuleSettings>
    {
        #region Fields

        /// <summary>
        /// Precision passed to MathHelper.AreEqual in the logarithmic zero checks. The sweep-point
        /// rules call AreEqual without it, so they use whatever default MathHelper applies.
        /// </summary>
        private const int NumberOfSignificantDigits = 16;

        #endregion

        /// <summary>
        /// The call order only sets the order in which failures appear in the result. No group
        /// reads another group's outcome.
        /// </summary>
        public M81SourceModuleSettingsValidator()
        {
            BuildDeviceRules();
            BuildSweepRules();
            BuildLogarithmicSpacingRules();
            BuildInverseParameterRules();
        }

        /// <summary>
        /// Adds at most one failure, and only when a sweep is selected and the chosen module is
        /// hosted by a driver other than the first device in DeviceMetadata. Every other case
        /// returns silently.
        /// </summary>
        private static void SourceModuleMustUseSelectedHostDeviceRule(
            M81SourceModuleSettings model,
            ValidationContext<M81SourceModuleSettings> context)
        {
            // If selected device passed device metadata validation without errors, this model will always have a device using the device metadata property.
            if (model.DeviceMetadata?.Count == 0)
            {
                // Only an empty list exits here. With a null list the comparison is false and
                // execution falls through, but FirstOrDefault is then skipped by ?. and yields
                // null, so the next check exits instead.
                return;
            }

            // Only the first metadata entry is considered. A null device or one that isn't a
            // HostDriverBase skips the rule.
            if (model.DeviceMetadata?.FirstOrDefault()?.Device is not HostDriverBase selectedM81Device)
            {
                return;
            }

            // Without a sweep selected there is no source module to match against the host.
            if (!model.SweepModeSelected)
            {
                return;
            }

            var selectedSourceModule = model.SelectedSweepDevice?.Device;

            // A null selection, or a module type that is not hosted by another driver, is not
            // checked.
            if (selectedSourceModule is not HostedDriverBase hostedDriver)
            {
                return;
            }

            // The match depends on how the host driver type defines Equals.
            if (hostedDriver.HostDriver.Equals(selectedM81Device))
            {
                return;
            }

            // The failure is attached to SelectedSweepDevice, so it is reported against the module
            // choice rather than the host device.
            var failure = new FluentValidation.Results.ValidationFailure(nameof(M81SourceModuleSettings.SelectedSweepDevice),
                $"The selected source module: {selectedSourceModule.Name}, must be connected to the selected M81 device: {selectedM81Device.Name}.");

            context.AddFailure(failure);
        }

        private void BuildDeviceRules()
        {
            // Custom hands over the whole model and the context, which lets one rule read the
            // metadata and the selected device together and choose the property name of its
            // failure.
            RuleFor(model => model).Custom(SourceModuleMustUseSelectedHostDeviceRule);
        }

        /// <summary>
        /// Each chained When adds a condition, and the Must runs only when all of them hold. Per
        /// source mode, two rules together enforce that the endpoints are equal exactly when there
        /// is one point, checked in both directions.
        /// </summary>
        private void BuildSweepRules()
        {
            // Example: voltage start 2.0, end 2.0 and 5 points fails here. Start 0.0, end 2.0 and
            // 1 point passes here but fails the next rule.
            RuleFor(model => model).Must(model =>
                {
                    return model.SweepPoints == 1;
                })
                .When(model => MathHelper.AreEqual(model.VoltageSweepStart, model.VoltageSweepEnd))
                .When(model => model.SweepDeviceSelected)
                .When(model => model.SweepMode == SweepMode.Sweep)
                .When(model => model.SourceMode == SourceMode.Voltage)
                .When(model => model.SweepModeSelected)
                .WithName(model => nameof(M81SourceModuleSettings.SweepPoints))
                .WithMessage(model => $"{model.SelectedSweepDeviceName}: When start = end, number of points must equal 1");

            // This is the converse of the previous rule. It is gated on SweepPoints == 1 instead
            // of on equal endpoints, so a single-point sweep must have matching endpoints.
            RuleFor(model => model).Must(model =>
                {
                    return MathHelper.AreEqual(model.VoltageSweepStart, model.VoltageSweepEnd);
                })
                .When(model => model.SweepDeviceSelected)
                .When(model => model.SweepMode == SweepMode.Sweep)
                .When(model => model.SweepPoints == 1)
                .When(model => model.SourceMode == SourceMode.Voltage)
                .When(model => model.SweepModeSelected)
                .WithName(nameof(M81SourceModuleSettings.SweepPoints))
                .WithMessage(model => $"{model.SelectedSweepDeviceName}: When number of points equals 1, start must equal end");

            // Current-mode copies of the two voltage rules, reading CurrentSweepStart and
            // CurrentSweepEnd instead.
            RuleFor(model => model).Must(model =>
                {
                    return model.SweepPoints == 1;
                })
                .When(model => MathHelper.AreEqual(model.CurrentSweepStart, model.CurrentSweepEnd))
                .When(model => model.SweepDeviceSelected)
                .When(model => model.SweepMode == SweepMode.Sweep)
                .When(model => model.SourceMode == SourceMode.Current)
                .When(model => model.SweepModeSelected)
                .WithName(nameof(M81SourceModuleSettings.SweepPoints))
                .WithMessage(linearSweepSettings => $"{linearSweepSettings.SelectedSweepDeviceName}: When start = end, number of points must equal 1");

            RuleFor(model => model).Must(model =>
                {
                    return MathHelper.AreEqual(model.CurrentSweepStart, model.CurrentSweepEnd);
                })
                .When(model => model.SweepDeviceSelected)
                .When(model => model.SweepMode == SweepMode.Sweep)
                .When(model => model.SweepPoints == 1)
                .When(model => model.SourceMode == SourceMode.Current)
                .When(model => model.SweepModeSelected)
                .WithName(nameof(M81SourceModuleSettings.SweepPoints))
                .WithMessage(model => $"{model.SelectedSweepDeviceName}: When number of points equals 1, start must equal end");

            // The range check applies only when the endpoints differ, because with equal endpoints
            // the earlier rules already require exactly 1 point. Example: current start 0, end
            // 1e-3 and 0 points fails here. One point passes here but fails the converse rule
            // above. Unlike the other sweep rules, the two range rules set no WithName.
            RuleFor(model => model).Must(model =>
                {
                    return model.SweepPoints >= 1 && model.SweepPoints <= 10000000;
                })
                .When(model => !MathHelper.AreEqual(model.CurrentSweepStart, model.CurrentSweepEnd))
                .When(model => model.SweepDeviceSelected)
                .When(model => model.SweepMode == SweepMode.Sweep)
                .When(model => model.SourceMode == SourceMode.Current)
                .When(model => model.SweepModeSelected)
                .WithMessage(linearSweepSettings => $"{linearSweepSettings.SelectedSweepDeviceName}: Number of points must be between 1 and 10,000,000");

            // Voltage counterpart of the range check above.
            RuleFor(model => model).Must(model =>
                {
                    return model.SweepPoints >= 1 && model.SweepPoints <= 10000000;
                })
                .When(model => !MathHelper.AreEqual(model.VoltageSweepStart, model.VoltageSweepEnd))
                .When(model => model.SweepDeviceSelected)
                .When(model => model.SweepMode == SweepMode.Sweep)
                .When(model => model.SourceMode == SourceMode.Voltage)
                .When(model => model.SweepModeSelected)
                .WithMessage(model => $"{model.SelectedSweepDeviceName}: Number of points must be between 1 and 10,000,000");

            // Applies to either source mode. When SweepDeviceSelected is true but
            // SelectedSweepDevice or its Device is null, the pattern match is false and this rule
            // fails.
            RuleFor(model => model)
                .Must(model => model.SelectedSweepDevice?.Device is IM81SourceSweepApi)
                .When(model => model.SweepDeviceSelected)
                .When(model => model.SweepMode == PrisaDex.MeasurementSteps.Enums.SweepMode.Sweep)
                .When(model => model.SweepModeSelected)
                .WithName(nameof(M81SourceModuleSettings.SweepMode))
                .WithMessage(model => $"{model.SelectedSweepDeviceName}: The selected source module does not support parameter sweeps.");
        }

        /// <summary>
        /// Rejects zero endpoints and endpoints of opposite sign. Unlike the sweep-point rules, it
        /// does not look at SweepMode or SweepDeviceSelected.
        /// </summary>
        private void BuildLogarithmicSpacingRules()
        {
            RuleFor(model => model).Custom((M81SourceModuleSettings model, ValidationContext<M81SourceModuleSettings> context) =>
            {
                // Every later check depends on the spacing, so any other spacing ends the lambda
                // here.
                if (model.SweepSpacing != SourceSweepSpacing.Logarithmic)
                {
                    return;
                }

                // This gates on the device object being present, not on the SweepDeviceSelected
                // flag that the sweep rules use.
                if (model.SelectedSweepDevice == null)
                {
                    return;
                }

                if (!model.SweepModeSelected)
                {
                    return;
                }

                switch (model.SourceMode)
                {
                    case SourceMode.Voltage:
                        // Each zero endpoint gets its own failure, and either one also adds a
                        // single shared SweepSpacing failure. So start 0 with end 0 yields three
                        // failures, and start 0 with end 5 yields two.
                        if (MathHelper.AreEqual(model.VoltageSweepStart, 0.0, NumberOfSignificantDigits))
                        {
                            var failure = new FluentValidation.Results.ValidationFailure(
                                nameof(model.VoltageSweepStart),
                                $"{model.SelectedSweepDeviceName}: {string.Format(MeasurementStepResources.SweepStartingValue_ZeroWithLogSpacing)}");

                            context.AddFailure(failure);
                        }

                        if (MathHelper.AreEqual(model.VoltageSweepEnd, 0.0, NumberOfSignificantDigits))
                        {
                            var failure = new FluentValidation.Results.ValidationFailure(
                                nameof(model.VoltageSweepEnd),
                                $"{model.SelectedSweepDeviceName}: {string.Format(MeasurementStepResources.SweepEndingValue_ZeroWithLogSpacing)}");

                            context.AddFailure(failure);
                        }

                        if (MathHelper.AreEqual(model.VoltageSweepStart, 0.0, NumberOfSignificantDigits) ||
                            MathHelper.AreEqual(model.VoltageSweepEnd, 0.0, NumberOfSignificantDigits))
                        {
                            var failure = new FluentValidation.Results.ValidationFailure(
                                nameof(model.SweepSpacing),
                                $"{model.SelectedSweepDeviceName}: {string.Format(MeasurementStepResources.SweepSpacing_ZeroWithLogSpacing)}");

                            context.AddFailure(failure);
                        }

                        // We cannot have a log sweep across zero, so no further checks are necessary if zero is attempted.
                        if (MathHelper.AreEqual(model.VoltageSweepStart, 0.0, NumberOfSignificantDigits) ||
                            MathHelper.AreEqual(model.VoltageSweepEnd, 0.0, NumberOfSignificantDigits))
                        {
                            // This return leaves the whole Custom lambda, not just the switch.
                            // That is harmless here because nothing follows the switch.
                            return;
                        }

                        // Math.Sign gives -1, 0 or 1. Start -1.0 with end 2.0 gives -1 and 1,
                        // adding failures on start, end and SweepSpacing. Start -3.0 with end -0.5
                        // share a sign and pass.
                        if (Math.Sign(model.VoltageSweepStart) != Math.Sign(model.VoltageSweepEnd))
                        {
                            var failure = new FluentValidation.Results.ValidationFailure(
                                nameof(model.VoltageSweepStart),
                                $"{model.SelectedSweepDeviceName}: {string.Format(MeasurementStepResources.SweepStartingValue_InvalidSignWithLogSpacing)}");

                            context.AddFailure(failure);

                            failure = new FluentValidation.Results.ValidationFailure(
                                nameof(model.VoltageSweepEnd),
                                $"{model.SelectedSweepDeviceName}: {string.Format(MeasurementStepResources.SweepEndingValue_InvalidSignWithLogSpacing)}");

                            context.AddFailure(failure);

                            failure = new FluentValidation.Results.ValidationFailure(
                                nameof(model.SweepSpacing),
                                $"{model.SelectedSweepDeviceName}: {string.Format(MeasurementStepResources.SweepSpacing_SignMismatchWithLogSpacing)}");

                            context.AddFailure(failure);
                        }
                        break;
                    // Same sequence as the voltage case, including the early return on zero,
                    // applied to the current endpoints.
                    case SourceMode.Current:
                        if (MathHelper.AreEqual(model.CurrentSweepStart, 0.0, NumberOfSignificantDigits))
                        {
                            var failure = new FluentValidation.Results.ValidationFailure(
                                nameof(model.CurrentSweepStart),
                                $"{model.SelectedSweepDeviceName}: {string.Format(MeasurementStepResources.SweepStartingValue_ZeroWithLogSpacing)}");

                            context.AddFailure(failure);
                        }

                        if (MathHelper.AreEqual(model.CurrentSweepEnd, 0.0, NumberOfSignificantDigits))
                        {
                            var failure = new FluentValidation.Results.ValidationFailure(
                                nameof(model.CurrentSweepEnd),
                                $"{model.SelectedSweepDeviceName}: {string.Format(MeasurementStepResources.SweepEndingValue_ZeroWithLogSpacing)}");

                            context.AddFailure(failure);
                        }

                        if (MathHelper.AreEqual(model.CurrentSweepStart, 0.0, NumberOfSignificantDigits) ||
                            MathHelper.AreEqual(model.CurrentSweepEnd, 0.0, NumberOfSignificantDigits))
                        {
                            var failure = new FluentValidation.Results.ValidationFailure(
                                nameof(model.SweepSpacing),
                                $"{model.SelectedSweepDeviceName}: {string.Format(MeasurementStepResources.SweepSpacing_ZeroWithLogSpacing)}");

                            context.AddFailure(failure);
                        }

                        // We cannot have a log sweep across zero, so no further checks are necessary if zero is attempted.
                        if (MathHelper.AreEqual(model.CurrentSweepStart, 0.0, NumberOfSignificantDigits) ||
                            MathHelper.AreEqual(model.CurrentSweepEnd, 0.0, NumberOfSignificantDigits))
                        {
                            return;
                        }

                        if (Math.Sign(model.CurrentSweepStart) != Math.Sign(model.CurrentSweepEnd))
                        {
                            var failure = new FluentValidation.Results.ValidationFailure(
                                nameof(model.CurrentSweepStart),
                                $"{model.SelectedSweepDeviceName}: {string.Format(MeasurementStepResources.SweepStartingValue_InvalidSignWithLogSpacing)}");

                            context.AddFailure(failure);

                            failure = new FluentValidation.Results.ValidationFailure(
                                nameof(model.CurrentSweepEnd),
                                $"{model.SelectedSweepDeviceName}: {string.Format(MeasurementStepResources.SweepEndingValue_InvalidSignWithLogSpacing)}");

                            context.AddFailure(failure);

                            failure = new FluentValidation.Results.ValidationFailure(
                                nameof(model.SweepSpacing),
                                $"{model.SelectedSweepDeviceName}: {string.Format(MeasurementStepResources.SweepSpacing_SignMismatchWithLogSpacing)}");

                            context.AddFailure(failure);
                        }
                        break;
                    default:
                        // A SourceMode other than Voltage or Current throws from inside validation
                        // instead of being reported as a failure.
                        throw new ArgumentOutOfRangeException();
                }
            });
        }

        /// <summary>
        /// Requires both endpoints of the active source mode to be strictly positive. No separate
        /// sign check is needed, because two positive values cannot differ in sign.
        /// </summary>
        private void BuildInverseParameterRules()
        {
            RuleFor(model => model).Custom((M81SourceModuleSettings model, ValidationContext<M81SourceModuleSettings> context) =>
            {
                // Like the logarithmic rule, this rule ignores SweepMode and SweepDeviceSelected
                // and relies only on spacing, device presence and SweepModeSelected.
                if (model.SweepSpacing != SourceSweepSpacing.InverseParameter)
                {
                    return;
                }

                if (model.SelectedSweepDevice == null)
                {
                    return;
                }

                if (!model.SweepModeSelected)
                {
                    return;
                }

                switch (model.SourceMode)
                {
                    case SourceMode.Voltage:
                        // LessThanOrEqual is called without a precision argument, unlike the
                        // logarithmic zero checks. Example: start 0.5 and end -1.0 trip only the
                        // end check and the SweepSpacing check, giving two failures.
                        if (MathHelper.LessThanOrEqual(model.VoltageSweepStart, 0.0))
                        {
                            var failure = new FluentValidation.Results.ValidationFailure(nameof(model.VoltageSweepStart), $"{model.SelectedSweepDeviceName}: {string.Format(MeasurementStepResources.SweepStartingValue_NegativeOrZeroWithInverseParameterSpacing)}");
                            context.AddFailure(failure);
                        }

                        if (MathHelper.LessThanOrEqual(model.VoltageSweepEnd, 0.0))
                        {
                            var failure = new FluentValidation.Results.ValidationFailure(nameof(model.VoltageSweepEnd), $"{model.SelectedSweepDeviceName}: {string.Format(MeasurementStepResources.SweepEndingValue_NegativeOrZeroWithInverseParameterSpacing)}");
                            context.AddFailure(failure);
                        }

                        // Exactly one SweepSpacing failure is added, however many endpoints
                        // failed.
                        if (MathHelper.LessThanOrEqual(model.VoltageSweepStart, 0.0) || MathHelper.LessThanOrEqual(model.VoltageSweepEnd, 0.0))
                        {
                            var failure = new FluentValidation.Results.ValidationFailure(
                                nameof(model.SweepSpacing),
                                $"{model.SelectedSweepDeviceName}: {string.Format(MeasurementStepResources.SweepSpacing_NegativeOrZeroWithInverseParameterSpacing)}");

                            context.AddFailure(failure);
                        }
                        break;
                    // Current-mode copy of the voltage checks, reading CurrentSweepStart and
                    // CurrentSweepEnd.
                    case SourceMode.Current:
                        if (MathHelper.LessThanOrEqual(model.CurrentSweepStart, 0.0))
                        {
                            var failure = new FluentValidation.Results.ValidationFailure(nameof(model.CurrentSweepStart), $"{model.SelectedSweepDeviceName}: {string.Format(MeasurementStepResources.SweepStartingValue_NegativeOrZeroWithInverseParameterSpacing)}");
                            context.AddFailure(failure);
                        }

                        if (MathHelper.LessThanOrEqual(model.CurrentSweepEnd, 0.0))
                        {
                            var failure = new FluentValidation.Results.ValidationFailure(nameof(model.CurrentSweepEnd), $"{model.SelectedSweepDeviceName}: {string.Format(MeasurementStepResources.SweepEndingValue_NegativeOrZeroWithInverseParameterSpacing)}");
                            context.AddFailure(failure);
                        }

                        if (MathHelper.LessThanOrEqual(model.CurrentSweepStart, 0.0) || MathHelper.LessThanOrEqual(model.CurrentSweepEnd, 0.0))
                        {
                            var failure = new FluentValidation.Results.ValidationFailure(
                                nameof(model.SweepSpacing),
                                $"{model.SelectedSweepDeviceName}: {string.Format(MeasurementStepResources.SweepSpacing_NegativeOrZeroWithInverseParameterSpacing)}");

                            context.AddFailure(failure);
                        }
                        break;
                    default:
                        // As in the logarithmic rule, an unexpected SourceMode throws rather than
                        // adding a failure.
                        throw new ArgumentOutOfRangeException();
                }
            });
        }
    }
}
