/*
 * Holds the saved configuration of an M81 measure module as a DeviceSettings subclass. Most
 * settings are a value paired with an Apply flag, and each is a DataMember so it can be written
 * and read by data-contract and JSON serialization. The constructor sets defaults and registers a
 * single hosted communication interface. Obsolete nullable members act as one-way migration shims:
 * when a serializer assigns them a value, their setters forward it into the current property and
 * raise a change notification. OnDeserialized then clamps some values and moves the old FIR fields
 * into their replacements. Copy and Equals each list this class's current properties by hand, so a
 * new setting must be added to both.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using FluentValidation.Results;
using PrisaDex.Measures.Validators;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Newtonsoft.Json;
using Prism.Ioc;
using Prism.Regions;

namespace PrisaDex.Measures
{
    [DataContract(Namespace = "")]
    public abstract class M81MeasureSettingsBase : DeviceSettings
    {
        /// <summary>
        /// Seconds; this is the value the constructor gives ReadTimeoutInSeconds.
        /// </summary>
        public const int DefaultReadTimeoutInSeconds = 60;
        /// <summary>
        /// Created on the first Validate call and reused for later validations of this instance.
        /// </summary>
        private M81MeasureSettingsBaseValidator validator;

        /// <summary>
        /// These defaults only reach instances built through a constructor. DataContractSerializer
        /// creates objects without running it, so data-contract loading relies on the stored
        /// members and on OnDeserialized.
        /// </summary>
        protected M81MeasureSettingsBase()
        {
            CommunicationLoggerName = "NotUsed";
            // Must come after the logger-name assignment, because the hosted interface settings
            // copy CommunicationLoggerName when they are created.
            InitializeCommunicationInterfaces();

            // Set reasonable defaults
            PreferredDisplayMode = M81MeasureDisplayMode.DC;

            LowpassCornerFrequency = FilterCornerFrequency.None;
            HighpassCornerFrequency = FilterCornerFrequency.None;
            FilterOptimization = FilterOptimization.Reserve;

            AveragingTime = 1;

            LockInTimeConstant = 0.1;
            ReferenceHarmonic = 1;
            AutoRangeEnabled = true;
            LockInAveragingFilterEnabled = true;
            LockInHighpassDigitalFilterEnabled = true;

            ReferenceCycles = 1;

            LockInRolloff = LockInFilterRolloff.R12;

            ReadTimeoutInSeconds = DefaultReadTimeoutInSeconds;

            TraditionalLowpassFilterEnabled = true;
        }

        public override DriverCategory DriverCategory => DriverCategory.M81MeasureModule;

        [DataMember]
        public bool ApplyPreferredDisplayMode { get; set; }

        [DataMember]
        public M81MeasureDisplayMode PreferredDisplayMode { get; set; }

        [DataMember]
        public double AveragingTime { get; set; }

        [DataMember]
        public bool ApplyAveragingTime { get; set; }

        [DataMember]
        public MeasureMode Mode { get; set; }

        [DataMember]
        public bool ApplyMode { get; set; }

        [DataMember]
        public bool FilterEnabled { get; set; }

        [DataMember]
        public bool ApplyFilterEnabled { get; set; }

        [DataMember]
        public bool TraditionalLowpassFilterEnabled { get; set; }

        [DataMember]
        public bool ApplyTraditionalLowpassFilterEnabled { get; set; }

        [DataMember]
        [JsonConverter(typeof(FilterCornerFrequencyJsonConverter))]
        public FilterCornerFrequency LowpassCornerFrequency { get; set; }

        [DataMember]
        public bool ApplyLowpassCornerFrequency { get; set; }

        [DataMember]
        public FilterRolloff LowpassRolloff { get; set; }

        [DataMember]
        public bool ApplyLowpassRolloff { get; set; }

        [DataMember]
        [JsonConverter(typeof(FilterCornerFrequencyJsonConverter))]
        public FilterCornerFrequency HighpassCornerFrequency { get; set; }

        [DataMember]
        public bool ApplyHighpassCornerFrequency { get; set; }

        [DataMember]
        public FilterRolloff HighpassRolloff { get; set; }

        [DataMember]
        public bool ApplyHighpassRolloff { get; set; }

        [DataMember]
        public FilterOptimization FilterOptimization { get; set; }

        [DataMember]
        public bool ApplyFilterOptimization { get; set; }

        [DataMember]
        public bool ApplyReadTimeoutInSeconds { get; set; }

        [DataMember]
        public double ReadTimeoutInSeconds { get; set; }

        /// <summary>
        /// Migration shim for stored data. A non-null value is mapped onto FilterOptimization
        /// (Noise to Noise, Reserve to Reserve) and the backing field is set to null, so the getter
        /// reads null. A null input is ignored. Any other enum value throws
        /// ArgumentOutOfRangeException, which fails the load.
        /// </summary>
        [DataMember]
        [Obsolete]
        public GainAllocationStrategy? GainAllocationStrategy
        {
            get => gainAllocationStrategy;
            set
            {
                if (!value.HasValue)
                    return;

                var v = value.Value;
                switch (v)
                {
                    case PrisaDex.GainAllocationStrategy.Noise:
                        FilterOptimization = FilterOptimization.Noise;
                        gainAllocationStrategy = null;
                        break;

                    case PrisaDex.GainAllocationStrategy.Reserve:
                        FilterOptimization = FilterOptimization.Reserve;
                        gainAllocationStrategy = null;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(value), value, null);
                }
                this.RaisePropertyChanged(nameof(FilterOptimization));
            }
        }

        /// <summary>
        /// Shim that copies a stored flag into ApplyFilterOptimization and notifies listeners. Null
        /// is ignored, and the getter reads null.
        /// </summary>
        [DataMember]
        [Obsolete]
        public bool? ApplyGainAllocationStrategy
        {
            get => applyGainAllocationStrategy;
            set
            {
                if (!value.HasValue)
                {
                    return;
                }
                applyGainAllocationStrategy = null;
                ApplyFilterOptimization = value.Value;
                this.RaisePropertyChanged(nameof(ApplyFilterOptimization));
            }
        }

        [DataMember]
        public double Range { get; set; }

        [DataMember]
        public bool ApplyRange { get; set; }

        [DataMember]
        public bool AutoRangeEnabled { get; set; }

        [DataMember]
        public bool UseAutoPhase { get; set; }

        [DataMember]
        public SourceChannel ReferenceSource { get; set; }

        [DataMember]
        public bool ApplyReferenceSource { get; set; }

        [DataMember]
        public int ReferenceHarmonic { get; set; }

        [DataMember]
        public bool ApplyReferenceHarmonic { get; set; }

        [DataMember]
        public double ReferencePhaseShift { get; set; }

        [DataMember]
        public bool ApplyReferencePhaseShift { get; set; }

        [DataMember]
        public double LockInTimeConstant { get; set; }

        [DataMember]
        public bool ApplyLockInTimeConstant { get; set; }

        [DataMember]
        public LockInFilterRolloff LockInRolloff { get; set; }

        [DataMember]
        public bool ApplyLockInRolloff { get; set; }

        [DataMember]
        public bool ApplyLockInHighpassDigitalFilterEnabled { get; set; }

        [DataMember]
        public bool LockInHighpassDigitalFilterEnabled { get; set; }

        /// <summary>
        /// OnDeserialized copies these four obsolete members into the averaging-filter and
        /// reference-cycle settings, but only when ApplyLockInFirEnabled holds a value.
        /// </summary>
        [DataMember]
        [JsonDeserializeOnly]
        [Obsolete]
        public bool LockInFirEnabled { get; set; }

        [DataMember]
        [JsonDeserializeOnly]
        [Obsolete]
        public bool? ApplyLockInFirEnabled { get; set; }

        [DataMember]
        [JsonDeserializeOnly]
        [Obsolete]
        public int FirCycles { get; set; }

        [DataMember]
        [JsonDeserializeOnly]
        [Obsolete]
        public bool ApplyFirCycles { get; set; }

        [DataMember]
        public bool LockInAveragingFilterEnabled { get; set; }

        [DataMember]
        public bool ApplyLockInAveragingFilterEnabled { get; set; }

        [DataMember]
        public int ReferenceCycles { get; set; }

        [DataMember]
        public bool ApplyReferenceCycles { get; set; }

        /// <summary>
        /// Shim that forwards a stored channel into ResistanceSource. Null is ignored, and the
        /// getter reads null.
        /// </summary>
        [DataMember]
        [Obsolete]
        public SourceChannel? ResistanceReferenceSource
        {
            get => resistanceReferenceSource;
            set
            {
                if (!value.HasValue)
                {
                    return;
                }
                resistanceReferenceSource = null;
                ResistanceSource = value.Value;
                this.RaisePropertyChanged(nameof(ResistanceSource));
            }
        }
        [DataMember]
        public SourceChannel ResistanceSource { get; set; }

        /// <summary>
        /// Shim that forwards a stored flag into ApplyResistanceSource, in the same way as the
        /// channel shim above.
        /// </summary>
        [DataMember]
        [Obsolete]
        public bool? ApplyResistanceReferenceSource
        {
            get => applyResistanceReferenceSource;
            set
            {
                if (!value.HasValue)
                {
                    return;
                }
                applyResistanceReferenceSource = null;
                ApplyResistanceSource = value.Value;
                this.RaisePropertyChanged(nameof(ApplyResistanceSource));
            }
        }
        [DataMember]
        public bool ApplyResistanceSource { get; set; }

        public override string HelpTarget => "M81SourceMeasureSystemDriverModule";

        #region Deserialization Only

        /// <summary>
        /// Private, so only this class or a serializer can set it. The flag is copied into
        /// ApplyPreferredDisplayMode only if Mode already holds Lia when this setter runs.
        /// Otherwise the value is dropped and the backing field stays null.
        /// </summary>
        [DataMember]
        [Obsolete]
        private bool? ApplyPreferredLiaDisplayMode
        {
            get => applyPreferredLiaDisplayMode;
            set
            {
                if (!value.HasValue)
                    return;

                if (Mode != MeasureMode.Lia)
                {
                    return;
                }

                ApplyPreferredDisplayMode = value.Value;
                applyPreferredLiaDisplayMode = null;
                this.RaisePropertyChanged(nameof(ApplyPreferredDisplayMode));
            }
        }

        /// <summary>
        /// Maps X_Y to Rectangular and R_Theta to Polar without checking Mode, unlike the flag shim
        /// above. A null value is ignored, and any other value throws ArgumentOutOfRangeException.
        /// </summary>
        [DataMember]
        [Obsolete]
        private LiaDisplayMode? PreferredLiaDisplayMode
        {
            get => preferredLiaDisplayMode;
            set
            {
                if (!value.HasValue)
                    return;

                switch (value)
                {
                    case LiaDisplayMode.X_Y:
                        PreferredDisplayMode = M81MeasureDisplayMode.Rectangular;
                        preferredLiaDisplayMode = null;
                        break;
                    case LiaDisplayMode.R_Theta:
                        PreferredDisplayMode = M81MeasureDisplayMode.Polar;
                        preferredLiaDisplayMode = null;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(value), value, null);
                }
                this.RaisePropertyChanged(nameof(PreferredDisplayMode));
            }
        }

        /// <summary>
        /// Backing fields for the shims. Nothing in this class stores a non-null value in them, so
        /// each shim getter returns null.
        /// </summary>
        private bool? applyPreferredLiaDisplayMode;
        private LiaDisplayMode? preferredLiaDisplayMode;
        private bool? applyGainAllocationStrategy;
        private GainAllocationStrategy? gainAllocationStrategy;
        private bool? applyResistanceReferenceSource;
        private SourceChannel? resistanceReferenceSource;

        #endregion

        /// <summary>
        /// The cast requires base.Copy to return an instance of the runtime subclass. The obsolete
        /// shims are not copied, since their data already sits in the current properties.
        /// </summary>
        public override DeviceSettings Copy()
        {
            var settings = (M81MeasureSettingsBase) base.Copy();
            settings.ApplyPreferredDisplayMode = ApplyPreferredDisplayMode;
            settings.PreferredDisplayMode = PreferredDisplayMode;
            settings.AveragingTime = AveragingTime;
            settings.ApplyAveragingTime = ApplyAveragingTime;
            settings.Mode = Mode;
            settings.ApplyMode = ApplyMode;
            settings.FilterEnabled = FilterEnabled;
            settings.ApplyFilterEnabled = ApplyFilterEnabled;
            settings.LowpassCornerFrequency = LowpassCornerFrequency;
            settings.ApplyLowpassCornerFrequency = ApplyLowpassCornerFrequency;
            settings.TraditionalLowpassFilterEnabled = TraditionalLowpassFilterEnabled;
            settings.ApplyTraditionalLowpassFilterEnabled = ApplyTraditionalLowpassFilterEnabled;
            settings.LowpassRolloff = LowpassRolloff;
            settings.ApplyLowpassRolloff = ApplyLowpassRolloff;
            settings.HighpassCornerFrequency = HighpassCornerFrequency;
            settings.ApplyHighpassCornerFrequency = ApplyHighpassCornerFrequency;
            settings.HighpassRolloff = HighpassRolloff;
            settings.ApplyHighpassRolloff = ApplyHighpassRolloff;
            settings.FilterOptimization = FilterOptimization;
            settings.ApplyFilterOptimization = ApplyFilterOptimization;
            settings.Range = Range;
            settings.ApplyRange = ApplyRange;
            settings.AutoRangeEnabled = AutoRangeEnabled;
            settings.ReferenceSource = ReferenceSource;
            settings.ApplyReferenceSource = ApplyReferenceSource;
            settings.ReferenceHarmonic = ReferenceHarmonic;
            settings.ApplyReferenceHarmonic = ApplyReferenceHarmonic;
            settings.ReferencePhaseShift = ReferencePhaseShift;
            settings.ApplyReferencePhaseShift = ApplyReferencePhaseShift;
            settings.LockInTimeConstant = LockInTimeConstant;
            settings.ApplyLockInTimeConstant = ApplyLockInTimeConstant;
            settings.LockInRolloff = LockInRolloff;
            settings.ApplyLockInRolloff = ApplyLockInRolloff;
            settings.LockInHighpassDigitalFilterEnabled = LockInHighpassDigitalFilterEnabled;
            settings.ApplyLockInHighpassDigitalFilterEnabled = ApplyLockInHighpassDigitalFilterEnabled;
            settings.LockInAveragingFilterEnabled = LockInAveragingFilterEnabled;
            settings.ApplyLockInAveragingFilterEnabled = ApplyLockInAveragingFilterEnabled;
            settings.ReferenceCycles = ReferenceCycles;
            settings.ApplyReferenceCycles = ApplyReferenceCycles;
            settings.UseAutoPhase = UseAutoPhase;
            settings.ApplyResistanceSource = ApplyResistanceSource;
            settings.ResistanceSource = ResistanceSource;

            settings.ApplyReadTimeoutInSeconds = ApplyReadTimeoutInSeconds;
            settings.ReadTimeoutInSeconds = ReadTimeoutInSeconds;
            return settings;
        }

        /// <summary>
        /// Uses non-short-circuit &amp; so every comparison is evaluated even after a mismatch.
        /// Doubles go through MathHelper.AreEqual, and Range is compared with an extra argument of
        /// 10. The obsolete shims take no part in the comparison.
        /// </summary>
        public override bool Equals(object other)
        {
            // Returns false for null and for any object not derived from this class.
            var theirs = other as M81MeasureSettingsBase;
            if (theirs is null)
            {
                return false;
            }

            var result = base.Equals(other) &
                         (PreferredDisplayMode == theirs.PreferredDisplayMode) &
                         (ApplyPreferredDisplayMode == theirs.ApplyPreferredDisplayMode) &
                         MathHelper.AreEqual(AveragingTime, theirs.AveragingTime) &
                         (ApplyAveragingTime == theirs.ApplyAveragingTime) &
                         (Mode == theirs.Mode) &
                         (ApplyMode == theirs.ApplyMode) &
                         (FilterEnabled == theirs.FilterEnabled) &
                         (ApplyFilterEnabled == theirs.ApplyFilterEnabled) &
                         (LowpassCornerFrequency == theirs.LowpassCornerFrequency) &
                         (ApplyLowpassCornerFrequency == theirs.ApplyLowpassCornerFrequency) &
                         (LowpassRolloff == theirs.LowpassRolloff) &
                         (ApplyLowpassRolloff == theirs.ApplyLowpassRolloff) &
                         (HighpassCornerFrequency == theirs.HighpassCornerFrequency) &
                         (ApplyHighpassCornerFrequency == theirs.ApplyHighpassCornerFrequency) &
                         (HighpassRolloff == theirs.HighpassRolloff) &
                         (ApplyHighpassRolloff == theirs.ApplyHighpassRolloff) &
                         (FilterOptimization == theirs.FilterOptimization) &
                         (ApplyFilterOptimization == theirs.ApplyFilterOptimization) &
                         MathHelper.AreEqual(Range, theirs.Range, 10) &
                         (ApplyRange == theirs.ApplyRange) &
                         (AutoRangeEnabled == theirs.AutoRangeEnabled) &
                         (ReferenceSource == theirs.ReferenceSource) &
                         (ApplyReferenceSource == theirs.ApplyReferenceSource) &
                         (ReferenceHarmonic == theirs.ReferenceHarmonic) &
                         (ApplyReferenceHarmonic == theirs.ApplyReferenceHarmonic) &
                         MathHelper.AreEqual(ReferencePhaseShift, theirs.ReferencePhaseShift) &
                         (ApplyReferencePhaseShift == theirs.ApplyReferencePhaseShift) &
                         MathHelper.AreEqual(LockInTimeConstant, theirs.LockInTimeConstant) &
                         (ApplyLockInTimeConstant == theirs.ApplyLockInTimeConstant) &
                         (TraditionalLowpassFilterEnabled == theirs.TraditionalLowpassFilterEnabled) &
                         (ApplyTraditionalLowpassFilterEnabled == theirs.ApplyTraditionalLowpassFilterEnabled) &
                         (LockInRolloff == theirs.LockInRolloff) &
                         (ApplyLockInRolloff == theirs.ApplyLockInRolloff) &
                         (LockInHighpassDigitalFilterEnabled == theirs.LockInHighpassDigitalFilterEnabled) &
                         (ApplyLockInHighpassDigitalFilterEnabled == theirs.ApplyLockInHighpassDigitalFilterEnabled) &
                         (LockInAveragingFilterEnabled == theirs.LockInAveragingFilterEnabled) &
                         (ApplyLockInAveragingFilterEnabled == theirs.ApplyLockInAveragingFilterEnabled) &
                         (ReferenceCycles == theirs.ReferenceCycles) &
                         (ApplyReferenceCycles == theirs.ApplyReferenceCycles) &
                         (UseAutoPhase == theirs.UseAutoPhase) &
                         (ApplyResistanceSource == theirs.ApplyResistanceSource) &
                         (ResistanceSource == theirs.ResistanceSource) &
                         (ApplyReadTimeoutInSeconds == theirs.ApplyReadTimeoutInSeconds) &
                         MathHelper.AreEqual(ReadTimeoutInSeconds, theirs.ReadTimeoutInSeconds);
            return result;
        }

        /// <summary>
        /// Delegates to the base hash and uses none of this class's own fields.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Replaces any registered interfaces with a single hosted interface for the measure
        /// module, then selects it by name, so CurrentInterface names that one entry.
        /// </summary>
        protected void InitializeCommunicationInterfaces()
        {
            SupportedInterfaces.Clear();

            var hostedSettings = new M81HostedSettings
            {
                ModuleType = ModuleType.Measure,
                HostDeviceType = typeof(M81SourceMeasureSystemDriver),
                CommunicationLoggerName = CommunicationLoggerName,
            };

            SupportedInterfaces.Add(hostedSettings);

            CurrentInterface = SupportedInterfaces.First().Name;
        }

        /// <summary>
        /// Logs the request, then asks Prism to navigate the settings tab region to viewName. It
        /// passes deviceSettings under the key "DeviceSettings" and uses NavigationUtility.Callback
        /// as the completion callback.
        /// </summary>
        protected void ShowPropertiesHelper(IRegionManager regionManager, string viewName, DeviceSettings deviceSettings)
        {
            // Resolved through the global ContainerLocator, so the Prism container must be set up
            // before this runs.
            var logger = ContainerLocator.Container.Resolve<MLInfrastructure.Interfaces.ILoggerFacade>();
            logger.Log($"Show settings for {InstrumentSignature} driver");

            var parameters = new NavigationParameters
            {
                {"DeviceSettings", deviceSettings}
            };
            regionManager.RequestNavigate("DeviceSettingsTabRegion", viewName, NavigationUtility.Callback, parameters);
        }

        protected override ValidationResult Validate()
        {
            if (validator == null)
            {
                validator = new M81MeasureSettingsBaseValidator();
            }
            return validator.Validate(this);
        }

        /// <summary>
        /// Runs after a serializer has filled the members, repairing stored values and carrying old
        /// FIR data forward.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // A stored Range of 0 with auto range off is turned into auto range. A nonzero Range
            // leaves AutoRangeEnabled as stored.
            if (!AutoRangeEnabled && MathHelper.AreEqual(0, Range, 10))
                AutoRangeEnabled = true;

            // Floors apply only to settings flagged to be applied. For example, AveragingTime
            // 0.001 with ApplyAveragingTime true becomes 0.01, but stays 0.001 when the flag is
            // false. Likewise, ReferenceHarmonic 0 with its flag set becomes 1.
            if (ApplyAveragingTime && AveragingTime < 0.01)
                AveragingTime = 0.01;

            if (ApplyReferenceHarmonic && ReferenceHarmonic < 1)
                ReferenceHarmonic = 1;

            // A value here marks old FIR data, which then overwrites both the averaging-filter
            // pair and the reference-cycle pair. ReferenceCycles takes FirCycles even when
            // FirCycles is 0.
            if (ApplyLockInFirEnabled.HasValue)
            {
                ApplyLockInAveragingFilterEnabled = ApplyLockInFirEnabled.Value;
                LockInAveragingFilterEnabled = LockInFirEnabled;
                ApplyReferenceCycles = ApplyFirCycles;
                ReferenceCycles = FirCycles;
            }
        }
    }
}
