/*
 * Holds the voltage module's coupling and input configuration, each with an Apply flag, on top of
 * the shared M81 measure settings. It is serialized as a data contract with an empty namespace.
 * Equals and Copy extend the base so that comparisons and copies include the four added members.
 * Validate builds one validator on first use and reuses it on later calls.
 */
using System.Runtime.Serialization;

using PrisaDex.MLInfrastructure.Interfaces;
using MCSPlatformCommon.Settings;
using Prism.Regions;

using FluentValidation.Results;

using PrisaDex.Measures.Validators;
using MCSPlatformCommon.Interfaces;

namespace PrisaDex.Measures
{
    [DataContract(Namespace = "")]
    public sealed class M81VoltageMeasureSettings : M81MeasureSettingsBase
    {
        public const string HelpContextString = "M81VMDriverSettings.html";

        public const string DriverName = "M81Vm";

        /// <summary>
        /// New settings default to DC coupling and AB input configuration. Both Apply flags start
        /// false, so neither value is sent by ApplySettings until its flag is set.
        /// </summary>
        public M81VoltageMeasureSettings()
        {
            Name = DriverName;
            InstrumentSignature = "M81 VM Voltage Measure";
            Coupling = CouplingType.Dc;
            InputConfiguration = MeasurementInputConfiguration.Ab;
        }

        [DataMember]
        public CouplingType Coupling { get; set; }

        [DataMember]
        public bool ApplyCoupling { get; set; }

        [DataMember]
        public MeasurementInputConfiguration InputConfiguration { get; set; }

        [DataMember]
        public bool ApplyInputConfiguration { get; set; }

        public override string HelpContext
        {
            get { return HelpContextString; }
        }

        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            ShowPropertiesHelper(regionManager, "M81VoltageMeasureSettingsView", deviceSettings);
        }

        public override bool Equals(object other)
        {
            M81VoltageMeasureSettings same = other as M81VoltageMeasureSettings;
            if (same == null)
            {
                return false;
            }

            // Base fields are compared first; the cast above already returns false for null and
            // for other settings types.
            return
                base.Equals(other) &&
                Coupling == same.Coupling &&
                ApplyCoupling == same.ApplyCoupling &&
                InputConfiguration == same.InputConfiguration &&
                ApplyInputConfiguration == same.ApplyInputConfiguration;
        }

        public override DeviceSettings Copy()
        {
            // The cast succeeds only when base.Copy returns an M81VoltageMeasureSettings.
            M81VoltageMeasureSettings copy = (M81VoltageMeasureSettings)base.Copy();
            copy.Coupling = Coupling;
            copy.ApplyCoupling = ApplyCoupling;
            copy.InputConfiguration = InputConfiguration;
            copy.ApplyInputConfiguration = ApplyInputConfiguration;
            return copy;
        }

        public override int GetHashCode()
        {
            // Only the base hash is used, which leaves instances that differ only in the four
            // added members with the same hash.
            return base.GetHashCode();
        }

        M81VoltageMeasureSettingsValidator validator;

        protected override ValidationResult Validate()
        {
            if (validator == null)
            {
                validator = new M81VoltageMeasureSettingsValidator();
            }

            return validator.Validate(this);
        }

        protected override DeviceSettings CreateNewSettings() { return new M81VoltageMeasureSettings(); }
    }
}
