using FluentValidation;
using PrisaDex.MCSPlatform.Resources;

namespace PrisaDex.MeasurementSteps.Validators;

/// <summary>Validates all required data in a <see cref="M81ConfigurationNodeBase"/>.</summary>
public sealed class M81ConfigurationNodeValidator : AbstractValidator<M81ConfigurationNodeBase>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="M81ConfigurationNodeValidator"/> class.
    /// </summary>
    public M81ConfigurationNodeValidator()
    {
        BuildRules();
    }

    private void BuildRules()
    {
        // With no device metadata this reports "not selected" and the presence check below does
        // not run.
        RuleFor(n => n.DeviceMetadata.Count)
            .Must(count => count > 0)
            .WithMessage(McsPlatformResources.Instrument_NotSelected);
        // Fails only when a selection exists, metadata is present, and the instrument is flagged
        // Invalid; a null selection passes.
        RuleFor(n => n.SelectedInstrument)
            .Must((selected) => !selected.Invalid)
            .When(node => node.SelectedInstrument != null && node.DeviceMetadata.Count > 0)
            .WithMessage(McsPlatformResources.Instrument_NotPresent);
    }
}
