/*
 * Holds an M81 BNC adapter's source settings as a sequence node and mirrors the balanced current
 * source node: a constructor handler refreshes the valid sync sources when SelectedInstrument
 * changes, and equality and deep copy compare and clone the settings. Its script output is only
 * the base settings followed by the source-enable lines, built from the voltage source driver's DC
 * offset and amplitude property names. Copy replaces the new node's default settings with a copy
 * of this node's before validating.
 */
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.Sources;
using System;
using System.Runtime.Serialization;

namespace PrisaDex.MeasurementSteps
{
	[DataContract(Namespace = "")]
	public sealed class M81BncSourceConfigurationNode : M81SourceConfigurationNodeBase
	{
		public const string TitleText = "M81 BNC Adapter Source Configuration";
		#region Constructor and Initialization

		public M81BncSourceConfigurationNode() : base()
		{
			this.Settings = new M81BncAdapterSourceSettings();
			this.ChildModels.Add(this.Settings);
			this.Name = M81BncSourceConfigurationNode.TitleText;
			this.PropertyChanged +=
				(sender, args) =>
				{
					// The property name is matched as a literal string, so the refresh stops if
					// that property is renamed.
					if (args.PropertyName == "SelectedInstrument")
					{
						this.Settings.UpdateValidSyncSources(this.SelectedInstrumentSourceChannelName);
					}
				};
		}

		#endregion

		#region Properties

		/// <summary>
		/// Backing field for Settings; SourceSettings reads this field directly rather than going
		/// through the property.
		/// </summary>
		private PrisaDex.Sources.M81BncAdapterSourceSettings settings;
		[DataMember]
		public PrisaDex.Sources.M81BncAdapterSourceSettings Settings
		{
			get => this.settings;
			private set => this.settings = value;
		}

		public bool IsDefault =>
			// Ignoring source resource and name since they have specialized validation
			new PrisaDex.Sources.M81BncAdapterSourceSettings().Equals(
				this.Settings);

		/// <summary>
		/// Exposes the same settings object to the base class, which uses it for the shared source
		/// script lines.
		/// </summary>
		protected override PrisaDex.Sources.M81SourceSettingsBase SourceSettings => this.settings;

		protected override string DefaultInstrumentName { get => "M81BncSource"; }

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

			// Relies on base.Equals having returned false for any model of another type before
			// this cast.
			M81BncSourceConfigurationNode other = (M81BncSourceConfigurationNode)model;

			return
				this.Settings.Equals(other.Settings);
		}

		public bool Equals(M81BncSourceConfigurationNode other) => this.Equals((MCSPlatform.Models.Node)other);

		public M81BncSourceConfigurationNode Copy()
		{
			M81BncSourceConfigurationNode copy = new M81BncSourceConfigurationNode
			{
				// Node
				Id = this.Id,
				Pinned = this.Pinned,
				Name = this.Name,
			};

			// Drops the default settings that the constructor registered, so that only the copied
			// instance remains a child model.
			copy.ChildModels.Remove(copy.Settings);
			copy.Settings = (PrisaDex.Sources.M81BncAdapterSourceSettings)this.Settings.Copy();
			copy.ChildModels.Add(copy.Settings);

			copy.DeviceMetadata.AddRange(this.DeviceMetadata.Copy());

			copy.ValidateModel();

			return copy;
		}

		#endregion

		#region Protected Methods

		protected override void BuildScriptApplySettings(System.Text.StringBuilder subRoutines, ushort currentIndent)
		{
			// The base lines come first and the enable lines last; this node writes no per-setting
			// lines between them.
			base.BuildScriptApplySettings(subRoutines, currentIndent);

			this.BuildScriptEnableSource(subRoutines, currentIndent, nameof(M81BncAdapterVoltageSourceDriver.VoltageDcOffset), nameof(M81BncAdapterVoltageSourceDriver.VoltageAmplitude));
		}

		#endregion
	}
}
