/*
 * Holds an M81 balanced current source's settings as a sequence node, compares and deep-copies
 * them, and writes script lines that apply them to the instrument. The constructor creates a
 * default settings object and registers it as a child model. It also listens for PropertyChanged,
 * so that choosing an instrument refreshes the valid sync sources from that instrument's source
 * channel name. BuildScriptApplySettings writes its output in this order: base settings, output
 * limits, one block for each enabled Apply flag, and finally the source-enable lines, all appended
 * to one StringBuilder.
 */
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.Sources;
using MCSPlatformCommon.Drivers;
using System;
using System.Runtime.Serialization;
using System.Text;

namespace PrisaDex.MeasurementSteps
{
	[DataContract(Namespace = "")]
	public class M81BcsConfigurationNode : M81SourceConfigurationNodeBase
	{
		public const string TitleText = "M81 Balanced Current Source Configuration";

		#region Constructor and Initialization

		public M81BcsConfigurationNode() : base()
		{
			this.Settings = new M81BcsBalancedCurrentSourceSettings();
			this.ChildModels.Add(this.Settings);
			this.Name = M81BcsConfigurationNode.TitleText;

			this.PropertyChanged +=
				(sender, args) =>
				{
					// The property name is compared as a literal string, so renaming
					// SelectedInstrument would silently stop the sync-source refresh.
					if (args.PropertyName == "SelectedInstrument")
					{
						this.Settings.UpdateValidSyncSources(this.SelectedInstrumentSourceChannelName);
					}
				};
		}

		#endregion

		#region Properties

		[DataMember]
		public M81BcsBalancedCurrentSourceSettings Settings { get; private set; }

		/// <summary>
		/// True only when every field that the settings' Equals checks still matches a freshly
		/// constructed instance.
		/// </summary>
		public bool IsDefault =>
			// Ignoring source resource and name since they have specialized validation
			new M81BcsBalancedCurrentSourceSettings().Equals(
				this.Settings);

		protected override M81SourceSettingsBase SourceSettings => this.Settings;

		protected override string DefaultInstrumentName { get => "M81Bcs"; }

		#endregion

		#region Public Methods

		public override MCSPlatform.Models.Node CopyNode()
		{
			return this.Copy();
		}

		public override bool Equals(MCSPlatform.Models.Node model)
		{
			if (!base.Equals(model))
			{
				return false;
			}

			// The direct cast relies on base.Equals having already returned false for a model of
			// any other type.
			M81BcsConfigurationNode other = (M81BcsConfigurationNode)model;

			return
				this.Settings.Equals(other.Settings);
		}

		/// <summary>
		/// The typed overload goes through the Node overload, so both share one comparison path.
		/// </summary>
		public bool Equals(M81BcsConfigurationNode other) => this.Equals((MCSPlatform.Models.Node)other);

		public M81BcsConfigurationNode Copy()
		{
			M81BcsConfigurationNode copy = new M81BcsConfigurationNode()
			{
				// Node
				Id = this.Id,
				Pinned = this.Pinned,
				Name = this.Name,
			};

			// The new node's constructor already created and registered default settings, so that
			// instance is removed before the copied settings are registered in its place.
			copy.ChildModels.Remove(copy.Settings);
			copy.Settings = (M81BcsBalancedCurrentSourceSettings)this.Settings.Copy();
			copy.ChildModels.Add(copy.Settings);

			copy.DeviceMetadata.AddRange(this.DeviceMetadata.Copy());

			// Validation runs last, so that it sees the copied settings and metadata rather than
			// the constructor defaults.
			copy.ValidateModel();

			return copy;
		}

		#endregion

		#region Protected Methods

		protected override void BuildScriptApplySettings(StringBuilder subRoutines, ushort currentIndent)
		{
			// This is the same buffer as subRoutines, so every line below lands after the base and
			// output-limit lines, in the order written.
			StringBuilder valueBuilder = subRoutines;

			base.BuildScriptApplySettings(subRoutines, currentIndent);

			this.BuildScriptApplyOutputLimits(subRoutines, currentIndent);

			string settingsScript;

			if (this.Settings.ApplyDisableOnCompliance)
			{
				// The bool is interpolated with its default ToString, giving True or False, for
				// example "M81Bcs.DisableOnCompliance = True".
				settingsScript = $"{this.InstrumentName}.{nameof(M81BcsBalancedCurrentSourceDriver.DisableOnCompliance)} = {this.Settings.DisableOnCompliance}";
				valueBuilder.Append(ScriptHelpers.Indent(settingsScript, currentIndent));
			}

			if (this.Settings.ApplyCurrentRange)
			{
				// Auto range and a fixed range are exclusive here: with auto range on, only the
				// AutoRangeEnabled line is written and no CurrentRange is sent.
				if (this.SourceSettings.AutoRangeEnabled)
				{
					settingsScript = this.InstrumentName + ".AutoRangeEnabled = " + this.SourceSettings.AutoRangeEnabled.ToVb();
				}
				else
				{
					// Invariant formatting keeps a numeric range culture-independent, for example
					// 0.001 instead of 0,001 under a comma-decimal culture.
					settingsScript = FormattableString.Invariant($"{this.InstrumentName}.{nameof(M81BcsBalancedCurrentSourceDriver.CurrentRange)} = {this.Settings.CurrentRange}");
				}
				valueBuilder.Append(ScriptHelpers.Indent(settingsScript, currentIndent));
			}

			if (this.Settings.ApplyCoupling)
			{
				settingsScript = this.InstrumentName + ".CouplingAuto = " + this.Settings.CouplingAuto.ToVb();
				valueBuilder.Append(ScriptHelpers.Indent(settingsScript, currentIndent));

				// CouplingAuto is written whenever coupling is applied; an explicit CouplingType
				// member follows only when auto coupling is off.
				if (!this.Settings.CouplingAuto)
				{
					settingsScript = $"{this.InstrumentName}.{nameof(M81BcsBalancedCurrentSourceDriver.Coupling)} = {nameof(CouplingType)}.{this.Settings.Coupling}";
					valueBuilder.Append(ScriptHelpers.Indent(settingsScript, currentIndent));
				}
			}

			if (this.Settings.ApplyGuardsEnabled)
			{
				settingsScript = $"{this.InstrumentName}.{nameof(M81BcsBalancedCurrentSourceDriver.GuardsEnabled)} = {this.Settings.GuardsEnabled}";
				valueBuilder.Append(ScriptHelpers.Indent(settingsScript, currentIndent));
			}

			if (this.Settings.ApplyCmfSource)
			{
				settingsScript = $"{this.InstrumentName}.{nameof(M81BcsBalancedCurrentSourceDriver.CmfEnabled)} = {this.Settings.CmfState}";
				valueBuilder.Append(ScriptHelpers.Indent(settingsScript, currentIndent));

				// The CMF source is emitted only when CMF is enabled, as a CmfSources member name.
				if (this.Settings.CmfState)
				{
					settingsScript = $"{this.InstrumentName}.{nameof(M81BcsBalancedCurrentSourceDriver.CmfSource)} = {nameof(CmfSources)}.{this.Settings.CmfSource}";
					valueBuilder.Append(ScriptHelpers.Indent(settingsScript, currentIndent));
				}
			}

			// Enabling the source comes last, using the driver's DC offset and amplitude property
			// names.
			this.BuildScriptEnableSource(valueBuilder, currentIndent, nameof(M81BcsBalancedCurrentSourceDriver.CurrentDcOffset), nameof(M81BcsBalancedCurrentSourceDriver.CurrentAmplitude));
		}

		#endregion
	}
}
