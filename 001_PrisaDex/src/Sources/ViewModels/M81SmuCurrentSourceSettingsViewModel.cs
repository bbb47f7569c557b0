/*
 * Exposes the current-source settings of an M81 source-measure unit to the Settings view. Every
 * value is read and written straight through to the M81SourceMeasureUnitSettings object that the
 * base class holds as Model, so this class keeps no local copy. Each setter runs in the same
 * order: return if the value is unchanged, store it, call ValidateModel, then raise
 * PropertyChanged. Each value has a paired Apply flag, and changing a flag also refreshes a
 * tri-state group toggle that can set several flags at once. The current range uses NaN to mean
 * auto range.
 */
using Prism.Events;
using System.Collections.Generic;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Interfaces;

namespace PrisaDex.Sources.ViewModels
{
    /// <summary>
    /// M81 Current Source settings view model
    /// </summary>
    public class M81SmuCurrentSourceSettingsViewModel : M81SourceSettingsViewModelBase
    {
        #region Fields

        /// <summary>
        /// Kept only to read PreferredCurrentDigits for PreferredUnitDigits; the same instance is
        /// also passed to the base constructor.
        /// </summary>
        private readonly IUserPreferences userPreferences;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes the M81 Current Source Settings View Model.
        /// </summary>
        /// <param name="eventAggregator">Event aggregator to use for event notifications.</param>
        /// <param name="globalExecutionService">The global execution service used to safely run operations.</param>
        /// <param name="systemConfigurationDataService">The system configuration data service to get the M81 System configuration.</param>
        /// <param name="userPreferences">User preferences</param>
        public M81SmuCurrentSourceSettingsViewModel(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService,
            ISystemConfigurationDataService systemConfigurationDataService, IUserPreferences userPreferences)
            : base(eventAggregator, globalExecutionService, systemConfigurationDataService, userPreferences)
        {
            // Heading shown for this view model; the range list below is assigned only here, as
            // AvailableCurrentRanges has no setter.
            Title = "Settings";
            this.userPreferences = userPreferences;

            // Current Source 

            AvailableCurrentRanges = new List<KeyValuePair<string, double>>()
            {
                new KeyValuePair<string, double>("Auto range", double.NaN),
                new KeyValuePair<string, double>("100 mA", 0.1),
                new KeyValuePair<string, double>("10 mA", 0.01),
                new KeyValuePair<string, double>("1 mA", 0.001),
                new KeyValuePair<string, double>("100 µA", 0.0001),
                new KeyValuePair<string, double>("10 µA", 0.00001),
                new KeyValuePair<string, double>("1 µA", 0.000001),
                new KeyValuePair<string, double>("100 nA", 0.0000001),
                new KeyValuePair<string, double>("10 nA", 0.00000001),
                new KeyValuePair<string, double>("1 nA", 0.000000001)
            };

        }
        #endregion

        #region Public properties

        /// <summary>
        /// Digits used to display values on this view, taken from the current-digit preference
        /// because the values edited here are currents.
        /// </summary>
        public override int PreferredUnitDigits
        {
            get
            {
                return userPreferences.PreferredCurrentDigits;
            }
        }

        /// <summary>
        /// Reads and writes CurrentSourceAmplitude on the shared settings object, so the view edits
        /// the model directly.
        /// </summary>
        public override double Amplitude
        {
            get
            {
                return M81SourceMeasureUnitSettings.CurrentSourceAmplitude;
            }
            set
            {
                // Doubles are compared with MathHelper.AreEqual rather than ==, so a value that
                // helper treats as equal leaves the model untouched, skips validation and raises
                // no notification.
                if (!MathHelper.AreEqual(M81SourceMeasureUnitSettings.CurrentSourceAmplitude, value))
                {
                    M81SourceMeasureUnitSettings.CurrentSourceAmplitude = value;
                    // Validation runs before the notification, so the model's validation state is
                    // already updated when bindings re-read the property.
                    M81SourceMeasureUnitSettings.ValidateModel();

                    RaisePropertyChanged(nameof(Amplitude));
                }
            }
        }

        /// <summary>
        /// The Apply flags are stored next to their values in the settings object; changing this
        /// one also re-raises ToggleOutputMeasurementApplyIsChecked, which the base class exposes,
        /// so the group toggle redraws.
        /// </summary>
        public override bool ApplyAmplitude
        {
            get
            {
                return M81SourceMeasureUnitSettings.ApplyAmplitude;
            }
            set
            {
                if (M81SourceMeasureUnitSettings.ApplyAmplitude != value)
                {
                    M81SourceMeasureUnitSettings.ApplyAmplitude = value;
                    M81SourceMeasureUnitSettings.ValidateModel();

                    RaisePropertyChanged(nameof(ApplyAmplitude));
                    RaisePropertyChanged(nameof(ToggleOutputMeasurementApplyIsChecked));
                }
            }
        }

        public override double DcOffset
        {
            get
            {
                return M81SourceMeasureUnitSettings.CurrentSourceDcOffset;
            }
            set
            {
                if (!MathHelper.AreEqual(M81SourceMeasureUnitSettings.CurrentSourceDcOffset, value))
                {
                    M81SourceMeasureUnitSettings.CurrentSourceDcOffset = value;
                    M81SourceMeasureUnitSettings.ValidateModel();

                    RaisePropertyChanged(nameof(DcOffset));
                }
            }
        }

        public override bool ApplyDcOffset
        {
            get
            {
                return M81SourceMeasureUnitSettings.ApplyDcOffset;
            }
            set
            {
                if (M81SourceMeasureUnitSettings.ApplyDcOffset != value)
                {
                    M81SourceMeasureUnitSettings.ApplyDcOffset = value;
                    M81SourceMeasureUnitSettings.ValidateModel();

                    RaisePropertyChanged(nameof(ApplyDcOffset));
                    RaisePropertyChanged(nameof(ToggleOutputMeasurementApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// The output limits use the CurrentSource-prefixed fields of the settings; their Apply
        /// flags re-raise ToggleSourceRangesApplyIsChecked rather than the output toggle.
        /// </summary>
        public override double OutputLimitHigh
        {
            get
            {
                return M81SourceMeasureUnitSettings.CurrentSourceOutputLimitHigh;
            }
            set
            {
                if (!MathHelper.AreEqual(M81SourceMeasureUnitSettings.CurrentSourceOutputLimitHigh, value))
                {
                    M81SourceMeasureUnitSettings.CurrentSourceOutputLimitHigh = value;
                    M81SourceMeasureUnitSettings.ValidateModel();

                    RaisePropertyChanged(nameof(OutputLimitHigh));
                }
            }
        }

        public override bool ApplyOutputLimitHigh
        {
            get
            {
                return M81SourceMeasureUnitSettings.ApplyCurrentSourceOutputLimitHigh;
            }
            set
            {
                if (M81SourceMeasureUnitSettings.ApplyCurrentSourceOutputLimitHigh != value)
                {
                    M81SourceMeasureUnitSettings.ApplyCurrentSourceOutputLimitHigh = value;
                    M81SourceMeasureUnitSettings.ValidateModel();

                    RaisePropertyChanged(nameof(ApplyOutputLimitHigh));
                    RaisePropertyChanged(nameof(ToggleSourceRangesApplyIsChecked));
                }
            }
        }

        public override double OutputLimitLow
        {
            get
            {
                return M81SourceMeasureUnitSettings.CurrentSourceOutputLimitLow;
            }
            set
            {
                if (!MathHelper.AreEqual(M81SourceMeasureUnitSettings.CurrentSourceOutputLimitLow, value))
                {
                    M81SourceMeasureUnitSettings.CurrentSourceOutputLimitLow = value;
                    M81SourceMeasureUnitSettings.ValidateModel();

                    RaisePropertyChanged(nameof(OutputLimitLow));
                }
            }
        }

        public override bool ApplyOutputLimitLow
        {
            get
            {
                return M81SourceMeasureUnitSettings.ApplyCurrentSourceOutputLimitLow;
            }
            set
            {
                if (M81SourceMeasureUnitSettings.ApplyCurrentSourceOutputLimitLow != value)
                {
                    M81SourceMeasureUnitSettings.ApplyCurrentSourceOutputLimitLow = value;
                    M81SourceMeasureUnitSettings.ValidateModel();

                    RaisePropertyChanged(nameof(ApplyOutputLimitLow));
                    RaisePropertyChanged(nameof(ToggleSourceRangesApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// The voltage protection limits are plain public properties, not overrides; their Apply
        /// flags are two of the four read by ToggleSourceRangesApplyIsChecked.
        /// </summary>
        public double VoltageProtectionLimitHigh
        {
            get
            {
                return M81SourceMeasureUnitSettings.VoltageProtectionLimitHigh;
            }
            set
            {
                if (!MathHelper.AreEqual(M81SourceMeasureUnitSettings.VoltageProtectionLimitHigh, value))
                {
                    M81SourceMeasureUnitSettings.VoltageProtectionLimitHigh = value;
                    M81SourceSettings.ValidateModel();

                    RaisePropertyChanged(nameof(VoltageProtectionLimitHigh));
                }
            }
        }

        public bool ApplyVoltageProtectionLimitHigh
        {
            get
            {
                return M81SourceMeasureUnitSettings.ApplyVoltageProtectionLimitHigh;
            }
            set
            {

                if (M81SourceMeasureUnitSettings.ApplyVoltageProtectionLimitHigh != value)
                {
                    M81SourceMeasureUnitSettings.ApplyVoltageProtectionLimitHigh = value;
                    M81SourceSettings.ValidateModel();

                    RaisePropertyChanged(nameof(ApplyVoltageProtectionLimitHigh));
                    RaisePropertyChanged(nameof(ToggleSourceRangesApplyIsChecked));
                }
            }
        }

        public double VoltageProtectionLimitLow
        {
            get
            {
                return M81SourceMeasureUnitSettings.VoltageProtectionLimitLow;
            }
            set
            {
                if (!MathHelper.AreEqual(M81SourceMeasureUnitSettings.VoltageProtectionLimitLow, value))
                {
                    M81SourceMeasureUnitSettings.VoltageProtectionLimitLow = value;
                    M81SourceSettings.ValidateModel();

                    RaisePropertyChanged(nameof(VoltageProtectionLimitLow));
                }
            }
        }

        public bool ApplyVoltageProtectionLimitLow
        {
            get
            {
                return M81SourceMeasureUnitSettings.ApplyVoltageProtectionLimitLow;
            }
            set
            {
                if (M81SourceMeasureUnitSettings.ApplyVoltageProtectionLimitLow != value)
                {
                    M81SourceMeasureUnitSettings.ApplyVoltageProtectionLimitLow = value;
                    M81SourceSettings.ValidateModel();

                    RaisePropertyChanged(nameof(ApplyVoltageProtectionLimitLow));
                    RaisePropertyChanged(nameof(ToggleSourceRangesApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Readback averaging time follows the same store, validate, notify sequence; its Apply
        /// flag is another of the four that ToggleSourceRangesApplyIsChecked reads.
        /// </summary>
        public double ReadbackAveragingTime
        {
            get
            {
                return M81SourceMeasureUnitSettings.ReadbackAveragingTime;
            }
            set
            {
                if (!MathHelper.AreEqual(M81SourceMeasureUnitSettings.ReadbackAveragingTime, value))
                {
                    M81SourceMeasureUnitSettings.ReadbackAveragingTime = value;
                    M81SourceMeasureUnitSettings.ValidateModel();

                    RaisePropertyChanged(nameof(ReadbackAveragingTime));
                }
            }
        }

        public bool ApplyReadbackAveragingTime
        {
            get
            {
                return M81SourceMeasureUnitSettings.ApplyReadbackAveragingTime;
            }
            set
            {
                if (M81SourceMeasureUnitSettings.ApplyReadbackAveragingTime != value)
                {
                    M81SourceMeasureUnitSettings.ApplyReadbackAveragingTime = value;
                    M81SourceMeasureUnitSettings.ValidateModel();

                    RaisePropertyChanged(nameof(ApplyReadbackAveragingTime));
                    RaisePropertyChanged(nameof(ToggleSourceRangesApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Tri-state toggle for the other-settings group, which here holds only the guard Apply
        /// flag, so the getter returns true or false straight from ApplyGuardState.
        /// </summary>
        public bool? ToggleOtherSettingsMeasurementApplyIsChecked
        {
            get
            {
                if (ApplyGuardState)
                {
                    return true;
                }

                if (!ApplyGuardState)
                {
                    return false;
                }

                return null;
            }
            set
            {
                // A null value becomes false through GetValueOrDefault. ApplyGuardState's own
                // setter already re-raises this property when the flag changes, and the raise
                // below covers the case where it did not change.
                var newValue = value.GetValueOrDefault();
                ApplyGuardState = newValue;

                RaisePropertyChanged(nameof(ToggleOtherSettingsMeasurementApplyIsChecked));
            }
        }

        /// <summary>
        /// Combines four Apply flags: current source range, high and low voltage protection limits,
        /// and readback averaging time.
        /// </summary>
        public override bool? ToggleSourceRangesApplyIsChecked
        {
            get
            {
                // Current Source Range
                bool currentSourceRangeApplySelected = ApplyCurrentSourceRange;

                // OVP High
                bool voltageProtectionLimitHighApplySelected = ApplyVoltageProtectionLimitHigh;

                // OVP Low
                bool voltageProtectionLimitLowApplySelected = ApplyVoltageProtectionLimitLow;

                // Readback
                bool readbackAveragingTimeApplySelected = ApplyReadbackAveragingTime;

                // All four selected gives true, the checked state.
                if (currentSourceRangeApplySelected && voltageProtectionLimitHighApplySelected &&
                    voltageProtectionLimitLowApplySelected && readbackAveragingTimeApplySelected)
                    return true;

                // None selected gives false, the unchecked state.
                if (!currentSourceRangeApplySelected && !voltageProtectionLimitHighApplySelected &&
                    !voltageProtectionLimitLowApplySelected && !readbackAveragingTimeApplySelected)
                    return false;

                // Any mix gives null, the indeterminate state; for example, range and readback on
                // with both protection limits off.
                return null;
            }
            set
            {
                // Null becomes false, so setting the indeterminate state clears all four flags.
                // Each flag setter validates the model and re-raises this property on its own when
                // its value changes.
                var newValue = value.GetValueOrDefault();

                // Current Source Range
                ApplyCurrentSourceRange = newValue;

                // OVP High
                ApplyVoltageProtectionLimitHigh = newValue;

                // OVP Low
                ApplyVoltageProtectionLimitLow = newValue;

                // Readback
                ApplyReadbackAveragingTime = newValue;

                // Raised once more so the view refreshes even when none of the four flags changed,
                // for example when true is set while all are already true.
                RaisePropertyChanged(nameof(ToggleSourceRangesApplyIsChecked));
            }
        }
        /// <summary>
        /// Display text and value in amps for the current range selector, from 100 mA (0.1) down to
        /// 1 nA (0.000000001) in decade steps. The first entry uses NaN, which the CurrentRange
        /// setter turns into the auto-range flag instead of a range value.
        /// </summary>
        public List<KeyValuePair<string, double>> AvailableCurrentRanges { get; }

        /// <summary>
        /// Maps to GuardsEnabled in the settings; no group toggle reads this value, only its Apply
        /// flag.
        /// </summary>
        public bool GuardState
        {
            get
            {
                return M81SourceMeasureUnitSettings.GuardsEnabled;
            }
            set
            {
                if (M81SourceMeasureUnitSettings.GuardsEnabled != value)
                {
                    M81SourceMeasureUnitSettings.GuardsEnabled = value;
                    M81SourceMeasureUnitSettings.ValidateModel();

                    RaisePropertyChanged(nameof(GuardState));
                }
            }
        }

        /// <summary>
        /// Changing the guard Apply flag re-raises ToggleOtherSettingsMeasurementApplyIsChecked,
        /// the group toggle that reads it.
        /// </summary>
        public bool ApplyGuardState
        {
            get
            {
                return M81SourceMeasureUnitSettings.ApplyGuardsEnabled;
            }
            set
            {
                if (M81SourceMeasureUnitSettings.ApplyGuardsEnabled != value)
                {
                    M81SourceMeasureUnitSettings.ApplyGuardsEnabled = value;
                    M81SourceMeasureUnitSettings.ValidateModel();

                    RaisePropertyChanged(nameof(ApplyGuardState));
                    RaisePropertyChanged(nameof(ToggleOtherSettingsMeasurementApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Presents auto range and the fixed range as one value so a single selector can bind to
        /// it: NaN while CurrentSourceAutoRangeEnabled is set, otherwise CurrentSourceRange.
        /// </summary>
        public double CurrentRange
        {
            get
            {
                if (M81SourceMeasureUnitSettings.CurrentSourceAutoRangeEnabled)
                    return double.NaN;
                else
                    return M81SourceMeasureUnitSettings.CurrentSourceRange;
            }
            set
            {

                // NaN is tested with double.IsNaN because NaN compares unequal to every value,
                // itself included.
                var isNan = double.IsNaN(value);
                // changed starts true only when the auto-range flag must flip; for example,
                // picking 0.001 while auto range is on, or picking NaN while it is off.
                var changed = isNan != M81SourceMeasureUnitSettings.CurrentSourceAutoRangeEnabled;

                if (changed)
                    M81SourceMeasureUnitSettings.CurrentSourceAutoRangeEnabled = isNan;
                // Choosing auto range leaves CurrentSourceRange at its last fixed value; only a
                // numeric choice writes the range.
                if (!isNan)
                {
                    M81SourceMeasureUnitSettings.CurrentSourceRange = (double)value;
                    // A numeric choice always counts as a change, even if it equals the stored
                    // range, so picking 1 mA twice validates and notifies twice; picking NaN while
                    // already in auto range does nothing.
                    changed = true;
                }

                if (changed)
                {
                    M81SourceMeasureUnitSettings.ValidateModel();
                    RaisePropertyChanged(nameof(CurrentRange));
                }
            }
        }

        /// <summary>
        /// One of the four flags behind ToggleSourceRangesApplyIsChecked, so its changes re-raise
        /// that group toggle.
        /// </summary>
        public bool ApplyCurrentSourceRange
        {
            get
            {
                return M81SourceMeasureUnitSettings.ApplyCurrentSourceRange;
            }
            set
            {
                if (M81SourceMeasureUnitSettings.ApplyCurrentSourceRange != value)
                {
                    M81SourceMeasureUnitSettings.ApplyCurrentSourceRange = value;
                    M81SourceMeasureUnitSettings.ValidateModel();

                    RaisePropertyChanged(nameof(ApplyCurrentSourceRange));
                    RaisePropertyChanged(nameof(ToggleSourceRangesApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// AutoRange
        /// </summary>
        public bool AutoRangeEnabled
        {
            // Maps to the settings' AutoRangeEnabled, a different field from the
            // CurrentSourceAutoRangeEnabled used by CurrentRange; changing one here does not touch
            // the other.
            get
            {
                return M81SourceMeasureUnitSettings.AutoRangeEnabled;
            }
            set
            {
                if (M81SourceMeasureUnitSettings.AutoRangeEnabled != value)
                {
                    M81SourceMeasureUnitSettings.AutoRangeEnabled = value;
                    M81SourceMeasureUnitSettings.ValidateModel();

                    RaisePropertyChanged(nameof(AutoRangeEnabled));
                }
            }
        }

        public bool DisableOnCompliance
        {
            get
            {
                return M81SourceMeasureUnitSettings.DisableOnCompliance;
            }
            set
            {
                if (M81SourceMeasureUnitSettings.DisableOnCompliance != value)
                {
                    M81SourceMeasureUnitSettings.DisableOnCompliance = value;
                    M81SourceMeasureUnitSettings.ValidateModel();

                    RaisePropertyChanged(nameof(DisableOnCompliance));
                }
            }
        }

        public bool ApplyDisableOnCompliance
        {
            get
            {
                return M81SourceMeasureUnitSettings.ApplyDisableOnCompliance;
            }
            set
            {
                if (M81SourceMeasureUnitSettings.ApplyDisableOnCompliance != value)
                {
                    M81SourceMeasureUnitSettings.ApplyDisableOnCompliance = value;
                    M81SourceMeasureUnitSettings.ValidateModel();

                    RaisePropertyChanged(nameof(ApplyDisableOnCompliance));
                    RaisePropertyChanged(nameof(ToggleSourceRangesApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Value stored in CurrentAmplitudeAtFinish; like Amplitude, it is compared with
        /// MathHelper.AreEqual before being written.
        /// </summary>
        public override double AmplitudeAtFinish
        {
            get
            {
                return M81SourceMeasureUnitSettings.CurrentAmplitudeAtFinish;
            }
            set
            {
                if (!MathHelper.AreEqual(M81SourceMeasureUnitSettings.CurrentAmplitudeAtFinish, value))
                {
                    M81SourceMeasureUnitSettings.CurrentAmplitudeAtFinish = value;
                    M81SourceMeasureUnitSettings.ValidateModel();

                    RaisePropertyChanged(nameof(AmplitudeAtFinish));
                }
            }
        }

        /// <summary>
        /// Get both the Source and Measure driver settings
        /// </summary>
        private M81SourceMeasureUnitSettings M81SourceMeasureUnitSettings
        {
            // Casts Model on every access, so each property sees whatever settings object the base
            // class currently holds; a Model of another type throws InvalidCastException on first
            // use.
            get { return (M81SourceMeasureUnitSettings)Model; }
        }

        #endregion
    }
}
