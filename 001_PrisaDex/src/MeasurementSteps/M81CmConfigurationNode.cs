/*
 * Describes a sequence step that configures the current-measure module of an M81 instrument and
 * turns it into script text. The node owns one M81CurrentMeasureSettings object. It registers that
 * object as a child model and hands it to the measure base class through MeasureSettings, so the
 * shared measure lines and the bias lines below are written from the same object. Copy builds a
 * fresh node and swaps in a copy of those settings, and Equals compares base state before
 * comparing settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Text;
using PrisaDex.Measures;
using MCSPlatformCommon.Drivers;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MCSPlatform.Sequence.Models;

// ReSharper disable PossibleNullReferenceException
namespace PrisaDex.MeasurementSteps
{
    [DataContract(Namespace = "")]
    public sealed class M81CmConfigurationNode : M81MeasureConfigurationNodeBase
    {
        public M81CmConfigurationNode()
        {
            // The constructor both creates the settings and registers them in ChildModels, and
            // Copy relies on that pairing when it swaps the object out.
            Settings = new M81CurrentMeasureSettings();

            ChildModels.Add(Settings);

            Name = TitleText;
        }

        [DataMember]
        public M81CurrentMeasureSettings Settings { get; private set; }

        /// <summary>
        /// Software marks the Config Node as default if there are no changes to the driver config settings.
        /// this is useful in removing unwanted commands to the device driver in generated code.
        /// </summary>
        public bool IsDefault => Equals(new M81CurrentMeasureSettings(), Settings);

        protected override M81MeasureSettingsBase MeasureSettings
        {
            get { return Settings; }
        }

        protected override string DefaultInstrumentName
        {
            get { return "M81Cm"; }
        }

        protected override void BuildScriptApplySettings(StringBuilder subRoutines, ushort currentIndent)
        {
            base.BuildScriptApplySettings(subRoutines, currentIndent);

            string applySetting;

            // These lines run after the base lines, so bias amplitude and output state come last
            // in the subroutine. Each is written only when its Apply flag is set, and the
            // amplitude uses invariant formatting so a value such as 0.5 keeps its decimal point
            // in any culture.
            if (CmSettings.ApplyBiasVoltageAmplitude)
            {
                applySetting = FormattableString.Invariant($"{InstrumentName}.VoltageAmplitude = {CmSettings.BiasVoltageAmplitude}");
                subRoutines.Append(applySetting.Indent(currentIndent));
            }

            if (CmSettings.ApplyBiasOutputEnabled)
            {
                applySetting = $"{InstrumentName}.OutputEnabled = {CmSettings.BiasOutputEnabled.ToVb()}";
                subRoutines.Append(applySetting.Indent(currentIndent));
            }
        }

        public const string TitleText = "M81 Current Measure Configuration";

        private M81CurrentMeasureSettings CmSettings => (M81CurrentMeasureSettings)MeasureSettings;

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

            // This cast is reached only after base.Equals accepts model, and the settings are then
            // compared as objects through the static Equals.
            M81CmConfigurationNode node = (M81CmConfigurationNode)model;
            return Equals(Settings, node.Settings);
        }

        ///<inheritdoc />
        public bool Equals(M81CmConfigurationNode other)
        {
            return Equals((Node)other);
        }

        public M81CmConfigurationNode Copy()
        {
            M81CmConfigurationNode node = new M81CmConfigurationNode
            {
                Id = Id,
                Pinned = Pinned,
                Name = Name,
            };

            // The constructor has already created and registered default settings, and removing
            // them first leaves ChildModels holding only the copied settings rather than both.
            node.ChildModels.Remove(node.Settings);
            node.Settings = (M81CurrentMeasureSettings)Settings.Copy();
            node.ChildModels.Add(node.Settings);
            node.DeviceMetadata.AddRange(DeviceMetadata.Copy());
            // Validation runs only once the copy holds its final settings and instrument metadata.
            node.ValidateModel();

            return node;
        }
    }
}
