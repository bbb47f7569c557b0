/*
 * Validates a DC electrical measurement node: the constructor registers four FluentValidation
 * rules covering instrument availability, the selected instrument, the measurement choice and the
 * settle timeout.
 */
namespace PrisaDex.Models.Validators
{
    using System;
    using System.Linq;
    using FluentValidation;
    using PrisaDex.Enums;
    using PrisaDex.MCSPlatform.Resources;
    using MCSPlatformCommon.Models;

    public sealed class DCElectricalMeasurementNodeValidator : AbstractValidator<DCElectricalMeasurementNode>
    {
        public DCElectricalMeasurementNodeValidator()
        {
            this.BuildRules();
        }

        private void BuildRules()
        {
            this.RuleFor(n => n.DeviceMetadata.Count).Must(count => (count > 0)).WithMessage(McsPlatformResources.Instrument_NotSelected);
            // Skipped when no instrument is selected or the metadata list is empty, so an empty
            // list reports only the not-selected message.
            this.RuleFor(n => n.SelectedInstrument).Must(selected => !selected.Invalid).When(node => (node.SelectedInstrument != null && node.DeviceMetadata.Count > 0)).WithMessage(McsPlatformResources.Instrument_NotPresent);
            // Rejects integers cast to the enum type that match no defined member.
            this.RuleFor(n => n.MeterValueChoice).IsInEnum().WithMessage("A measurement value must be selected.");
            // Both bounds are inclusive, so 0 and 6000 pass while 6001 fails.
            this.RuleFor(n => n.SettleTimeout).InclusiveBetween(0, 6000).WithMessage("Settle timeout must be between 0 and 6000 seconds.");
        }
    }
}
