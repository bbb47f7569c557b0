/*
 * Checks a synchronous measurement node before it is used. The node needs at least one device
 * metadata entry, a selected instrument that is not flagged invalid, and between 1 and 25 fetch
 * items.
 */
using FluentValidation;
using PrisaDex.MCSPlatform.Resources;

namespace PrisaDex.MeasurementSteps.Validators;

/// <summary>Validates all required data in a <see cref="M81SynchronousMeasurementNode"/>.</summary>
public class M81SynchronousMeasurementNodeValidator : AbstractValidator<M81SynchronousMeasurementNode>
{
    public M81SynchronousMeasurementNodeValidator()
    {
        BuildRules();
    }

    private void BuildRules()
    {
        RuleFor(n => n.DeviceMetadata.Count)
            .Must(count => count > 0)
            .WithMessage(McsPlatformResources.Instrument_NotSelected);
        // The invalid check is skipped when no instrument is selected or the metadata list is
        // empty, so an empty list reports only the not-selected message.
        RuleFor(n => n.SelectedInstrument)
            .Must((selected) => !selected.Invalid)
            .When(node => node.SelectedInstrument != null && node.DeviceMetadata.Count > 0)
            .WithMessage(McsPlatformResources.Instrument_NotPresent);
        RuleFor(node => node.FetchItems).NotEmpty().WithMessage("At least one parameter must be added.");
        RuleFor(node => node.FetchItems)
            .Must(fi => fi.Count <= 25)
            .WithMessage(string.Format("No more than {0} parameters can be added.", 25));
    }
}
