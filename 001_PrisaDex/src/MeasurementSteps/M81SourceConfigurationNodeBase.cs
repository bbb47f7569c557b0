namespace PrisaDex.MeasurementSteps
{
    using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
    using PrisaDex.Sources;
    using MCSPlatformCommon.Drivers;
    using MCSPlatformCommon.Settings;
    using System;
    using System.Text;

    /// <summary>
    /// Base model of a measurement step block that controls an M81 instrument's <see cref="Source"/> modules.
    /// </summary>
    /// <remarks>
    /// Inherits from <see cref="M81ConfigurationNodeBase"/>.
    /// </remarks>
    [System.Runtime.Serialization.DataContract(Namespace = "")]
    public abstract class M81SourceConfigurationNodeBase : M81ConfigurationNodeBase
    {
        /// <summary>
        /// Gets the source settings from a child class of <see cref="M81SourceSettingsBase"/>.
        /// </summary>
        protected abstract M81SourceSettingsBase SourceSettings { get; }

        /// <summary>
        /// Safely gets the current <see cref="M81SourceDriver.SelectedChannelName"/>; returns <see cref="string.Empty"/> if null.
        /// </summary>
        protected string SelectedInstrumentSourceChannelName => ((M81HostedSettings)((M81SourceDriverBase)SelectedInstrument?.Device)?.Settings?.CurrentInterfaceSettings)?.SelectedChannelName ?? string.Empty;

        /// <inheritdoc/>
        /// <remarks>
        /// Setter also updates the host device name of the source settings' current interface.
        /// </remarks>
        protected override string HostName
        {
            get => base.HostName;
            set
            {
                // The name is copied into the hosted settings of the current interface, so the
                // settings keep pointing at the same host device as the node.
                base.HostName = value;
                ((HostedSettings)SourceSettings.GetInterfaceSettings(SourceSettings.CurrentInterface)).HostDeviceName = value;
            }
        }

        /// <inheritdoc/>
        protected override void BuildScriptApplySettings(StringBuilder subRoutines, ushort currentIndent)
        {
            // Append common source settings.

            StringBuilder sb = subRoutines;

            // Each setting below is appended only when its Apply flag is set, so a step that
            // leaves a flag cleared keeps whatever value the instrument already holds.
            string line;

            if (SourceSettings.ApplyShape)
            {
                // Enum values go out as "EnumType.Member" text, so the enum member names must
                // match the names the script side recognises.
                line = $"{InstrumentName}.{nameof(M81SourceDriverBase.Shape)} = {nameof(SourceShape)}.{SourceSettings.Shape}";

                sb.Append(line.Indent(currentIndent));
            }

            if (SourceSettings.ApplyAcValueMode)
            {
                line = $"{InstrumentName}.{nameof(M81SourceDriverBase.AcValueMode)} = {nameof(AcValueMode)}.{SourceSettings.AcValueMode}";

                sb.Append(line.Indent(currentIndent));
            }

            if (SourceSettings.ApplyFrequency)
            {
                // Numbers are formatted with the invariant culture so the script always gets a '.'
                // decimal separator, whatever the machine's locale.
                line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceDriverBase.Frequency)} = {SourceSettings.Frequency}");

                sb.Append(line.Indent(currentIndent));
            }

            if (SourceSettings.ApplySyncEnabled)
            {
                // Booleans go through ToVb so the script receives its own boolean literal rather
                // than the C# "True"/"False" text.
                line = $"{InstrumentName}.{nameof(M81SourceDriverBase.SyncEnabled)} = {SourceSettings.SyncEnabled.ToVb()}";

                sb.Append(line.Indent(currentIndent));
            }

            if (SourceSettings.ApplySyncSource)
            {
                line = $"{InstrumentName}.{nameof(M81SourceDriverBase.SyncSource)} = {nameof(SourceChannel)}.{SourceSettings.SyncSource}";

                sb.Append(line.Indent(currentIndent));
            }

            if (SourceSettings.ApplySyncPhaseShift)
            {
                line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceDriverBase.SyncPhaseShift)} = {SourceSettings.SyncPhaseShift}");

                sb.Append(line.Indent(currentIndent));
            }

            if (SourceSettings.ApplyDuty)
            {
                line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceDriverBase.Duty)} = {SourceSettings.Duty}");

                sb.Append(line.Indent(currentIndent));
            }
        }

        /// <summary>
        /// Appends VB script for a custom enable source script.
        /// </summary>
        /// <param name="subRoutines">The <see cref="StringBuilder"/> containing the script to build, return, and clear.</param>
        /// <param name="currentIndent">The current indentation to use when building the script configuration section.</param>
        /// <param name="dcOffsetName">The <see cref="ISource.DcOffset"/> string name.</param>
        /// <param name="amplitudeName">The <see cref="ISource.Amplitude"/> string name.</param>
        protected virtual void BuildScriptEnableSource(StringBuilder subRoutines, ushort currentIndent, string dcOffsetName, string amplitudeName)
        {
            // Append common M81 source settings.

            string line;

            // The property names come in as arguments, so a derived node can point the offset and
            // amplitude at its own voltage or current members while keeping this order.
            if (SourceSettings.ApplyDcOffset)
            {
                line = FormattableString.Invariant($"{InstrumentName}.{dcOffsetName} = {SourceSettings.DcOffset}");

                subRoutines.Append(line.Indent(currentIndent));
            }

            if (SourceSettings.ApplyAmplitude)
            {
                line = FormattableString.Invariant($"{InstrumentName}.{amplitudeName} = {SourceSettings.Amplitude}");

                subRoutines.Append(line.Indent(currentIndent));
            }

            // The output is enabled only after the offset and amplitude lines, so it turns on with
            // the new levels already written.
            if (SourceSettings.ApplyOutputEnabled)
            {
                line = $"{InstrumentName}.{nameof(M81SourceDriverBase.OutputEnabled)} = {SourceSettings.OutputEnabled.ToVb()}";

                subRoutines.Append(line.Indent(currentIndent));
            }
        }

        /// <summary>
        /// Appends VB script for applying the output and protection limits.
        /// </summary>
        /// <param name="subRoutines">The <see cref="StringBuilder"/> containing the script to build, return, and clear.</param>
        /// <param name="currentIndent">The current indentation to use when building the script configuration section.</param>
        protected virtual void BuildScriptApplyOutputLimits(StringBuilder subRoutines, ushort currentIndent)
        {
            // Append common M81 source settings.

            string line;

            // The limit property names come from the settings class, not the driver, so they must
            // match the property names the script exposes on the instrument.
            if (SourceSettings.ApplyOutputLimitHigh)
            {
                line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceSettingsBase.OutputLimitHigh)} = {SourceSettings.OutputLimitHigh}");

                subRoutines.Append(line.Indent(currentIndent));
            }

            if (SourceSettings.ApplyOutputLimitLow)
            {
                line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceSettingsBase.OutputLimitLow)} = {SourceSettings.OutputLimitLow}");

                subRoutines.Append(line.Indent(currentIndent));
            }

            if (SourceSettings.ApplyProtectionLimitHigh)
            {
                line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceSettingsBase.ProtectionLimitHigh)} = {SourceSettings.ProtectionLimitHigh}");

                subRoutines.Append(line.Indent(currentIndent));
            }

            if (SourceSettings.ApplyProtectionLimitLow)
            {
                line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceSettingsBase.ProtectionLimitLow)} = {SourceSettings.ProtectionLimitLow}");

                subRoutines.Append(line.Indent(currentIndent));
            }
        }
    }
}
