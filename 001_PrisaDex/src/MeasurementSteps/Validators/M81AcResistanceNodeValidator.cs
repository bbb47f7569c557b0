/*
 * Validates an M81 AC resistance step. It requires both a measure module and a source module to be
 * chosen, and requires the two to sit on the same host instrument. The null checks and the host
 * comparison are kept apart: the host helper passes whenever either selection is missing or is not
 * a hosted driver, so a missing module produces only the "must be selected" message. All rules are
 * registered once, in the constructor.
 */
using FluentValidation;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.MeasurementSteps.Validators
{
    public class M81AcResistanceNodeValidator : FluentValidator<M81AcResistanceNode>
    {
        public M81AcResistanceNodeValidator()
        {
            BuildInstrumentRules();
        }

        /// <summary>
        /// Returns false only when both modules are hosted drivers whose host names differ. The
        /// comparison is ordinal and case-sensitive, so hosts named "M81-A" and "m81-a" count as
        /// different.
        /// </summary>
        private static bool HostsAreSame(MCSPlatformCommon.Models.DeviceInfo measureModule, MCSPlatformCommon.Models.DeviceInfo sourceModule)
        {
            if (measureModule is null || sourceModule is null)
                return true;

            if (!(measureModule.Device is HostedDriverBase m81MeasureModule) || !(sourceModule.Device is HostedDriverBase m81SourceModule))
                return true;

            var measureHost = m81MeasureModule.HostDriver;
            var sourceHost = m81SourceModule.HostDriver;

            return measureHost.Name.Equals(sourceHost.Name);
        }

        private void BuildInstrumentRules()
        {
            RuleFor(node => node)
                .Must(node => node.SelectedMeasureModule is object)
                .WithName(nameof(M81AcResistanceNode.SelectedMeasureModule))
                .WithMessage("An M81 measure module must be selected.");

            RuleFor(node => node)
                .Must(node => node.SelectedSourceModule is object)
                .WithName(nameof(M81AcResistanceNode.SelectedSourceModule))
                .WithMessage("An M81 resistance source must be selected.");

            // The same host check is registered twice, once under each property name, so a
            // mismatch is reported against both the measure selection and the source selection.
            RuleFor(node => node)
                .Must(node => HostsAreSame(node.SelectedMeasureModule, node.SelectedSourceModule))
                .WithName(nameof(M81AcResistanceNode.SelectedMeasureModule))
                .WithMessage("The selected measure module must be attached to the same host M81 as the source module.");

            RuleFor(node => node)
                .Must(node => HostsAreSame(node.SelectedMeasureModule, node.SelectedSourceModule))
                .WithName(nameof(M81AcResistanceNode.SelectedSourceModule))
                .WithMessage("The selected source module must be attached to the same host M81 as the measure module.");
        }
    }
}
