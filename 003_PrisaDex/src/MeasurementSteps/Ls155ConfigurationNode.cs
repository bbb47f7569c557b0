/*
 * Defines a sequence step that holds Ls155Settings and a selected instrument and turns them into a
 * script subroutine. BuildScript writes a call into the node code and a Sub whose body has four
 * groups of assignments: output, limits, ranges and finish settings. Each line is emitted only
 * when its Apply flag in the settings is set. Selecting an instrument, copying the node, or a
 * settings change whose property name contains Error re-runs validation through
 * Ls155ConfigurationNodeValidator, which requires a selected instrument that is not marked
 * invalid.
 */
using FluentValidation;
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Resources;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace PrisaDex.MeasurementSteps
{
    [DataContract(Namespace = "")]
    public class Ls155ConfigurationNode : Node
    {
        /// <summary>
        /// This is the default Name; Title shows it only while no device entry exists.
        /// </summary>
        public const string TitleText = "PrisaDex Ls155 Configuration";
        private Ls155ConfigurationNodeValidator validator;
        private Ls155Settings settings;

        public Ls155ConfigurationNode() : base()
        {
            validator = new Ls155ConfigurationNodeValidator();
            IsBranchNode = false;
            Icon = ImageResourceLoader.LoadBitmapFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");
            Settings = new Ls155Settings();
            Name = TitleText;
        }

        public override string Title
        {
            get
            {
                // Uses the first device entry's name once one exists, which is why
                // SelectedInstrument raises Title after every change.
                return DeviceMetadata.Count > 0 ? $"'{DeviceMetadata.First().Name}' Configuration" : Name;
            }
        }

        [DataMember]
        public Ls155Settings Settings
        {
            get { return settings; }
            set
            {
                // The handler is detached from the previous settings object, so changes to that
                // object no longer trigger validation on this node.
                if (settings != null)
                {
                    settings.PropertyChanged -= OnSettingsPropertyChanged;
                }
                settings = value;
                RaisePropertyChanged("Settings");
                settings.PropertyChanged += OnSettingsPropertyChanged;
            }
        }

        public DeviceInfo SelectedInstrument
        {
            get => DeviceMetadata.FirstOrDefault();
            set
            {
                // Clearing first replaces any earlier selection, and assigning null leaves the
                // list empty, which fails the instrument-selected rule in validation.
                DeviceMetadata.Clear();
                if (value != null)
                {
                    DeviceMetadata.Add(value);
                }
                ValidateModel();
                RaisePropertyChanged("SelectedInstrument");
                // Title is derived from DeviceMetadata, so it is raised here as well.
                RaisePropertyChanged("Title");
            }
        }

        public override bool HasErrors => Settings.HasErrors || base.HasErrors;
        /// <summary>
        /// Compares against a freshly constructed Ls155Settings, so the result depends on what
        /// Ls155Settings.Equals compares.
        /// </summary>
        public bool IsDefault => Settings.Equals(new Ls155Settings());

        /// <summary>
        /// Used as the subroutine name prefix whether or not an instrument is selected.
        /// </summary>
        public string DefaultInstrumentName => "Ls155";
        /// <summary>
        /// This is the object name every generated assignment addresses: the selected instrument's
        /// name, or Ls155 when none is selected.
        /// </summary>
        protected string InstrumentName => SelectedInstrument?.Name ?? DefaultInstrumentName;

        public Ls155ConfigurationNode Copy()
        {
            var newNode = new Ls155ConfigurationNode
            {
                Id = Id,
                Name = Name,
                Settings = (Ls155Settings)Settings.Copy()
            };
            newNode.DeviceMetadata.AddRange(DeviceMetadata.Copy());

            // The copy is validated so that it has a current error state before it is returned.
            newNode.ValidateModel(); //Required to update the title name
            return newNode;
        }

        public override Node CopyNode()
        {
            return Copy();
        }

        //Returns true if this node has the same name and settings as model
        public override bool Equals(Node model)
        {
            //If model is not a Ls155 Node or a derived type, fail equality check
            if (!base.Equals(model))
            {
                return false;
            }

            var other = (Ls155ConfigurationNode)model;
            return Settings.Equals(other.Settings);

            //Does not currently compare DeviceMetadata since this may be less relevant
        }

        /// <summary>
        /// Routes through the Node overload, so both overloads give the same result.
        /// </summary>
        public bool Equals(Ls155ConfigurationNode other)
        {
            return Equals((Node)other);
        }

        /// <summary>
        /// The node code gets a SetRunningStep marker with this node's address, followed by a Call.
        /// The Sub itself goes into the shared Subroutines builder, named ConfigureLs155_ followed
        /// by the script-friendly address.
        /// </summary>
        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            // Add code to node execution
            var subroutineName = $"Configure{DefaultInstrumentName}_{ScriptFriendlyAddress}()";

            scriptBuilder.NodeCode.Append(("Script.SetRunningStep(\"" + CurrentAddress + "\")").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.NodeCode.AppendLine($"Call {subroutineName}");

            var subRoutines = scriptBuilder.Subroutines;
            // This baseline is taken before the Sub header is written, so the first check after
            // the output group always sees new text and adds a blank line.
            var subRoutinesOriginalLength = subRoutines.Length;
            void AppendLineIfNeeded() //Ensures that the sub-routines don't finish on a blank line unless they have actually written to the subRoutines StringBuilder.
            {
                if (subRoutines.Length == subRoutinesOriginalLength) return;
                subRoutines.AppendLine();
                // Moving the baseline means each later check sees only the text written by the
                // next group. For example, if limits write nothing after the output group, no
                // second blank line follows.
                subRoutinesOriginalLength = subRoutines.Length;
            }

            scriptBuilder.Subroutines.AppendLine($"\r\nSub {subroutineName}");
            // The groups receive CurrentIndent read after Indent(), so their lines sit one level
            // inside the Sub; UnIndent before End Sub restores the outer level.
            scriptBuilder.Indent();

            // Group order is the order in which the script applies settings: output settings and
            // amplitudes first, then limits, then ranges, and the finish values last.
            BuildScriptApplyOutputSettings(subRoutines, scriptBuilder.CurrentIndent);
            AppendLineIfNeeded();
            BuildScriptApplyLimitsSettings(subRoutines, scriptBuilder.CurrentIndent);
            AppendLineIfNeeded();
            BuildScriptApplyRangesSettings(subRoutines, scriptBuilder.CurrentIndent);
            AppendLineIfNeeded();
            BuildScriptFinishSettings(subRoutines, scriptBuilder.CurrentIndent);
            AppendLineIfNeeded();

            scriptBuilder.UnIndent();
            subRoutines.AppendLine("End Sub");
        }

        public void BuildScriptApplyLimitsSettings(StringBuilder subRoutines, ushort currentIndent)
        {
            // Each helper only calls Append after Indent with the current level and adds no line
            // break of its own.
            void AppendLine(string command)
            {
                subRoutines.Append($"{command.Indent(currentIndent)}");
            }

            if (Settings.ApplyMaxCurrent)
            {
                // Numeric values are formatted with the invariant culture, so the script never
                // receives a comma decimal separator.
                AppendLine(FormattableString.Invariant($"{InstrumentName}.CurrentLimit = {Settings.MaxCurrent}"));
            }
            if (Settings.ApplyMaxVoltage)
            {
                AppendLine(FormattableString.Invariant($@"{InstrumentName}.VoltageLimit = {Settings.MaxVoltage}"));
            }
            if (Settings.ApplyCurrentCompliance)
            {
                AppendLine(FormattableString.Invariant($@"{InstrumentName}.CurrentCompliance = {Settings.CurrentCompliance}"));
            }
            if (Settings.ApplyVoltageCompliance)
            {
                AppendLine(FormattableString.Invariant($@"{InstrumentName}.VoltageCompliance = {Settings.VoltageCompliance}"));
            }
            if (Settings.ApplyAcHighVoltageComplianceEnabled)
            {
                // A bool interpolates as True or False regardless of culture, so this line does
                // not go through FormattableString.Invariant.
                AppendLine($@"{InstrumentName}.AcHighVoltageComplianceEnabled = {Settings.AcHighVoltageComplianceEnabled}");
            }
        }
        public void BuildScriptApplyRangesSettings(StringBuilder subRoutines, ushort currentIndent)
        {
            void AppendLine(string command)
            {
                subRoutines.Append($"{command.Indent(currentIndent)}");
            }

            if (Settings.ApplyCurrentRange)
            {
                AppendLine(FormattableString.Invariant($@"{InstrumentName}.CurrentRange = {Settings.CurrentRange}"));
            }
            if (Settings.ApplyVoltageRange)
            {
                AppendLine(FormattableString.Invariant($@"{InstrumentName}.VoltageRange = {Settings.VoltageRange}"));
            }
        }
        public void BuildScriptApplyOutputSettings(StringBuilder subRoutines, ushort currentIndent)
        {
            void AppendVbLine(string priorCommand)
            {
                subRoutines.Append($"{priorCommand.Indent(currentIndent)}");
            }

            // Enum settings are written as type name and member, for example Ls155.Shape =
            // SourceShape.Sine when no instrument is selected.
            if (Settings.ApplyMode)
            {
                AppendVbLine($@"{InstrumentName}.SourceMode = {nameof(SourceMode)}.{Settings.Mode}");
            }
            if (Settings.ApplyOutputShape)
            {
                AppendVbLine($@"{InstrumentName}.Shape = {nameof(SourceShape)}.{Settings.OutputShape}");
            }
            if (Settings.ApplyAcValueMode)
            {
                AppendVbLine($@"{InstrumentName}.AcValueMode = {nameof(AcValueMode)}.{Settings.AcValueMode}");
            }
            if (Settings.ApplyCurrent)
            {
                AppendVbLine(FormattableString.Invariant($@"{InstrumentName}.CurrentAmplitude = {Settings.Current}"));
            }
            if (Settings.ApplyVoltage)
            {
                AppendVbLine(FormattableString.Invariant($@"{InstrumentName}.VoltageAmplitude = {Settings.Voltage}"));
            }
            if (Settings.ApplyFrequency)
            {
                AppendVbLine(FormattableString.Invariant($@"{InstrumentName}.Frequency = {Settings.Frequency}"));
            }
            if (Settings.ApplyCurrentDCOffset)
            {
                AppendVbLine(FormattableString.Invariant($@"{InstrumentName}.CurrentDcOffset = {Settings.CurrentDCOffset}"));
            }
            if (Settings.ApplyVoltageDCOffset)
            {
                AppendVbLine(FormattableString.Invariant($@"{InstrumentName}.VoltageDcOffset = {Settings.VoltageDCOffset}"));
            }
            if (Settings.ApplyPhase)
            {
                AppendVbLine(FormattableString.Invariant($@"{InstrumentName}.Phase = {Settings.Phase}"));
            }
            if (Settings.ApplyActiveTerminals)
            {
                AppendVbLine($@"{InstrumentName}.ActiveTerminals = {nameof(TerminalPosition)}.{Settings.ActiveTerminals}");
            }
            if (Settings.ApplySourceEnable)
            {
                // The settings' SourceEnable flag is written to the instrument's OutputEnabled
                // property, converted with ToVb().
                AppendVbLine($"{InstrumentName}.OutputEnabled = {Settings.SourceEnable.ToVb()}");
            }
        }

        /// <summary>
        /// Holds the values the instrument is left with at the end of the subroutine, written after
        /// every other group. Output enable comes before the two amplitudes.
        /// </summary>
        public void BuildScriptFinishSettings(StringBuilder subRoutines, ushort currentIndent)
        {
            void AppendLine(string priorCommand)
            {
                subRoutines.Append($"{priorCommand.Indent(currentIndent)}");
            }

            if (Settings.ApplyOutputEnabledAtFinish)
            {
                AppendLine($"{InstrumentName}.OutputEnabled = {Settings.OutputEnabledAtFinish.ToVb()}");
            }
            if (Settings.ApplyCurrentAtFinish)
            {
                AppendLine(FormattableString.Invariant($"{InstrumentName}.CurrentAmplitude = {Settings.CurrentAtFinish}"));
            }
            if (Settings.ApplyVoltageAtFinish)
            {
                AppendLine(FormattableString.Invariant($"{InstrumentName}.VoltageAmplitude = {Settings.VoltageAtFinish}"));
            }
        }

        protected override ValidationResult Validate()
        {
            // Loading runs no constructor, so the validator is created here on first use.
            return (validator ??= new Ls155ConfigurationNodeValidator()).Validate(this);
        }

        private void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only property names containing Error, such as HasErrors, trigger revalidation; all
            // other settings changes are ignored here.
            if (!(e.PropertyName.Contains("Error"))) return;

            ValidateModel();
            // Raised because this node's HasErrors includes Settings.HasErrors.
            RaisePropertyChanged("HasErrors");
        }
    }

    public class Ls155ConfigurationNodeValidator : AbstractValidator<Ls155ConfigurationNode>
    {
        public Ls155ConfigurationNodeValidator()
        {
            BuildRules();
        }

        private void BuildRules()
        {
            // Makes sure an instrument is selected.
            RuleFor(n => n.DeviceMetadata.Count)
                .Must((count) => count > 0)
                .WithMessage(McsPlatformResources.Instrument_NotSelected);

            // The When guard keeps Must from reading Invalid on a null selection, so an empty
            // selection reports only the not-selected message.
            RuleFor(n => n.SelectedInstrument)
                .Must((selected) => !selected.Invalid)
                .When((node) => ((node.SelectedInstrument != null) && (node.DeviceMetadata.Count > 0)))
                .WithMessage(McsPlatformResources.Instrument_NotPresent);
        }
    }
}
