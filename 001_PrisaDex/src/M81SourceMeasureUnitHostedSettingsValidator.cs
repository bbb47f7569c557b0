/*
 * Validation rules for source-measure settings: the shared hosted-settings rules, a non-blank
 * module name or a non-blank channel depending on whether the module is referenced by name, and
 * duplicate-channel errors. The duplicate rules never compare channels themselves; they only
 * report the flags that the settings set during sibling checks.
 */
using FluentValidation;
using FluentValidation.Results;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure;

namespace PrisaDex;

public class M81SourceMeasureUnitHostedSettingsValidator : FluentValidator<M81SourceMeasureUnitHostedSettings>
{
    public const string DuplicateSourceChannelMessage = "Another module is using this source channel.";
    public const string DuplicateMeasureChannelMessage = "Another module is using this measure channel.";

    public M81SourceMeasureUnitHostedSettingsValidator()
    {
        Include(new HostedSettingsValidator());

        // The module name must be filled when referencing by name; otherwise the channel must be.
        RuleFor(hs => hs.ModuleName)
            .NotEmpty()
            .When(hs => hs.IsReferencedByModuleName)
            .WithMessage("The module name must not be blank.");

        RuleFor(hs => hs.SelectedChannelName)
            .NotEmpty()
            .When(hs => !hs.IsReferencedByModuleName)
            .WithMessage("The channel must not be blank.");

        RuleFor(hs => hs.SelectedChannelName)
            .Custom((channelName, context) =>
            {
                // The error appears only while the precomputed flag is set, and it is attached to
                // the source channel property.
                if (!context.InstanceToValidate.HasDuplicates)
                    return;

                var error = new ValidationFailure(nameof(M81HostedSettings.SelectedChannelName), DuplicateSourceChannelMessage);
                context.AddFailure(error);
            })
            .When(hs => !hs.IsReferencedByModuleName);

        // Both When conditions must hold: name referencing is off and the measure channel is
        // enabled.
        RuleFor(hs => hs.SelectedMeasureChannelName)
            .Custom((channelName, context) =>
            {
                if (!context.InstanceToValidate.HasMeasureChannelDuplicates)
                    return;

                var error = new ValidationFailure(nameof(M81SourceMeasureUnitHostedSettings.SelectedMeasureChannelName), DuplicateMeasureChannelMessage);
                context.AddFailure(error);
            })
            .When(hs => !hs.IsReferencedByModuleName)
            .When(hs => hs.MeasureChannelEnabled);
    }
}
