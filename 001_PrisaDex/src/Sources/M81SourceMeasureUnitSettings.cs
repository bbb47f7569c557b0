using FluentValidation.Results;
using PrisaDex.Measures;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure;
using PrisaDex.Sources.Validators;
using Prism.Ioc;
using Prism.Regions;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace PrisaDex.Sources
{
    /// <summary>
    /// Saved defaults for the M81 source-measure unit; only members marked DataMember are persisted
    /// by the data contract serializer.
    /// </summary>
    [DataContract(Namespace = "")]
    public class M81SourceMeasureUnitSettings: M81SourceSettingsBase
    {
        /// <summary>
        /// Hides the base DriverName constant; also assigned to Name in the constructor.
        /// </summary>
        public new const string DriverName = "M81Smu";
        public new const string HelpContextString = "M81SourceMeasureUnitSettings.html";

        #region Private fields

        private M81SourceMeasureUnitSettingsValidator validator;

        #endregion

        public M81SourceMeasureUnitSettings()
        {
            // Must be created before Name is set, because the Name setter writes through to
            // GeneralMeasureSettings and would throw on null.
            GeneralMeasureSettings = new M81SmuMeasureSettings();

            Name = DriverName;

            // Set before the hosted interface is built below so that interface copies this logger
            // name.
            CommunicationLoggerName = "NotUsed";
            InstrumentSignature = "M81 Source Measure Unit";

            // Drops any interfaces the base added, leaving the hosted interface as the only
            // supported one, so First() below is that entry.
            SupportedInterfaces.Clear();
            var hostedSettings = new M81SourceMeasureUnitHostedSettings()
            {
                HostDeviceType = typeof(M81SourceMeasureSystemDriver),
                CommunicationLoggerName = this.CommunicationLoggerName
            };
            this.SupportedInterfaces.Add(hostedSettings);

            // Picks the single hosted interface, so CurrentInterfaceSettings casts to
            // M81SourceMeasureUnitHostedSettings in MeasureChannelEnabled.
            this.CurrentInterface = this.SupportedInterfaces.First().Name;
            
            SourceMode = SourceMode.Voltage;
            Shape = SourceShape.Sine;
            // Overwritten below with 10 and -10; the later assignments are the ones that take
            // effect.
            OutputLimitHigh = 0.1;
            OutputLimitLow = -0.1;
            MeasureFunction = MeasureFunction.Voltage;
            Frequency = 1000;
            Amplitude = 0;
            CurrentSourceAmplitude = 0;
            DcOffset = 0.0;
            CurrentSourceDcOffset = 0.0;
            VoltageSourceRange = 0.01;
            VoltageMeasureRange = 0.01;
            VoltageMeasureSenseMode = VoltageSenseMode.Local;
            SyncEnabled = false;
            SyncPhaseShift = 0;
            OutputLimitHigh = 10.0;
            OutputLimitLow = -10;
            CurrentSourceOutputLimitHigh = 0.1;
            CurrentSourceOutputLimitLow = -0.1;
            ProtectionLimitHigh = 0.1;
            ProtectionLimitLow = -0.1;
            VoltageProtectionLimitHigh = 10.0;
            VoltageProtectionLimitLow = -10.0;
            MaxCurrent = 0.1;
            CurrentSourceAutoRangeEnabled = true;
            AutoRangeEnabled  = true;
            // Repeats the assignment two lines above; the value stays true.
            CurrentSourceAutoRangeEnabled = true;
            VoltageMeasureAutoRangeEnabled = true;
            CurrentMeasureAutoRangeEnabled = true;
            VoltageSense = VoltageSenseMode.Local;
            ReadbackAveragingTime = 3;
        }

        /// <summary>
        /// Sealed so subclasses cannot bypass keeping GeneralMeasureSettings.Name in step with this
        /// Name.
        /// </summary>
        public sealed override string Name
        {
            get => base.Name;
            set
            {
                base.Name = value;
                // Skipped while GeneralMeasureSettings is null, e.g. when a load sets Name before
                // it exists; the loaded measure settings bring their own name.
                this.GeneralMeasureSettings?.Name = value;
            }
        }

        #region Settings Properties

        [DataMember]
        public M81SmuMeasureSettings GeneralMeasureSettings { get; set; }

        /// <summary>
        /// Not a DataMember; read live from the current interface and throws InvalidCastException
        /// if that interface is not the hosted settings type.
        /// </summary>
        public bool MeasureChannelEnabled
        {
            get
            {
                return ((M81SourceMeasureUnitHostedSettings)this.CurrentInterfaceSettings).MeasureChannelEnabled;
            }
        }

        [DataMember]
        public double CurrentAmplitudeAtFinish { get; set; }

        [DataMember]
        public double  CurrentSourceDcOffset { get; set; }

        [DataMember]
        public MeasureFunction MeasureFunction { get; set; }

        [DataMember]
        public bool GuardsEnabled { get; set; }

        [DataMember]
        public bool ApplyGuardsEnabled { get; set; }

        [DataMember]
        public double VoltageSourceRange { get; set; }

        [DataMember]
        public bool ApplyVoltageSourceRange { get; set; }

        [DataMember]
        public double CurrentSourceAmplitude { get; set; }

        [DataMember]
        public double CurrentSourceRange { get; set; }

        [DataMember]
        public bool ApplyCurrentSourceRange { get; set; }

        [DataMember]
        public bool CurrentSourceAutoRangeEnabled { get; set; }

        [DataMember]
        public double VoltageMeasureRange { get; set; }

        [DataMember]
        public bool ApplyVoltageMeasureRange { get; set; }

        [DataMember]
        public VoltageSenseMode VoltageMeasureSenseMode { get; set; }

        [DataMember]
        public bool ApplyVoltageMeasureSenseMode { get; set; }

        [DataMember]
        public double CurrentMeasureRange { get; set; }

        [DataMember]
        public bool ApplyCurrentMeasureRange { get; set; }

        [DataMember]
        public double MaxCurrent { get; set; }

        [DataMember]
        public bool ApplyMaxCurrent { get; set; }

        [DataMember]
        public bool VoltageMeasureAutoRangeEnabled { get; set; }

        [DataMember]
        public bool CurrentMeasureAutoRangeEnabled { get; set; }

        [DataMember]
        public double CurrentSourceOutputLimitHigh { get; set; }

        [DataMember]
        public bool ApplyCurrentSourceOutputLimitHigh { get; set; }

        [DataMember]
        public double CurrentSourceOutputLimitLow { get; set; }

        [DataMember]
        public bool ApplyCurrentSourceOutputLimitLow { get; set; }

        [DataMember]
        public double VoltageProtectionLimitHigh { get; set; }

        [DataMember]
        public bool ApplyVoltageProtectionLimitHigh { get; set; }

        [DataMember]
        public double VoltageProtectionLimitLow { get; set; }

        [DataMember]
        public bool ApplyVoltageProtectionLimitLow { get; set; }

        [DataMember]
        public bool DisableOnCompliance { get; set; }

        [DataMember]
        public bool ApplyDisableOnCompliance { get; set; }

        [DataMember]
        public VoltageSenseMode VoltageSense { get; set; }

        [DataMember]
        public bool ApplyVoltageSense { get; set; }

        [DataMember]
        public double ReadbackAveragingTime { get; set; }

        [DataMember]
        public bool ApplyReadbackAveragingTime { get; set; }

        #endregion

        #region DeviceSetting overrides

        /// <summary>
        /// Gets the HelpContext.
        /// </summary>
        public override string HelpContext
        {
            get
            {
                return HelpContextString;
            }
        }

        /// <summary>
        /// Every DataMember added to this class must also be copied here and compared in Equals, or
        /// copies will silently differ from the source.
        /// </summary>
        public override DeviceSettings Copy()
        {
            // base.Copy is expected to create the instance through CreateNewSettings, so the cast
            // to this type holds.
            var clone = (M81SourceMeasureUnitSettings)base.Copy();
            clone.CurrentSourceDcOffset = CurrentSourceDcOffset;
            clone.MeasureFunction = MeasureFunction;
            clone.GuardsEnabled = GuardsEnabled;
            clone.ApplyGuardsEnabled = ApplyGuardsEnabled;
            clone.VoltageSourceRange = VoltageSourceRange;
            clone.ApplyVoltageSourceRange = ApplyVoltageSourceRange;
            clone.CurrentSourceAmplitude = CurrentSourceAmplitude;
            clone.CurrentSourceRange = CurrentSourceRange;
            clone.ApplyCurrentSourceRange = ApplyCurrentSourceRange;
            clone.CurrentSourceAutoRangeEnabled = CurrentSourceAutoRangeEnabled;
            clone.VoltageMeasureRange = VoltageMeasureRange;
            clone.ApplyVoltageMeasureRange = ApplyVoltageMeasureRange;
            clone.VoltageMeasureSenseMode = VoltageMeasureSenseMode;
            clone.ApplyVoltageMeasureSenseMode = ApplyVoltageMeasureSenseMode;
            clone.CurrentMeasureRange = CurrentMeasureRange;
            clone.ApplyCurrentMeasureRange = ApplyCurrentMeasureRange;
            clone.MaxCurrent = MaxCurrent;
            clone.ApplyMaxCurrent = ApplyMaxCurrent;

            // Deep copy: the clone gets its own measure settings, so edits to one do not affect
            // the other.
            clone.GeneralMeasureSettings = (M81SmuMeasureSettings)this.GeneralMeasureSettings.Copy();
            clone.VoltageMeasureAutoRangeEnabled = VoltageMeasureAutoRangeEnabled;
            clone.CurrentMeasureAutoRangeEnabled = CurrentMeasureAutoRangeEnabled;
            clone.CurrentSourceOutputLimitHigh = this.CurrentSourceOutputLimitHigh;
            clone.ApplyCurrentSourceOutputLimitHigh = this.ApplyCurrentSourceOutputLimitHigh;
            clone.CurrentSourceOutputLimitLow = this.CurrentSourceOutputLimitLow;
            clone.ApplyCurrentSourceOutputLimitLow = this.ApplyCurrentSourceOutputLimitLow;
            clone.VoltageProtectionLimitHigh = this.VoltageProtectionLimitHigh;
            clone.ApplyVoltageProtectionLimitHigh = this.ApplyVoltageProtectionLimitHigh;
            clone.VoltageProtectionLimitLow = this.VoltageProtectionLimitLow;
            clone.ApplyVoltageProtectionLimitLow = this.ApplyVoltageProtectionLimitLow;
            clone.DisableOnCompliance = this.DisableOnCompliance;
            clone.ApplyDisableOnCompliance = this.ApplyDisableOnCompliance;
            clone.VoltageSense = this.VoltageSense;
            clone.ApplyVoltageSense = this.ApplyVoltageSense;
            clone.ReadbackAveragingTime = this.ReadbackAveragingTime;
            clone.ApplyReadbackAveragingTime = this.ApplyReadbackAveragingTime;
            clone.CurrentAmplitudeAtFinish = this.CurrentAmplitudeAtFinish;
              
            return clone;
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="other">The object to compare with the current object. </param>
        /// <returns><b>True</b> if the specified object is equal to the current object; otherwise, <b>false</b>.</returns>
        public override bool Equals(object other)
        {
            var settings = other as M81SourceMeasureUnitSettings;
            if (settings == null)
            {
                return false;
            }

            // Some doubles are compared with a precision argument of 9 and others with the default
            // precision, so two settings can compare equal or not depending on which field
            // differs.
            return base.Equals(other) &&            
                   MathHelper.AreEqual(this.CurrentSourceDcOffset, settings.CurrentSourceDcOffset, 9) &&
                   this.MeasureFunction == settings.MeasureFunction &&
                   this.GuardsEnabled == settings.GuardsEnabled &&
                   this.ApplyGuardsEnabled == settings.ApplyGuardsEnabled &&
                   MathHelper.AreEqual(this.VoltageSourceRange, settings.VoltageSourceRange) &&
                   this.ApplyVoltageSourceRange == settings.ApplyVoltageSourceRange &&
                   MathHelper.AreEqual(this.CurrentSourceAmplitude, settings.CurrentSourceAmplitude) &&
                   MathHelper.AreEqual(this.CurrentSourceRange, settings.CurrentSourceRange) &&
                   this.ApplyCurrentSourceRange == settings.ApplyCurrentSourceRange &&
                   this.CurrentSourceAutoRangeEnabled == settings.CurrentSourceAutoRangeEnabled &&
                   MathHelper.AreEqual(this.VoltageMeasureRange, settings.VoltageMeasureRange) &&
                   this.ApplyVoltageMeasureRange == settings.ApplyVoltageMeasureRange &&
                   this.VoltageMeasureSenseMode == settings.VoltageMeasureSenseMode &&
                   this.ApplyVoltageMeasureSenseMode == settings.ApplyVoltageMeasureSenseMode &&
                   MathHelper.AreEqual(this.CurrentMeasureRange, settings.CurrentMeasureRange) &&
                   this.ApplyCurrentMeasureRange == settings.ApplyCurrentMeasureRange &&
                   MathHelper.AreEqual(this.MaxCurrent, settings.MaxCurrent) &&
                   this.ApplyMaxCurrent == settings.ApplyMaxCurrent &&
                   this.VoltageMeasureAutoRangeEnabled == settings.VoltageMeasureAutoRangeEnabled &&
                   this.CurrentMeasureAutoRangeEnabled == settings.CurrentMeasureAutoRangeEnabled &&
                   this.GeneralMeasureSettings.Equals(settings.GeneralMeasureSettings) &&
                   MathHelper.AreEqual(this.CurrentSourceOutputLimitHigh, settings.CurrentSourceOutputLimitHigh, 9) &&
                   this.ApplyCurrentSourceOutputLimitHigh == settings.ApplyCurrentSourceOutputLimitHigh &&
                   MathHelper.AreEqual(this.CurrentSourceOutputLimitLow, settings.CurrentSourceOutputLimitLow, 9) &&
                   this.ApplyCurrentSourceOutputLimitLow == settings.ApplyCurrentSourceOutputLimitLow &&
                   MathHelper.AreEqual(this.VoltageProtectionLimitHigh, settings.VoltageProtectionLimitHigh, 9) &&
                   this.ApplyVoltageProtectionLimitHigh == settings.ApplyVoltageProtectionLimitHigh &&
                   MathHelper.AreEqual(this.VoltageProtectionLimitLow, settings.VoltageProtectionLimitLow, 9) &&
                   this.ApplyVoltageProtectionLimitLow == settings.ApplyVoltageProtectionLimitLow &&
                   settings.DisableOnCompliance == this.DisableOnCompliance &&
                   settings.ApplyDisableOnCompliance == this.ApplyDisableOnCompliance &&
                   settings.VoltageSense == this.VoltageSense &&
                   settings.ApplyVoltageSense == this.ApplyVoltageSense &&
                   MathHelper.AreEqual(this.ReadbackAveragingTime, settings.ReadbackAveragingTime) &&
                   this.ApplyReadbackAveragingTime == settings.ApplyReadbackAveragingTime &&
                   MathHelper.AreEqual(this.CurrentAmplitudeAtFinish, settings.CurrentAmplitudeAtFinish);
        }

        /// <summary>
        /// Serves as a hash function for a particular type. <see cref="M:System.Object.GetHashCode"/> is suitable for use in hashing algorithms and data structures like a hash table.
        /// </summary>
        /// <returns>A hash code for the current <see cref="T:System.Object"/>.</returns>
        public override int GetHashCode()
        {
            // Uses only the base hash, so objects equal under this Equals still hash alike, since
            // every equal pair also satisfies base.Equals.
            return base.GetHashCode();
        }

        /// <summary>
        /// Shows the properties of this object in UI.
        /// </summary>
        /// <param name="regionManager">The region manager.</param>
        /// <param name="deviceSettings">The device settings.</param>
        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            ShowPropertiesHelper(regionManager, "M81SourceMeasureUnitSettingsView", deviceSettings);
        }


        /// <summary>
        /// Creates the new settings.
        /// </summary>
        /// <returns>DeviceSettings.</returns>
        protected override DeviceSettings CreateNewSettings()
        {
            return new M81SourceMeasureUnitSettings();
        }

        /// <summary>
        /// Validates this instance.
        /// </summary>
        /// <returns><see cref="T:ValidationResult" />.</returns>
        protected override ValidationResult Validate()
        {
            // Restores defaults when deserialized data lacks the measure settings, so the
            // validator does not hit a null.
            if (this.GeneralMeasureSettings == null)
            {
                this.GeneralMeasureSettings = new M81SmuMeasureSettings();
            }

            if (this.validator == null)
            {
                this.validator = new M81SourceMeasureUnitSettingsValidator();
            }
            
            return validator.Validate(this);
        }

        /// <summary>
        /// Older saved files may lack CurrentInterface; defaulting to "Hosted" matches the only
        /// interface this type supports.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            // This is for serialized instances from where the property hasn't been deserialized properly
            if (CurrentInterface == null)
            {
                CurrentInterface = "Hosted";
            }
        }

        #endregion
    }
}
