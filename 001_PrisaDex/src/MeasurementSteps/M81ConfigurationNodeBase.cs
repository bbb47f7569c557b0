/*
 * Supplies the shared behaviour of M81 configuration nodes: which single instrument a node
 * targets, how its title and script names are formed, and how its script is laid out. BuildScript
 * writes a call into the node code and wraps the lines from the subclass's
 * BuildScriptApplySettings in a matching subroutine. Validation goes through a validator that is
 * kept in a field.
 */
using System.Linq;
using System.Text;
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Models;
using MCSPlatformCommon.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MeasurementSteps.Validators;

namespace PrisaDex.MeasurementSteps
{
    [System.Runtime.Serialization.DataContract(Namespace = "")]
    public abstract class M81ConfigurationNodeBase : Node
    {
        private M81ConfigurationNodeValidator validator;

        protected M81ConfigurationNodeBase()
        {
            IsBranchNode = false;

            Icon = ImageResourceLoader.LoadBitmapFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");

            validator = new M81ConfigurationNodeValidator();
        }

        /// <inheritdoc />
        public override bool CanDelete => true;

        public DeviceInfo SelectedInstrument
        {
            // Returns null when no instrument has been chosen.
            get { return DeviceMetadata.FirstOrDefault(); }
            set
            {
                // We only support one instrument
                DeviceMetadata.Clear();
                // Setting null leaves the list empty and HostName unchanged, and in both cases
                // validation and the change notices still run.
                if (value != null)
                {
                    DeviceMetadata.Add(value);
                    if(value.DeviceSettings != null)
                    {
                        HostName = value.DeviceSettings.HostName;
                    }
                }

                ValidateModel();
                RaisePropertyChanged(nameof(SelectedInstrument));
                RaisePropertyChanged(nameof(Title)); // Update title when instrument changes to pickup instrument name.
            }
        }

        /// <inheritdoc />
        public override string Title
        {
            get { return DeviceMetadata.Count > 0 ? $"'{InstrumentName}' Configuration" : Name; }
        }

        protected virtual string HostName { get; set; }

        /// <summary>
        /// Falls back to DefaultInstrumentName when there is no metadata or the first device has no
        /// name, so generated lines still have a target name.
        /// </summary>
        protected string InstrumentName => DeviceMetadata?.FirstOrDefault()?.Name ?? DefaultInstrumentName;

        protected abstract string DefaultInstrumentName { get; }
        
        /// <inheritdoc />
        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            // The subroutine is named from DefaultInstrumentName, not the chosen device name, plus
            // ScriptFriendlyAddress, e.g. ConfigureM81Cm_ followed by the address and (). The Call
            // line and the Sub header must use this same string.
            string subName = $"Configure{DefaultInstrumentName}_{ScriptFriendlyAddress}()";

            scriptBuilder.NodeCode.AppendLine($"Call {subName}");

            StringBuilder subRoutines = scriptBuilder.Subroutines;
            subRoutines.AppendLine();
            subRoutines.AppendLine($"Sub {subName}");
            // Indent runs before CurrentIndent is read, so the settings lines sit one level inside
            // the Sub. UnIndent restores the level before End Sub.
            scriptBuilder.Indent();

            BuildScriptApplySettings(subRoutines, scriptBuilder.CurrentIndent);

            scriptBuilder.UnIndent();
            subRoutines.AppendLine("End Sub");
        }

        protected abstract void BuildScriptApplySettings(StringBuilder subRoutines, ushort currentIndent);

        protected override ValidationResult Validate()
        {
            // Loading runs no constructor, so the validator is created here on first use.
            return (validator ??= new M81ConfigurationNodeValidator()).Validate(this);
        }
    }
}
