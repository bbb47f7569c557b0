/*
 * Holds the saved settings for a balanced current source driver, with an Apply* flag paired with
 * most settings, and overrides the base settings class's copy, equality, validation and view
 * members. The settings are serialized as a data contract. The obsolete Cmr* members are only read
 * in, and after deserialization their values are moved into the Cmf* members; a missing
 * CurrentInterface is also filled in. Copy and Equals walk the same field list, so a new field
 * must be added to both or copies will stop comparing equal.
 */
using FluentValidation;
using PrisaDex.MLInfrastructure;
using PrisaDex.Sources.Validators;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using System;
using System.Runtime.Serialization;
namespace PrisaDex.Sources
{
    [DataContract(Namespace = "")]
    public class M81BcsBalancedCurrentSourceSettings : M81SourceSettingsBase
    {
        public const string DriverName = "M81Bcs";
        public const string HelpContextString = "M81BCSDriverSettings.html";
        /// <summary>
        /// Created on the first Validate call and then reused for the life of this settings object.
        /// </summary>
        private M81BcsBalancedCurrentSourceSettingsValidator validator;
        /// <summary>
        /// Defaults are a DC current output with output limits of ±0.1 and protection limits of
        /// ±10, CMF on with the internal source, and automatic coupling.
        /// </summary>
        public M81BcsBalancedCurrentSourceSettings()
        {
            Name = DriverName;
            CommunicationLoggerName = "NotUsed";
            InstrumentSignature = "M81 BCS Current Source";
            SourceMode = SourceMode.Current;
            InitializeCommunicationInterfaces();
            Shape = SourceShape.Dc;
            OutputLimitHigh = 0.1;
            OutputLimitLow = -0.1;
            ProtectionLimitHigh = 10d;
            ProtectionLimitLow = -10d;
            CmfState = true;
            CmfSource = CmfSources.Internal;
            CouplingAuto = true;
        }
        [DataMember] public bool CouplingAuto { get; set; }
        [DataMember] public CouplingType Coupling { get; set; }
        [DataMember] public bool ApplyCoupling { get; set; }
        [DataMember] public bool GuardsEnabled { get; set; }
        [DataMember] public bool ApplyGuardsEnabled { get; set; }
        /// <summary>
        /// The obsolete Cmr* members are kept only so older files still load; OnDeserialized copies
        /// their values into the Cmf* members.
        /// </summary>
        [DataMember, JsonDeserializeOnly]
        [Obsolete("Use CmfSource instead.")] public bool CmrState { get; set; }
        [DataMember, JsonDeserializeOnly]
        [Obsolete("Use CmfSource instead.")] public CmfSources CmrSource { get; set; }
        [DataMember, JsonDeserializeOnly]
        [Obsolete("Use ApplyCmfSource instead.")] public bool? ApplyCmrSource { get; set; }
        [DataMember] public bool CmfState { get; set; }
        [DataMember] public CmfSources CmfSource { get; set; }
        [DataMember] public bool ApplyCmfSource { get; set; }
        [DataMember] public double CurrentRange { get; set; }
        [DataMember] public bool ApplyCurrentRange { get; set; }
        [DataMember] public bool DisableOnCompliance { get; set; }
        [DataMember] public bool ApplyDisableOnCompliance { get; set; }
        public override string HelpContext => HelpContextString;
        /// <summary>
        /// Sets every field declared here, plus AutoRangeEnabled, on the clone returned by
        /// base.Copy; the cast requires that clone to be of this type. The obsolete Cmr* fields are
        /// copied too, because Equals compares them.
        /// </summary>
        public override DeviceSettings Copy()
        {
            var o = (M81BcsBalancedCurrentSourceSettings)base.Copy();
            o.CouplingAuto = CouplingAuto;
            o.Coupling = Coupling;
            o.ApplyCoupling = ApplyCoupling;
            o.GuardsEnabled = GuardsEnabled;
            o.ApplyGuardsEnabled = ApplyGuardsEnabled;
            o.CmrState = CmrState;
            o.CmrSource = CmrSource;
            o.ApplyCmrSource = ApplyCmrSource;
            o.CmfState = CmfState;
            o.CmfSource = CmfSource;
            o.ApplyCmfSource = ApplyCmfSource;
            o.CurrentRange = CurrentRange;
            o.ApplyCurrentRange = ApplyCurrentRange;
            o.AutoRangeEnabled = AutoRangeEnabled;
            o.DisableOnCompliance = DisableOnCompliance;
            o.ApplyDisableOnCompliance = ApplyDisableOnCompliance;
            return o;
        }
        /// <summary>
        /// Returns false for null or any other type. Otherwise it needs base equality and a match
        /// on every field that Copy sets; CurrentRange, a double, is the one field compared through
        /// MathHelper.AreEqual instead of ==.
        /// </summary>
        public override bool Equals(object other)
        {
            var o = other as M81BcsBalancedCurrentSourceSettings;
            if (o == null)
            {
                return false;
            }
            bool equal = base.Equals(other)
                         && CouplingAuto == o.CouplingAuto
                         && Coupling == o.Coupling
                         && ApplyCoupling == o.ApplyCoupling
                         && GuardsEnabled == o.GuardsEnabled
                         && ApplyGuardsEnabled == o.ApplyGuardsEnabled
                         && CmrState == o.CmrState
                         && CmrSource == o.CmrSource
                         && ApplyCmrSource == o.ApplyCmrSource
                         && CmfState == o.CmfState
                         && CmfSource == o.CmfSource
                         && ApplyCmfSource == o.ApplyCmfSource
                         && MathHelper.AreEqual(CurrentRange, o.CurrentRange, 9)
                         && ApplyCurrentRange == o.ApplyCurrentRange
                         && AutoRangeEnabled == o.AutoRangeEnabled
                         && DisableOnCompliance == o.DisableOnCompliance
                         && ApplyDisableOnCompliance == o.ApplyDisableOnCompliance;
            return equal;
        }
        /// <summary>
        /// Uses only the base hash, so the fields added here never change it.
        /// </summary>
        public override int GetHashCode() => base.GetHashCode();
        public override void ShowProperties(Prism.Regions.IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            ShowPropertiesHelper(regionManager, "M81BcsBalancedCurrentSourceSettingsView", deviceSettings);
        }

        /// <summary>
        /// Gives a fresh instance that carries the constructor defaults.
        /// </summary>
        protected override DeviceSettings CreateNewSettings()
        {
            return new M81BcsBalancedCurrentSourceSettings();
        }

        protected override FluentValidation.Results.ValidationResult Validate()
        {
            if (validator == null)
            {
                validator = new M81BcsBalancedCurrentSourceSettingsValidator();
            }
            return validator.Validate(this);
        }
        /// <summary>
        /// Runs after each deserialization to bring older settings files up to date.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            if (CurrentInterface == null)
            {
                // There was no CurrentInterface setting value in previous settings files so when deserializing
                // those files preset it to "Hosted".
                CurrentInterface = "Hosted";
            }
            // Example: an older file with ApplyCmrSource true, CmrState false and CmrSource
            // Internal ends with ApplyCmfSource true, CmfState false and CmfSource Internal,
            // replacing any Cmf values read from the same file.
            if (ApplyCmrSource.HasValue)
            {
                ApplyCmfSource = ApplyCmrSource.Value;
                CmfSource = CmrSource;
                CmfState = CmrState;
            }
        }
    }
}
