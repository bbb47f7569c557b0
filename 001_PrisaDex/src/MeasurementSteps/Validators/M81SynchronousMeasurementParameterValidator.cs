/*
 * Checks one synchronous measurement parameter: its mnemonic must be in the list that matches its
 * channel kind, and its caption must be at most 60 characters. A channel counts as a source when
 * its name starts with "S"; any other channel is checked against the measure list.
 */
using System.Collections.Generic;
using FluentValidation;
using PrisaDex.MeasurementSteps.Models;

namespace PrisaDex.MeasurementSteps.Validators;

/// <summary>Validates all required data in a <see cref="M81SynchronousMeasurementParameter"/>.</summary>
public class M81SynchronousMeasurementParameterValidator : AbstractValidator<M81SynchronousMeasurementParameter>
{
    public M81SynchronousMeasurementParameterValidator()
    {
        BuildRules();
    }

    private List<string> SourceMnemonics => new List<string>
        { "SAM",
          "SOF",
          "SFR",
          "SRA",
          "SVL",
          "SIL"
        };
    private List<string> MeasureMnemonics => new List<string>
        {
            "MDC",
            "MRM",
            "MPP",
            "MNP",
            "MPT",
            "MX",
            "MY",
            "MRA",
            "MOV",
            "MSE",
            "MUN",
            "MRF",
            "RTI",
            "MR",
            "MTH"
        };

    private void BuildRules()
    {
        // All three When conditions must hold, so a parameter with a null channel, a null
        // mnemonic, or the mnemonic "RTI" skips this rule. For example, channel "S1" with "MDC"
        // fails.
        RuleFor(param => param)
            .Must(param => SourceMnemonics.Contains(param.Mnemonic))
            .When(param => param.Channel != null && param.Mnemonic != null)
            .When(param => ChannelIsSource(param.Channel))
            .When(param => param.Mnemonic != "RTI")
            .WithMessage(param => $"Source channel \"{param.Channel}\" does not support the selected data source \"{M81DataItems.LookupFriendlyName(param.Mnemonic)}\"");
        RuleFor(param => param)
            .Must(param => MeasureMnemonics.Contains(param.Mnemonic))
            .When(param => param.Channel != null && param.Mnemonic != null)
            .When(param => !ChannelIsSource(param.Channel))
            .When(param => param.Mnemonic != "RTI")
            .WithMessage(param => $"Measure channel \"{param.Channel}\" does not support the selected data source \"{M81DataItems.LookupFriendlyName(param.Mnemonic)}\"");
        // A null caption passes, and a 61-character caption fails.
        RuleFor(param => param.Caption).Must(c => c == null || c.Length <= 60)
            .WithMessage("Captions should be 60 characters or less");
    }

    /// <summary>
    /// The match is case-sensitive, so a lowercase "s1" is treated as a measure channel.
    /// </summary>
    private bool ChannelIsSource(string channel)
    {
        return channel.StartsWith("S");
    }
}
