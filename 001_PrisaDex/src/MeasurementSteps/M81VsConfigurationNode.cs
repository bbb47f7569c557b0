/*
 * Describes a sequence step that configures the voltage-source module of an M81 instrument and
 * writes its script. The node owns one M81VoltageSourceSettings object, registered as a child
 * model and exposed to the source base class as SourceSettings. When the selected instrument
 * changes, the settings' valid sync sources are refreshed from the instrument's source channel.
 * Script generation writes the base source lines, then output limits, then voltage range, and
 * finally the lines that enable the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Text;
using PrisaDex.Sources;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MCSPlatform.Sequence.Models;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.MeasurementSteps
{
    [DataContract(Namespace = "")]
    public sealed class M81VsConfigurationNode : M81SourceConfigurationNodeBase
    {
        public M81VsConfigurationNode()
        {
            Settings = new M81VoltageSourceSettings();

            ChildModels.Add(Settings);

            Name = TitleText;
            // The node listens to its own change notices, and the SelectedInstrument setter in the
            // base class raises this name, so choosing or clearing an instrument triggers the
            // refresh.
            PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(SelectedInstrument))
                {
                    Settings.UpdateValidSyncSources(SelectedInstrumentSourceChannelName);
                }
            };
        }

        [DataMember]
        public M81VoltageSourceSettings Settings
        {
            get { return settings; }
            private set { settings = value; }
        }

        /// <summary>
        /// Software marks the Config Node as default if there are no changes to the driver config settings.
        /// this is useful in removing unwanted commands to the device driver in generated code.
        /// </summary>
        public bool IsDefault => Equals(new M81VoltageSourceSettings(), Settings);

        protected override M81SourceSettingsBase SourceSettings
        {
            // Returns the backing field, the same object as Settings, so the base-class lines and
            // the range lines below read the same values.
            get { return settings; }
        }

        protected override string DefaultInstrumentName
        {
            get { return "M81Vs"; }
        }

        public const string TitleText = "M81 Voltage Source Configuration";

        // ReSharper disable once InconsistentNaming
        private M81VoltageSourceSettings settings;

        public override Node CopyNode()
        {
            return Copy();
        }

        ///<inheritdoc />
        public override bool Equals(Node model)
        {
            if (!base.Equals(model))
            {
                return false;
            }

            M81VsConfigurationNode node = (M81VsConfigurationNode)model;
            return Equals(Settings, node.Settings);
        }

        ///<inheritdoc />
        public bool Equals(M81VsConfigurationNode other)
        {
            return Equals((Node)other);
        }

        public M81VsConfigurationNode Copy()
        {
            M81VsConfigurationNode definition = new M81VsConfigurationNode
            {
                Id = Id,
                Pinned = Pinned,
                Name = Name,
            };

            // Removes the default settings created by the constructor before registering the copy,
            // so ChildModels holds only one settings object.
            definition.ChildModels.Remove(definition.Settings);
            definition.Settings = (M81VoltageSourceSettings)Settings.Copy();
            definition.ChildModels.Add(definition.Settings);
            definition.DeviceMetadata.AddRange(DeviceMetadata.Copy());
            definition.ValidateModel();

            return definition;
        }

        protected override void BuildScriptApplySettings(StringBuilder subRoutines, ushort currentIndent)
        {
            StringBuilder strBldr = subRoutines;

            base.BuildScriptApplySettings(subRoutines, currentIndent);

            BuildScriptApplyOutputLimits(subRoutines, currentIndent);

            string applySetting;

            // Auto range takes precedence over fixed ranges only when at least one range Apply
            // flag is set. For example, auto range on with ApplyDcVoltageRange set writes one
            // AutoRangeEnabled line and no range values, while auto range on with neither flag set
            // falls through to the else branch and writes no range line at all.
            if (SourceSettings.AutoRangeEnabled && (Settings.ApplyDcVoltageRange || Settings.ApplyAcVoltageRange))
            {
                applySetting = $"{InstrumentName}.AutoRangeEnabled = {SourceSettings.AutoRangeEnabled.ToVb()}";
                strBldr.Append(applySetting.Indent(currentIndent));
            }
            else
            {
                if (Settings.ApplyDcVoltageRange)
                {
                    applySetting = FormattableString.Invariant($"{InstrumentName}.{nameof(M81VoltageSourceSettings.DcVoltageRange)} = {Settings.DcVoltageRange}");
                    strBldr.Append(applySetting.Indent(currentIndent));
                }

                if (Settings.ApplyAcVoltageRange)
                {
                    applySetting = FormattableString.Invariant($"{InstrumentName}.{nameof(M81VoltageSourceSettings.AcVoltageRange)} = {Settings.AcVoltageRange}");
                    strBldr.Append(applySetting.Indent(currentIndent));
                }
            }

            // The names are passed through nameof so they stay tied to the driver's
            // VoltageDcOffset and VoltageAmplitude properties. This runs last, after all limit and
            // range lines.
            BuildScriptEnableSource(strBldr, currentIndent, nameof(M81VoltageSourceDriver.VoltageDcOffset), nameof(M81VoltageSourceDriver.VoltageAmplitude));
        }
    }
}
