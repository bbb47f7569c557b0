using System.Runtime.Serialization;
using MCSPlatformCommon.Settings;
using Prism.Regions;

namespace PrisaDex.Measures
{
    /// <summary>
    /// Represents parameters to configure an M81 BNC adapter voltage measure driver.
    /// </summary>
    /// <seealso cref="M81MeasureSettingsBase" />
    [DataContract(Namespace = "")]
    public sealed class M81BncAdapterMeasureSettings : M81MeasureSettingsBase
    {
        /// <summary>
        /// The help context string for the driver settings.
        /// </summary>
        public const string HelpContextString = "M81BncAdapterMeasureDriverSettings.html";

        /// <summary>
        /// Name of this driver type.
        /// </summary>
        public const string DriverName = "M81BncMeasure";

        /// <summary>
        /// Initializes an instance of <see cref="M81BncAdapterMeasureSettings"/>.
        /// </summary>
        public M81BncAdapterMeasureSettings()
        {
            // Name holds the driver type name, so every instance of these settings identifies as
            // the BNC measure driver.
            Name = DriverName;
            InstrumentSignature = "M81 Bnc Adapter Voltage Measure";
        }

        /// <inheritdoc />
        public override string HelpContext => HelpContextString;

        /// <inheritdoc />
        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            ShowPropertiesHelper(regionManager, "M81BncAdapterMeasureSettingsView",
                deviceSettings);
        }

        /// <inheritdoc />
        public override bool Equals(object other)
        {
            // Only objects of this exact sealed type can be equal; all remaining field comparison
            // is left to the base.
            if (!(other is M81BncAdapterMeasureSettings))
            {
                return false;
            }

            return base.Equals(other);
        }

        /// <inheritdoc />
        public override DeviceSettings Copy()
        {
            // The cast holds because CreateNewSettings below supplies an instance of this type for
            // the base copy.
            return (M81BncAdapterMeasureSettings) base.Copy();
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Overridden with Equals so that equal settings keep equal hash codes; it adds no
            // fields of its own.
            return base.GetHashCode();
        }

        /// <inheritdoc />
        protected override DeviceSettings CreateNewSettings()
        {
            // Called by the base copy logic, so each copy starts as a fresh instance of this type.
            return new M81BncAdapterMeasureSettings();
        }
    }
}
