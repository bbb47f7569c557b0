/*
 * Settings for a source-measure module hosted on a mainframe. The source channel is the selected
 * channel name, and the optional measure channel is derived from it by replacing "Source" with
 * "Measure". Changing whether the measure channel is used triggers a sibling check, which counts
 * sibling settings on the same host that use either channel and sets two duplicate flags that the
 * validator turns into errors. The copy constructor and deserialization both rebuild the validator
 * and the channel dictionary, and the full host name lists both channels in short form.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using FluentValidation.Results;
using Ivi.Visa;
using MCSPlatformCommon.Settings;

namespace PrisaDex;

[DataContract(Namespace = "")]
public sealed class M81SourceMeasureUnitHostedSettings : M81HostedSettings
{
    private Dictionary<string, int> measureChannels;
    private M81SourceMeasureUnitHostedSettingsValidator validator;
    private bool measureChannelEnabled;
    private bool hasMeasureChannelDuplicates;

    public M81SourceMeasureUnitHostedSettings()
    {
        // The validator is created before MeasureChannelEnabled is set, because that setter runs
        // ValidateModel.
        validator = new M81SourceMeasureUnitHostedSettingsValidator();
        ModuleType = ModuleType.Source;
        MeasureChannelEnabled = true;
        measureChannels = new Dictionary<string, int>();
    }

    public M81SourceMeasureUnitHostedSettings(M81SourceMeasureUnitHostedSettings source) : base(source)
    {
        validator = new M81SourceMeasureUnitHostedSettingsValidator();
        MeasureChannelEnabled = source.MeasureChannelEnabled;
        // A fresh dictionary is filled with the source's entries, so later edits to either
        // instance stay separate.
        measureChannels = new Dictionary<string, int>();

        foreach (var kv in source.measureChannels)
            measureChannels.Add(kv.Key, kv.Value);
    }

    public override string ConnectionString => string.Empty;

    /// <summary>
    /// Example: "Source 2" gives "Measure 2". Every occurrence of "Source" is replaced, and a null
    /// channel name throws.
    /// </summary>
    public string SelectedMeasureChannelName => SelectedChannelName.Replace("Source", "Measure");

    [DataMember]
    public bool MeasureChannelEnabled
    {
        get => measureChannelEnabled;
        set
        {
            // The result of SetProperty gates the sibling re-check and the validation that follows
            // it.
            if (SetProperty(ref measureChannelEnabled, value, nameof(MeasureChannelEnabled)))
            {
                CheckAllSiblingsForConflicts();
                ValidateModel();
            }
        }
    }

    public bool HasMeasureChannelDuplicates
    {
        get => hasMeasureChannelDuplicates;
        set
        {
            if (SetProperty(ref hasMeasureChannelDuplicates, value, nameof(HasMeasureChannelDuplicates)))
                ValidateModel();
        }
    }

    public override string SettingsViewName => "M81SourceMeasureUnitHostedSettingsView";

    public override string FullHostName => GetFullHostName();

    public override void ConfigureSession(IMessageBasedSession session)
    {
        throw new System.NotImplementedException();
    }

    public override InterfaceSettings Copy()
    {
        return new M81SourceMeasureUnitHostedSettings(this);
    }

    public override bool Equals(object other)
    {
        // Combines the base comparison with the measure-channel flag and the derived measure name.
        // The cast throws if other passes the base check but is another type.
        return base.Equals(other) && Equals((M81SourceMeasureUnitHostedSettings)other);
    }

    public override int GetHashCode()
    {
        // The hash uses only base state, which stays consistent because objects equal here must
        // already be equal under base.Equals.
        return base.GetHashCode();
    }

    protected override ValidationResult Validate()
    {
        // Falls back to an empty result while the validator is null.
        return validator?.Validate(this) ?? new ValidationResult();
    }

    protected override void CheckForSiblingConflicts()
    {
        // With no sibling list, both duplicate flags are cleared.
        if (Siblings == null)
        {
            HasDuplicates = false;
            HasMeasureChannelDuplicates = false;
            return;
        }

        var duplicateSourceCount = 0;
        var duplicateMeasureCount = 0;
        foreach (var sibling in Siblings)
        {
            var (sourceConflict, measureConflict) = HasConflicts(sibling);

            if (sourceConflict)
                duplicateSourceCount++;

            if (measureConflict)
                duplicateMeasureCount++;
        }

        // The threshold is more than one. An instance compared with itself yields a source match,
        // plus a measure match when enabled, so a self entry alone never sets either flag.
        HasDuplicates = duplicateSourceCount > 1;
        HasMeasureChannelDuplicates = duplicateMeasureCount > 1;
    }

    protected override bool HasSiblingConflicts(M81HostedSettings other)
    {
        var (sourceConflict, measureConflict) = HasConflicts(other);
        return sourceConflict || measureConflict;
    }

    private (bool sourceConflict, bool measureConflict) HasConflicts(HostedSettings other)
    {
        // Settings on a different host never conflict.
        if (other.HostDeviceName != HostDeviceName)
            return (false, false);

        var sourceConflict = false;
        var measureConflict = false;

        if (other is M81HostedSettings hardwareHostedSettings)
        {
            if (hardwareHostedSettings.SelectedChannelName == SelectedChannelName)
                sourceConflict = true;

            // Any hosted module on this module's measure channel is a measure conflict. Example:
            // another module on "Measure 2" clashes with ours on "Source 2" while our measure
            // channel is enabled.
            if (MeasureChannelEnabled && hardwareHostedSettings.SelectedChannelName == SelectedMeasureChannelName)
                measureConflict = true;
        }

        // A source-measure sibling is also M81HostedSettings, so it passes through both checks.
        if (other is M81SourceMeasureUnitHostedSettings m81SmuHostedSettings)
        {
            // Both measure channels must be enabled and their derived names must match: "Source 1"
            // on each side gives "Measure 1".
            if (m81SmuHostedSettings.MeasureChannelEnabled &&
                MeasureChannelEnabled &&
                m81SmuHostedSettings.SelectedMeasureChannelName == SelectedMeasureChannelName)
                measureConflict = true;
        }

        return (sourceConflict, measureConflict);
    }

    /// <summary>
    /// Loading runs no constructor, so the validator and the channel list are made here.
    /// </summary>
    [OnDeserializing]
    private void OnDeserializing(StreamingContext context)
    {
        validator = new M81SourceMeasureUnitHostedSettingsValidator();
        measureChannels = new Dictionary<string, int>();
    }

    private bool Equals(M81SourceMeasureUnitHostedSettings other)
    {
        if (other == null)
            return false;

        if (ReferenceEquals(this, other))
            return true;

        return MeasureChannelEnabled == other.MeasureChannelEnabled &&
               SelectedMeasureChannelName == other.SelectedMeasureChannelName;
    }

    private string GetFullHostName()
    {
        var nameBuilder = new StringBuilder();
        // Example: host "HOST", channel "Source 1" and measure enabled give "HOST:S1, M1".
        nameBuilder.Append(HostDeviceName + ":");
        nameBuilder.Append(SelectedChannelName.Replace("Source ", "S"));

        if (MeasureChannelEnabled)
            nameBuilder.Append(", " + SelectedMeasureChannelName.Replace("Measure ", "M"));

        return nameBuilder.ToString();
    }
}
