/*
 * Holds an M81 BNC adapter's measure settings as a sequence node, with equality and deep copy, and
 * adds no script generation or instrument-change handling of its own. The constructor creates
 * default settings and registers them as a child model. Copy builds a fresh node, swaps its
 * default settings for a copy of this node's, carries over Id, Pinned, Name and device metadata,
 * and then validates.
 */
using PrisaDex.Measures;
using System;
using System.Runtime.Serialization;

namespace PrisaDex.MeasurementSteps
{
	[DataContract(Namespace = "")]
	public sealed class M81BncMeasureConfigurationNode : M81MeasureConfigurationNodeBase
	{
		public const string TitleText = "M81 BNC Adapter Measure Configuration";

		#region Constructor and Initialization

		public M81BncMeasureConfigurationNode() : base()
		{
			this.Settings = new M81BncAdapterMeasureSettings();
			this.ChildModels.Add(this.Settings);
			this.Name = M81BncMeasureConfigurationNode.TitleText;
		}

		#endregion

		#region Properties

		[DataMember]
		public M81BncAdapterMeasureSettings Settings { get; private set; }

		/// <summary>
		/// Compares against newly constructed settings, so it is true only while the settings still
		/// equal their defaults.
		/// </summary>
		public bool IsDefault => new M81BncAdapterMeasureSettings().Equals(this.Settings);

		protected override M81MeasureSettingsBase MeasureSettings => this.Settings;

		protected override string DefaultInstrumentName { get => "M81BncMeasure"; }

		#endregion

		#region Public Methods

		public override MCSPlatform.Models.Node CopyNode() => this.Copy();

		public override bool Equals(MCSPlatform.Models.Node model)
		{
			if (!base.Equals(model))
			{
				return false;
			}

			// The cast depends on base.Equals having rejected models of other types.
			M81BncMeasureConfigurationNode other = (M81BncMeasureConfigurationNode)model;

			return
				this.Settings.Equals(other.Settings);
		}

		public bool Equals(M81BncMeasureConfigurationNode other) => this.Equals((MCSPlatform.Models.Node)other);

		public M81BncMeasureConfigurationNode Copy()
		{
			M81BncMeasureConfigurationNode copy = new M81BncMeasureConfigurationNode()
			{
				// Node
				Id = this.Id,
				Pinned = this.Pinned,
				Name = this.Name,
			};

			// Removing the constructor's default settings first keeps ChildModels from holding
			// both them and the copy.
			copy.ChildModels.Remove(copy.Settings);
			copy.Settings = (M81BncAdapterMeasureSettings)this.Settings.Copy();
			copy.ChildModels.Add(copy.Settings);

			copy.DeviceMetadata.AddRange(this.DeviceMetadata.Copy());

			copy.ValidateModel();

			return copy;
		}

		#endregion
	}
}
