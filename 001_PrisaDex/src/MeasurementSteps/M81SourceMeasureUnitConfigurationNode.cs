/*
 * Builds the VB script lines that configure an M81 source measure unit for one measurement step.
 * The constructor creates the settings object, registers it as a child model and, whenever the
 * selected instrument changes, refreshes the valid sync sources from that instrument's channel
 * name. Script building runs in a fixed order: the shared source settings from the base class,
 * then the source mode, then either the voltage or the current source block, then readback
 * averaging, then the measure settings, and the output-enable line last. Each optional line is
 * written only when its matching Apply flag is set, so a step can change part of the instrument
 * state and leave the rest alone. Copy and Equals both work through the settings object, which
 * holds nearly all of the node's configurable state.
 */
namespace PrisaDex.MeasurementSteps
{
    using PrisaDex.MCSPlatform.Models;
    using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
    using PrisaDex.Measures;
    using PrisaDex.MLInfrastructure;
    using PrisaDex.Sources;
    using MCSPlatformCommon.Drivers;
    using System;
    using System.Runtime.Serialization;
    using System.Text;

    /// <summary>
    /// Provides access to an M81 source measure unit instrument as part of a measurement sequence.
    /// </summary>
    /// <remarks>
    /// Inherits from <see cref="M81SourceConfigurationNodeBase"/>.
    /// </remarks>
    [DataContract(Namespace = "")]
    public sealed class M81SourceMeasureUnitConfigurationNode : M81SourceConfigurationNodeBase
    {
        /// <summary>
        /// Defines the text of the title for this <see cref="M81SourceMeasureUnitConfigurationNode"/>.
        /// </summary>
        public const string TitleText = "M81 Source Measure Unit Configuration";

        /// <summary>
        /// Backing field for <see cref="Settings"/>.
        /// </summary>
        private M81SourceMeasureUnitSettings settings;



        /// <summary>
        /// Constructs a <see cref="M81SourceMeasureUnitConfigurationNode"/>.
        /// </summary>
        public M81SourceMeasureUnitConfigurationNode()
        {
            // The settings object must exist before anything reads SourceSettings, because the
            // base class reads every shared source value through that property and would otherwise
            // dereference null.
            Settings = new M81SourceMeasureUnitSettings();

            // Registering the settings as a child model ties it to the node's child list, which
            // Copy later edits so that the list never keeps a stale settings object.
            ChildModels.Add(Settings);

            Name = TitleText;
            
            // Recomputes the allowed sync sources each time the selected instrument changes. When
            // the instrument, its device or its interface settings are missing,
            // SelectedInstrumentSourceChannelName gives an empty string rather than null.
            PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(SelectedInstrument))
                {
                    Settings.UpdateValidSyncSources(SelectedInstrumentSourceChannelName);
                }
            };
        }

        /// <summary>
        /// Gets the source measure unit settings of this <see cref="M81SourceMeasureUnitConfigurationNode"/>.
        /// </summary>
        [DataMember]
        public M81SourceMeasureUnitSettings Settings
        {
            // Returns the backing field, which is the same object SourceSettings exposes to the
            // base class.
            get => settings;

            // The setter is private, so only this class can swap the settings. The constructor and
            // Copy are the two places that do so.
            private set => settings = value;
        }

        /// <summary>
        /// Gets whether or not this <see cref="M81SourceMeasureUnitConfigurationNode"/> equals the default initialized state.
        /// </summary>
        public bool IsDefault => new M81SourceMeasureUnitSettings().Equals(Settings);

        /// <inheritdoc/>
        protected override M81SourceSettingsBase SourceSettings => settings;

        /// <inheritdoc/>
        protected override string DefaultInstrumentName => "M81Smu";

        /// <summary>
        /// Gets the driver's general measure settings.
        /// </summary>
        private M81SmuMeasureSettings MeasureSettings => Settings.GeneralMeasureSettings;

        /// <inheritdoc/>
        public override Node CopyNode()
        {
            // Returns a new instance from Copy, typed as Node, so callers that only know the base
            // type still get a deep copy.
            return Copy();
        }

        /// <inheritdoc/>
        public override bool Equals(Node model)
        {
            // When this returns false the cast below never runs. The cast throws
            // InvalidCastException unless base.Equals has already returned false for every model
            // of another type.
            if (!base.Equals(model)) return false;

            // Attempt explicit cast only if we know we're the same type.

            var other = (M81SourceMeasureUnitConfigurationNode)model;

            // Compare source settings.

            return Settings.Equals(other.Settings);
        }

        /// <summary>
        /// Allows a <see cref="M81SourceMeasureUnitConfigurationNode"/> to be equality compared with a <see cref="M81VsConfigurationNode"/>.
        /// </summary>
        public bool Equals(M81VsConfigurationNode other)
        {
            // Goes through the Node overload, so a comparison with this node type follows exactly
            // the same base-plus-settings rules.
            return Equals((Node)other);
        }

        /// <summary>
        /// Generates a deep copy of this instance.
        /// </summary>
        public M81SourceMeasureUnitConfigurationNode Copy()
        {
            // The constructor has already created default settings and added them to ChildModels.
            // Only identity and display fields are carried over at this point.
            var copy = new M81SourceMeasureUnitConfigurationNode
            {
                Id = Id,
                Pinned = Pinned,
                Name = Name,
            };

            // The default settings object must leave the child list before it is replaced.
            // Otherwise ChildModels would hold both the default object and the copied one.
            copy.ChildModels.Remove(copy.Settings);
            // Settings.Copy returns the base settings type, so the cast restores the concrete type
            // that the Settings property needs.
            copy.Settings = (M81SourceMeasureUnitSettings)Settings.Copy();
            copy.ChildModels.Add(copy.Settings);

            // Metadata is copied and then appended, so the new node's list is filled from a copy
            // rather than sharing entries with this node.
            copy.DeviceMetadata.AddRange(DeviceMetadata.Copy());

            // Validation runs only after the settings and metadata are in place, so it checks the
            // finished copy.
            copy.ValidateModel();

            return copy;
        }

        /// <inheritdoc/>
        protected override void BuildScriptApplySettings(StringBuilder subRoutines, ushort currentIndent)
        {
            // Both local functions and the rest of this method append to this same builder, so all
            // lines land in one script in the order they are built.
            StringBuilder sb = subRoutines;

            // Get base source scripting.

            base.BuildScriptApplySettings(subRoutines, currentIndent);


            // Specific M81 source measure unit settings.

            string line = $"{InstrumentName}.{nameof(Settings.SourceMode)} = {nameof(SourceMode)}.{Settings.SourceMode}";

            
            // Build VSM voltage source script.

            void BuildVoltageSourceScript()
            {
                // Voltage mode: the output limits apply to the voltage, while the protection
                // limits written below go to the driver's current protection properties.
                if (Settings.ApplyOutputLimitHigh)
                {
                    // FormattableString.Invariant formats numbers with a '.' decimal separator in
                    // every culture. A value like 1.5 therefore never becomes "1,5" in the script.
                    line = FormattableString.Invariant($"{InstrumentName}.{nameof(Settings.OutputLimitHigh)} = {Settings.OutputLimitHigh}");

                    sb.Append(line.Indent(currentIndent));
                }

                if (Settings.ApplyOutputLimitLow)
                {
                    line = FormattableString.Invariant($"{InstrumentName}.{nameof(Settings.OutputLimitLow)} = {Settings.OutputLimitLow}");

                    sb.Append(line.Indent(currentIndent));
                }

                if (Settings.ApplyProtectionLimitHigh)
                {
                    // In voltage mode the general ProtectionLimitHigh value is written to the
                    // driver's CurrentProtectionLimitHigh property.
                    line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.CurrentProtectionLimitHigh)} = {Settings.ProtectionLimitHigh}");

                    sb.Append(line.Indent(currentIndent));
                }

                if (Settings.ApplyProtectionLimitLow)
                {
                    line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.CurrentProtectionLimitLow)} = {Settings.ProtectionLimitLow}");

                    sb.Append(line.Indent(currentIndent));
                }

                // The shared DcOffset value is written to the driver's voltage-specific
                // VoltageDcOffset property.
                if (SourceSettings.ApplyDcOffset)
                {
                    line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.VoltageDcOffset)} = {SourceSettings.DcOffset}");

                    sb.Append(line.Indent(currentIndent));
                }

                // Both flags must be set for the auto-range line. If auto-range is on but
                // ApplyVoltageSourceRange is false, the else branch also fails, so no range line
                // is written at all.
                if (SourceSettings.AutoRangeEnabled && Settings.ApplyVoltageSourceRange)
                {
                    // Auto-range overrides range value; only append it.

                    line = $"{InstrumentName}.SourceAutoRangeEnabled = {SourceSettings.AutoRangeEnabled.ToVb()}";

                    sb.Append(line.Indent(currentIndent));
                }
                else if (Settings.ApplyVoltageSourceRange)
                {
                    // Otherwise, explicitly set range based on settings.

                    line = FormattableString.Invariant($"{InstrumentName}.{nameof(Settings.VoltageSourceRange)} = {Settings.VoltageSourceRange}");

                    sb.Append(line.Indent(currentIndent));
                }

                // The shared Amplitude value is sent to the voltage-specific driver property. The
                // current branch uses CurrentSourceAmplitude instead.
                if (SourceSettings.ApplyAmplitude)
                {
                    line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.VoltageAmplitude)} = {SourceSettings.Amplitude}");

                    sb.Append(line.Indent(currentIndent));
                }

                // The assignment is built in two parts, property then enum value, which gives a
                // line such as "Name.VoltageSense = VoltageSenseMode.X".
                if (Settings.ApplyVoltageSense)
                {
                    line = FormattableString.Invariant($"{InstrumentName}.{nameof(Settings.VoltageSense)} = ");

                    line += FormattableString.Invariant($"{nameof(VoltageSenseMode)}.{Settings.VoltageSense}");

                    sb.Append(line.Indent(currentIndent));
                }
            }

            // Build VSM current source script.

            void BuildCurrentSourceScript()
            {
                // Current mode starts with the compliance behaviour, before any offset, range or
                // amplitude line.
                if (Settings.ApplyDisableOnCompliance)
                {
                    line = $"{InstrumentName}.{nameof(Settings.DisableOnCompliance)} = {Settings.DisableOnCompliance}";

                    sb.Append(line.Indent(currentIndent));
                }

                // The shared ApplyDcOffset flag gates this line, but the value comes from
                // CurrentSourceDcOffset rather than the voltage DcOffset.
                if (Settings.ApplyDcOffset)
                {
                    line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.CurrentDcOffset)} = {Settings.CurrentSourceDcOffset}");

                    sb.Append(line.Indent(currentIndent));
                }

                // Exactly one range line is written: either the auto-range switch or the fixed
                // CurrentSourceRange. When auto-range is on, the fixed range value is ignored.
                if (Settings.ApplyCurrentSourceRange)
                {
                    line = Settings.CurrentSourceAutoRangeEnabled ?

                         $"{InstrumentName}.SourceAutoRangeEnabled = {Settings.CurrentSourceAutoRangeEnabled.ToVb()}"
                         : FormattableString.Invariant($"{InstrumentName}.{nameof(Settings.CurrentSourceRange)} = {Settings.CurrentSourceRange}");

                    sb.Append(line.Indent(currentIndent));
                }

                // In current mode the voltage protection limits come from their own settings,
                // separate from the general ProtectionLimitHigh and ProtectionLimitLow used in
                // voltage mode.
                if (Settings.ApplyVoltageProtectionLimitHigh)
                {
                    line = FormattableString.Invariant($"{InstrumentName}.{nameof(Settings.VoltageProtectionLimitHigh)} = {Settings.VoltageProtectionLimitHigh}");

                    sb.Append(line.Indent(currentIndent));
                }

                if (Settings.ApplyVoltageProtectionLimitLow)
                {
                    line = FormattableString.Invariant($"{InstrumentName}.{nameof(Settings.VoltageProtectionLimitLow)} = {Settings.VoltageProtectionLimitLow}");

                    sb.Append(line.Indent(currentIndent));
                }

                // The guards line is written only when its own Apply flag is set, independent of
                // the source range and protection lines above it.
                if (Settings.ApplyGuardsEnabled)
                {
                    line = $"{InstrumentName}.{nameof(Settings.GuardsEnabled)} = {Settings.GuardsEnabled}";

                    sb.Append(line.Indent(currentIndent));
                }


                // Amplitude is the last line of the current block, so the offset, range and
                // protection limits appear in the script before it.
                if (Settings.ApplyAmplitude)
                {
                    line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.CurrentAmplitude)} = {Settings.CurrentSourceAmplitude}");

                    // The indent comes from the caller, so every line in this block sits at the
                    // same level as the surrounding configuration section.
                    sb.Append(line.Indent(currentIndent));
                }
            }


            // Append the source mode before the source type specific settings.

            sb.Append(line.Indent(currentIndent));


            // Which source type are we in, voltage, or current?

            if (settings.SourceMode == SourceMode.Voltage)
            {
                // Only SourceMode.Voltage selects this branch. Every other mode value falls
                // through to the current source block.
                BuildVoltageSourceScript();
            }
            else
            {
                // Any non-voltage mode reaches here, so a new SourceMode value would silently get
                // the current source lines.
                BuildCurrentSourceScript();
            }



            // Add common settings after the source type specific settings.

            if (Settings.ApplyReadbackAveragingTime)
            {
                // Readback averaging is written after the mode-specific block, so it is set no
                // matter which branch ran.
                line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.ReadbackAveragingTime)} = {Settings.ReadbackAveragingTime}");

                sb.Append(line.Indent(currentIndent));
            }

            // The measure settings are appended after all source settings and before the
            // output-enable line.
            BuildMeasureScript(sb, currentIndent);


            // "OutputEnabled" is always the last setting to take effect.

            if (Settings.ApplyOutputEnabled)
            {
                // Because this line comes after every limit, range and measure line, the script
                // configures the instrument before it turns the output on.
                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.OutputEnabled)} = {Settings.OutputEnabled.ToVb()}";

                sb.Append(line.Indent(currentIndent));
            }
        }

        /// <summary>
        /// Appends VB script for configuring measure settings.
        /// </summary>
        /// <param name="sb">The <see cref="StringBuilder"/> containing the script to build, return, and clear.</param>
        /// <param name="currentIndent">The current indentation to use when building the script configuration section.</param>
        private void BuildMeasureScript(StringBuilder sb, ushort currentIndent)
        {
            // The measure function line is written every time, with no Apply flag, and it comes
            // before every measure setting that depends on it.
            string line;

            // Append the measure function first.

            line = $"{InstrumentName}.{nameof(Settings.MeasureFunction)} = {nameof(MeasureFunction)}.{Settings.MeasureFunction}";

            // Writing the function first means the range and sense lines further down, which are
            // chosen by MeasureFunction, follow the function they apply to.
            sb.Append(line.Indent(currentIndent));


            // Add common settings after the measure function.

            if (MeasureSettings.ApplyAveragingTime)
            {
                // Averaging time is formatted with the invariant culture, like every other numeric
                // value in these scripts.
                line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.AveragingTime)} = {MeasureSettings.AveragingTime}");

                sb.Append(line.Indent(currentIndent));
            }

            // The mode line comes before the display-mode line because the display choice below
            // depends on Mode.
            if (MeasureSettings.ApplyMode)
            {
                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureMode)} = {nameof(MeasureMode)}.{MeasureSettings.Mode}";

                sb.Append(line.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyPreferredDisplayMode)
            {
                M81MeasureDisplayMode displayMode;

                // Each mode accepts only two display modes; a preferred value that does not belong
                // to the current mode falls back to the second one listed. For example, DC mode
                // with TotalRMS preferred sends RelativeDC.
                switch (MeasureSettings.Mode)
                {
                    case MeasureMode.Dc:
                        displayMode = MeasureSettings.PreferredDisplayMode == M81MeasureDisplayMode.DC ?
                            M81MeasureDisplayMode.DC : M81MeasureDisplayMode.RelativeDC;

                        break;

                    case MeasureMode.Ac:
                        displayMode = MeasureSettings.PreferredDisplayMode == M81MeasureDisplayMode.TotalRMS ?
                            M81MeasureDisplayMode.TotalRMS : M81MeasureDisplayMode.RelativeRMS;

                        break;

                    case MeasureMode.Lia:
                        displayMode = MeasureSettings.PreferredDisplayMode == M81MeasureDisplayMode.Rectangular ?
                            M81MeasureDisplayMode.Rectangular : M81MeasureDisplayMode.Polar;

                        break;

                    default:
                        // Any other mode throws an exception. Lines already appended stay in the
                        // builder, so the caller is left with a partial script.
                        throw new ArgumentOutOfRangeException($"Unrecognized M81 measure module measurement mode: {MeasureSettings.Mode.GetDescription()}.");
                }

                // The display mode written here is the value resolved by the switch above, which
                // can differ from PreferredDisplayMode.
                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.DisplayMode)} = {nameof(M81MeasureDisplayMode)}.{displayMode}";

                sb.Append(line.Indent(currentIndent));
            }

            // The resistance source is written as a SourceChannel enum member, for example
            // "Name.ResistanceSource = SourceChannel.X".
            if (MeasureSettings.ApplyResistanceSource)
            {
                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.ResistanceSource)} = {nameof(SourceChannel)}.{MeasureSettings.ResistanceSource}";

                sb.Append(line.Indent(currentIndent));
            }

            // The read timeout is a numeric value in seconds, so it uses invariant formatting.
            if (MeasureSettings.ApplyReadTimeoutInSeconds)
            {
                line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.ReadTimeoutInSeconds)} = {MeasureSettings.ReadTimeoutInSeconds}");

                sb.Append(line.Indent(currentIndent));
            }

            // Filter enable is written before the corner frequencies and rolloffs that follow it.
            if (MeasureSettings.ApplyFilterEnabled)
            {
                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.FilterEnabled)} = {MeasureSettings.FilterEnabled}";

                sb.Append(line.Indent(currentIndent));
            }

            // The lowpass and highpass corner frequencies are written as FilterCornerFrequency
            // enum members, not as numbers.
            if (MeasureSettings.ApplyLowpassCornerFrequency)
            {
                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.LowpassCornerFrequency)} = {nameof(FilterCornerFrequency)}.{MeasureSettings.LowpassCornerFrequency}";

                sb.Append(line.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyHighpassCornerFrequency)
            {
                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.HighpassCornerFrequency)} = {nameof(FilterCornerFrequency)}.{MeasureSettings.HighpassCornerFrequency}";

                sb.Append(line.Indent(currentIndent));
            }

            // The rolloffs follow the corner frequencies, each as a FilterRolloff enum member.
            if (MeasureSettings.ApplyLowpassRolloff)
            {
                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.LowpassRolloff)} = {nameof(FilterRolloff)}.{MeasureSettings.LowpassRolloff}";

                sb.Append(line.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyHighpassRolloff)
            {
                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.HighpassRolloff)} = {nameof(FilterRolloff)}.{MeasureSettings.HighpassRolloff}";

                sb.Append(line.Indent(currentIndent));
            }

            // Filter optimization is the last of the filter lines and is also written as an enum
            // member.
            if (MeasureSettings.ApplyFilterOptimization)
            {
                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.FilterOptimization)} = {nameof(FilterOptimization)}.{MeasureSettings.FilterOptimization}";

                sb.Append(line.Indent(currentIndent));
            }

            // The voltage range is written only when the measure function is Voltage. It becomes
            // either the auto-range switch or the fixed VoltageMeasureRange, never both.
            if (Settings.MeasureFunction == MeasureFunction.Voltage && Settings.ApplyVoltageMeasureRange)
            {
                line = Settings.VoltageMeasureAutoRangeEnabled ?

                    $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureAutoRangeEnabled)} = {Settings.VoltageMeasureAutoRangeEnabled}"
                    : FormattableString.Invariant($"{InstrumentName}.{nameof(Settings.VoltageMeasureRange)} = {Settings.VoltageMeasureRange}");

                sb.Append(line.Indent(currentIndent));
            }

            // This mirrors the voltage range block for the Current function. The two blocks cannot
            // both run because MeasureFunction has a single value.
            if (Settings.MeasureFunction == MeasureFunction.Current && Settings.ApplyCurrentMeasureRange)
            {
                line = Settings.CurrentMeasureAutoRangeEnabled ?

                    $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.MeasureAutoRangeEnabled)} = {Settings.CurrentMeasureAutoRangeEnabled}"
                    : FormattableString.Invariant($"{InstrumentName}.{nameof(Settings.CurrentMeasureRange)} = {Settings.CurrentMeasureRange}");

                sb.Append(line.Indent(currentIndent));
            }

            // The reference source is written as a SourceChannel enum member, in the same form as
            // the sync and resistance sources.
            if (MeasureSettings.ApplyReferenceSource)
            {
                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.ReferenceSource)} = {nameof(SourceChannel)}.{MeasureSettings.ReferenceSource}";

                sb.Append(line.Indent(currentIndent));
            }

            // The sense mode applies only to voltage measurement. With the Current function this
            // line is skipped even when its Apply flag is set.
            if (Settings.MeasureFunction == MeasureFunction.Voltage && Settings.ApplyVoltageMeasureSenseMode)
            {
               line = $"{InstrumentName}.{nameof(Settings.VoltageMeasureSenseMode)} = {nameof(VoltageSenseMode)}.{Settings.VoltageMeasureSenseMode}";

                sb.Append(line.Indent(currentIndent));
            }

            // The reference harmonic is written as its raw value after the reference source.
            if (MeasureSettings.ApplyReferenceHarmonic)
            {
                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.ReferenceHarmonic)} = {MeasureSettings.ReferenceHarmonic}";

                sb.Append(line.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyReferencePhaseShift)
            {
                // With UseAutoPhase set, the script calls the driver's AutoPhase() method instead
                // of assigning a phase, and ReferencePhaseShift is ignored.
                line = MeasureSettings.UseAutoPhase ?
                    $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.AutoPhase)}()"
                    : FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.ReferencePhaseShift)} = {MeasureSettings.ReferencePhaseShift}");

                sb.Append(line.Indent(currentIndent));
            }

            // The lock-in time constant is numeric and formatted with the invariant culture.
            if (MeasureSettings.ApplyLockInTimeConstant)
            {
                line = FormattableString.Invariant($"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.LockInTimeConstant)} = {MeasureSettings.LockInTimeConstant}");

                sb.Append(line.Indent(currentIndent));
            }

            // The lock-in rolloff is written as a LockInFilterRolloff enum member.
            if (MeasureSettings.ApplyLockInRolloff)
            {
                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.LockInRolloff)} = {nameof(LockInFilterRolloff)}.{MeasureSettings.LockInRolloff}";

                sb.Append(line.Indent(currentIndent));
            }

            // Boolean lock-in filter switches are converted through ToVb before they go into the
            // script.
            if (MeasureSettings.ApplyLockInHighpassDigitalFilterEnabled)
            {
                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.LockInHighpassDigitalFilterEnabled)} = {MeasureSettings.LockInHighpassDigitalFilterEnabled.ToVb()}";

                sb.Append(line.Indent(currentIndent));
            }

            if (MeasureSettings.ApplyLockInAveragingFilterEnabled)
            {
                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.LockInAveragingFilterEnabled)} = {MeasureSettings.LockInAveragingFilterEnabled.ToVb()}";

                sb.Append(line.Indent(currentIndent));
            }

            // Reference cycles is the last measure line, so it follows every lock-in setting
            // above.
            if (MeasureSettings.ApplyReferenceCycles)
            {
                line = $"{InstrumentName}.{nameof(M81SourceMeasureUnitDriver.ReferenceCycles)} = {MeasureSettings.ReferenceCycles}";

                sb.Append(line.Indent(currentIndent));
            }
        }
    }
}
