/*
 * Checks M81 measure-module settings with two rules. A custom rule requires the chosen measure
 * module to be hosted by the M81 device in the first device-metadata entry. A range rule limits
 * the averaging time. The constructor registers the device rule first, so its failure is listed
 * before the range failure when both apply.
 */
using System.Linq;
using FluentValidation;
using FluentValidation.Results;
using PrisaDex.MeasurementSteps.Enums;
using PrisaDex.MeasurementSteps.Models;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.MeasurementSteps.Validators
{
    public class M81MeasureModuleSettingsValidator : AbstractValidator<M81MeasureModuleSettings>
    {
        public M81MeasureModuleSettingsValidator()
        {
            BuildDeviceRules();
            BuildRules();
        }

        /// <summary>
        /// Adds a failure under SelectedMeasureDevice only when every guard passes: the metadata is
        /// non-empty, its first entry is a host driver, stream mode is selected, the measure device
        /// is a hosted driver, and that device's HostDriver differs from the host. Otherwise the
        /// rule stays silent.
        /// </summary>
        private static void MeasureModuleMustUseSelectedHostDeviceRule(M81MeasureModuleSettings model, ValidationContext<M81MeasureModuleSettings> context)
        {
            if (model.DeviceMetadata?.Count == 0)
            {
                return;
            }

            var m81Driver = model.DeviceMetadata?.FirstOrDefault()?.Device as HostDriverBase;

            if (m81Driver == null)
            {
                return;
            }

            if (model.StreamModeSelected == false)
            {
                return;
            }

            var measureDevice = model.SelectedMeasureDevice?.Device;
            var measureDriver = measureDevice as HostedDriverBase;

            if (measureDriver == null)
            {
                return;
            }

            if (measureDriver.HostDriver.Equals(m81Driver))
            {
                return;
            }

            var fv = new ValidationFailure($"SelectedMeasureDevice", $"The selected measure module: {measureDevice.Name}, must be connected to the selected M81 device: {m81Driver.Name}.");
            context.AddFailure(fv);
        }

        private void BuildDeviceRules()
        {
            RuleFor(model => model).Custom(MeasureModuleMustUseSelectedHostDeviceRule);
        }

        private void BuildRules()
        {
            // Both When conditions must hold, so the range applies only to non-swept
            // measurement-stream steps. For example, 0.005 NPLC fails, while 0.01 and 600 pass
            // because both bounds are inclusive.
            RuleFor(model => model ).Must(model => model.AveragingTimeInNplc >= 0.01 && model.AveragingTimeInNplc <= 600.0)
                .When(model => model.SweepStreamStepMode == SweepStreamStepMode.MeasurementStream).When(model => !model.SweptMeasurementSelected).WithName(model => nameof(model.AveragingTimeInNplc))
                .WithMessage(model => model.SelectedMeasureDeviceName + ": Averaging time per sample must be between 0.01 and 600 NPLCs.");
        }

        }

}
