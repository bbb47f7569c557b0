using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementSteps.Validators;
using PrisaDex.Measures;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Models;

namespace PrisaDex.MeasurementSteps
{
    /// <summary>
    /// Step that applies voltage-measure settings. The base class writes the common settings, and
    /// this class adds coupling and input configuration.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class M81VmConfigurationNode : M81MeasureConfigurationNodeBase
    {
        public const string TitleText = "M81 Voltage Measure Configuration";

        public M81VmConfigurationNode()
        {
            Settings = new M81VoltageMeasureSettings();
            // Registered as a child model so that it takes part in the base handling of children.
            ChildModels.Add(Settings);
            Name = TitleText;
        }

        /// <summary>
        /// The settings for the M81VmConfigurationNode
        /// </summary>
        #region M81VmConfigurationNodeSettings
        [DataMember]
        public M81VoltageMeasureSettings Settings { get; private set; }
        #endregion M81VmConfigurationNodeSettings

        /// <summary>
        /// Indicates if voltage measure is set to factory default values
        /// </summary>
        public bool IsDefault => new M81VoltageMeasureSettings().Equals(Settings);

        /// <summary>
        /// Returns the settings for the voltage measure (required for BuildScriptApplySettings method in base class)
        /// </summary>
        protected override M81MeasureSettingsBase MeasureSettings => Settings;

        /// <summary>
        /// Returns the default instrument name (required for BuildScriptApplySettings method in base class)
        /// </summary>
        protected override string DefaultInstrumentName => "M81Vm";

        #region Copy And Equals Functions
        public override Node CopyNode() => Copy();

        /// <summary>
        /// This function overrides the equals default function to check if the data is equal
        /// </summary>
        /// <param name="model">Object used to compare to this object</param>
        /// <returns>true when values are equal</returns>
        public override bool Equals(Node model)
        {
            if (!base.Equals(model)) { return false; }

            // A direct cast. It throws if base.Equals accepts a different node type.
            var other = (M81VmConfigurationNode)model;

            // Settings comparison decides equality once the base fields match.
            return Settings.Equals(other.Settings);
        }
        /// <summary>
        /// This function overrides the equals function to check if the data is equal
        /// </summary>
        /// <param name="other">Other object used to compare to this object</param>
        /// <returns>true when values are equal</returns>
        public bool Equals(M81VmConfigurationNode other) => Equals((Node)other);

        /// <summary>
        /// Used to make a deep copy of the node
        /// </summary>
        /// <returns>New node based on existing node</returns>
        public M81VmConfigurationNode Copy()
        {
            // Settings and device metadata are copied rather than shared, so editing the copy
            // leaves this node unchanged.
            var node = new M81VmConfigurationNode
            {
                Id = Id,
                Pinned = Pinned,
                Name = Name,
            };

            node.ChildModels.Remove(node.Settings);
            node.Settings = (M81VoltageMeasureSettings)Settings.Copy();
            node.ChildModels.Add(node.Settings);

            node.DeviceMetadata.AddRange(DeviceMetadata.Copy());

            node.ValidateModel();

            return node;
        }
        #endregion
        /// <summary>
        /// Each optional setting is written only when its Apply flag is set, so the instrument
        /// keeps its current value otherwise.
        /// </summary>
        protected override void BuildScriptApplySettings(StringBuilder subRoutines, ushort currentIndent)
        {
            // The common measure settings are written first. Coupling and input configuration
            // follow.
            base.BuildScriptApplySettings(subRoutines, currentIndent);

            string element;
            if (Settings.ApplyCoupling)
            {
                element = $"{InstrumentName}.{nameof(M81VoltageMeasureDriver.Coupling)} = {nameof(CouplingType)}.{Settings.Coupling}";
                subRoutines.Append(element.Indent(currentIndent));
            }

            if (Settings.ApplyInputConfiguration)
            {
                element = $"{InstrumentName}.{nameof(M81VoltageMeasureDriver.InputConfiguration)} = {nameof(MeasurementInputConfiguration)}.{Settings.InputConfiguration}";
                subRoutines.Append(element.Indent(currentIndent));
            }
        }
    }
}
