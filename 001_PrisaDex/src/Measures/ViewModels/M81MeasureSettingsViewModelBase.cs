/*
 * Presents M81 measure settings to a device settings tab by passing each property through to the
 * settings object that a subclass supplies via M81MeasureSettings. Value setters write only when
 * the value differs, then call ValidateModel on that object and raise change notifications. Each
 * Apply flag setter also refreshes a tri-state group toggle, which reports true, false or null for
 * all, none or some of its flags and can set them all at once. The list of display modes depends
 * on Mode; it is rebuilt when Mode changes or a model is set, and this can reset
 * PreferredDisplayMode to a default the new mode supports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using MCSPlatformCommon.Drivers;
using Prism.Events;

namespace PrisaDex.Measures.ViewModels
{
    /// <summary>
    /// Abstract base for the settings tab; subclasses provide the settings object and the Range and
    /// ApplyRange pair, and optionally AvailableRanges.
    /// </summary>
    public abstract class M81MeasureSettingsViewModelBase : PrisaDex.MCSPlatform.Utilities.ViewModels.DeviceSettingsTabViewModelBase
    {
        /// <summary>
        /// Builds the fixed choice lists once per instance from enum types, so they do not change
        /// with Mode; only AvailableDisplayModes depends on the current settings and is built
        /// later.
        /// </summary>
        protected M81MeasureSettingsViewModelBase(IEventAggregator eventAggregator, MCSPlatformCommon.Interfaces.IGlobalExecutionService globalExecutionService) : base(eventAggregator, globalExecutionService)
        {
            this.Title = "Settings";
            AvailableModes = EnumExtensions.ToKeyValueList(typeof(MeasureMode));
            AvailableCornerFrequencies = EnumExtensions.ToKeyValueList(typeof(FilterCornerFrequency));
            AvailableRolloffChoices = EnumExtensions.ToKeyValueList(typeof(FilterRolloff));
            AvailableFilterOptimizations = EnumExtensions.ToKeyValueList(typeof(FilterOptimization));
            // Drops the entry whose key equals the name of SourceChannel.Rin, so Rin cannot be
            // chosen as a resistance source, while AvailableReferenceSources on the next line
            // still offers every channel.
            AvailableResistanceSources = EnumExtensions.ToKeyValueList(typeof(SourceChannel)).Where(s => s.Key != SourceChannel.Rin.ToString()).ToList();
            AvailableReferenceSources = EnumExtensions.ToKeyValueList(typeof(SourceChannel));
            AvailableLockInRolloffChoices = EnumExtensions.ToKeyValueList(typeof(LockInFilterRolloff));

            // Pairs a display label with a bool: "Auto" carries true and "Specified" carries
            // false, which matches the true and false states of UseAutoPhase.
            PhaseOptions = new List<KeyValuePair<string, bool>>
            {
                new KeyValuePair<string, bool>("Auto",  true),
                new KeyValuePair<string, bool>("Specified",  false)
            };

            // A generic Enable/Disable choice that maps directly onto bool properties.
            AvailableOption = new List<KeyValuePair<string, bool>>
            {
                new KeyValuePair<string, bool>("Enable",  true),
                new KeyValuePair<string, bool>("Disable",  false)
            };
        }

        /// <summary>
        /// Every property below reads and writes through this object, so it must be non-null
        /// whenever a binding touches them; BuildAvailableDisplayModes guards only on Model.
        /// </summary>
        protected abstract M81MeasureSettingsBase M81MeasureSettings { get; }

        #region Settings UI ViewModel

        /// <summary>
        /// Tri-state checkbox for the output group's five Apply flags: true when all are set, false
        /// when none are, null otherwise. For example, ApplyMode and ApplyAveragingTime set with
        /// the other three clear gives null.
        /// </summary>
        public virtual bool? ToggleOutputApplyIsChecked
        {
            get
            {
                if (ApplyMode && ApplyPreferredDisplayMode && ApplyAveragingTime && ApplyResistanceSource && ApplyReadTimeoutInSeconds)
                {
                    return true;
                }
                else if (!ApplyMode && !ApplyPreferredDisplayMode && !ApplyAveragingTime && !ApplyResistanceSource && !ApplyReadTimeoutInSeconds)
                {
                    return false;
                }

                return null;
            }
            set
            {
                // A null coming from a three-state checkbox counts as false, so clicking the mixed
                // state clears all five flags.
                var isChecked = value ?? false;
                ApplyMode = isChecked;
                ApplyPreferredDisplayMode = isChecked;
                ApplyAveragingTime = isChecked;
                ApplyResistanceSource = isChecked;
                ApplyReadTimeoutInSeconds = isChecked;
                // Each flag setter already raises this notification when its flag changes; this
                // final raise covers the case where no flag changed, for example when setting true
                // while all are already true.
                RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
            }
        }

        /// <summary>
        /// Mirrors the single abstract ApplyRange flag as true or false. It is virtual so a
        /// subclass with more range flags can combine them the way the other toggles do.
        /// </summary>
        public virtual bool? ToggleRangesApplyIsChecked
        {
            get
            {
                if (ApplyRange)
                {
                    return true;
                }
                else if (!ApplyRange)
                {
                    return false;
                }

                return null;
            }
            set
            {
                // A null value clears ApplyRange, the same treatment the other group toggles give
                // it.
                var isChecked = value ?? false;
                ApplyRange = isChecked;
                RaisePropertyChanged(nameof(ToggleRangesApplyIsChecked));
            }
        }

        /// <summary>
        /// Tri-state toggle over the six filter Apply flags, using the same all, none or mixed rule
        /// as ToggleOutputApplyIsChecked.
        /// </summary>
        public bool? ToggleFilterApplyIsChecked
        {
            get
            {
                if (ApplyFilterEnabled && ApplyLowpassCornerFrequency && ApplyLowpassRolloff && ApplyHighpassCornerFrequency && ApplyHighpassRolloff && ApplyFilterOptimization)
                {
                    return true;
                }
                else if (!ApplyFilterEnabled && !ApplyLowpassCornerFrequency && !ApplyLowpassRolloff && !ApplyHighpassCornerFrequency && !ApplyHighpassRolloff && !ApplyFilterOptimization)
                {
                    return false;
                }

                return null;
            }
            set
            {
                // Every filter flag setter raises ToggleFilterApplyIsChecked itself, so the getter
                // is re-read as each flag changes and again after the last one.
                var isChecked = value ?? false;
                ApplyFilterEnabled = isChecked;
                ApplyLowpassCornerFrequency = isChecked;
                ApplyLowpassRolloff = isChecked;
                ApplyHighpassCornerFrequency = isChecked;
                ApplyHighpassRolloff = isChecked;
                ApplyFilterOptimization = isChecked;
                RaisePropertyChanged(nameof(ToggleFilterApplyIsChecked));
            }
        }

        /// <summary>
        /// Tri-state toggle over the eight lock-in Apply flags.
        /// ApplyLockInHighpassDigitalFilterEnabled is part of the all and none tests, so a mixed
        /// state can come from that flag alone.
        /// </summary>
        public bool? ToggleLockInSettingsApplyIsChecked
        {
            get
            {
                if (ApplyReferenceSource && ApplyReferenceHarmonic && ApplyReferencePhaseShift && ApplyLockInTimeConstant && ApplyLockInRolloff && ApplyLockInAveragingFilterEnabled && ApplyReferenceCycles && ApplyLockInHighpassDigitalFilterEnabled)
                {
                    return true;
                }
                else if (!ApplyReferenceSource && !ApplyReferenceHarmonic && !ApplyReferencePhaseShift && !ApplyLockInTimeConstant && !ApplyLockInRolloff && !ApplyLockInAveragingFilterEnabled && !ApplyReferenceCycles && !ApplyLockInHighpassDigitalFilterEnabled)
                {
                    return false;
                }

                return null;
            }
            set
            {
                // The setter order differs from the getter's test order, but every flag gets the
                // same value, so the final state does not depend on the order.
                var isChecked = value ?? false;
                ApplyReferenceSource = isChecked;
                ApplyReferenceHarmonic = isChecked;
                ApplyReferencePhaseShift = isChecked;
                ApplyLockInTimeConstant = isChecked;
                ApplyLockInRolloff = isChecked;
                ApplyLockInHighpassDigitalFilterEnabled = isChecked;
                ApplyLockInAveragingFilterEnabled = isChecked;
                ApplyReferenceCycles = isChecked;
                RaisePropertyChanged(nameof(ToggleLockInSettingsApplyIsChecked));
            }
        }

        /// <summary>
        /// True only when the phase shift is applied and auto phase is off. For example,
        /// ApplyReferencePhaseShift true with UseAutoPhase true gives false. It is refreshed by the
        /// ApplyReferencePhaseShift and UseAutoPhase setters.
        /// </summary>
        public bool UseCustomPhaseShiftValue => ApplyReferencePhaseShift && !UseAutoPhase;

        /// <summary>
        /// True when reference cycles are applied and the lock-in averaging filter is enabled. It
        /// is refreshed by the ApplyReferenceCycles and LockInAveragingFilterEnabled setters.
        /// </summary>
        public bool UseCustomReferenceCyclesValue => ApplyReferenceCycles && LockInAveragingFilterEnabled;

        #endregion

        #region Settings AvailableList

        /// <summary>
        /// Replaced by a new list in BuildAvailableDisplayModes and null until that first runs with
        /// a model. The private setter raises nothing, so callers that rebuild it must raise the
        /// notification themselves, as the Mode setter does.
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableDisplayModes { get; private set; }

        /// <summary>
        /// Every MeasureMode value is offered, and BuildAvailableDisplayModes throws for any value
        /// it does not handle.
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableModes { get; }

        /// <summary>
        /// Shared by the lowpass and highpass corner frequency pickers.
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableCornerFrequencies { get; }

        /// <summary>
        /// Shared by the lowpass and highpass rolloff pickers; the lock-in rolloff uses its own
        /// LockInFilterRolloff list.
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableRolloffChoices { get; }

        public List<KeyValuePair<string, Enum>> AvailableFilterOptimizations { get; }

        public List<KeyValuePair<string, Enum>> AvailableResistanceSources { get; }

        public List<KeyValuePair<string, Enum>> AvailableReferenceSources { get; }

        public List<KeyValuePair<string, Enum>> AvailableLockInRolloffChoices { get; }

        /// <summary>
        /// Never assigned in this class, so it stays null unless a subclass fills it for its Range
        /// property.
        /// </summary>
        public List<KeyValuePair<string, double>> AvailableRanges { get; protected set; }

        /// <summary>
        /// Set in the constructor; the protected setter lets a subclass swap in other labels.
        /// </summary>
        public List<KeyValuePair<string, bool>> PhaseOptions { get; protected set; }

        public List<KeyValuePair<string, bool>> AvailableOption { get; }

        #endregion

        #region General Settings

        /// <summary>
        /// Uses MathHelper.AreEqual instead of != for the double, so a value that helper counts as
        /// equal causes no write, no validation and no notification.
        /// </summary>
        public double AveragingTime
        {
            get => this.M81MeasureSettings.AveragingTime;
            set
            {
                if (!MathHelper.AreEqual(this.M81MeasureSettings.AveragingTime, value))
                {
                    this.M81MeasureSettings.AveragingTime = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(AveragingTime));
                }
            }
        }

        /// <summary>
        /// A change also raises ToggleOutputApplyIsChecked so the group checkbox recomputes its
        /// tri-state value.
        /// </summary>
        public bool ApplyAveragingTime
        {
            get => this.M81MeasureSettings.ApplyAveragingTime;
            set
            {
                if (this.M81MeasureSettings.ApplyAveragingTime != value)
                {
                    this.M81MeasureSettings.ApplyAveragingTime = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyAveragingTime));
                    RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Returns early when unchanged; otherwise stores, validates and refreshes both this flag
        /// and the output group toggle.
        /// </summary>
        public bool ApplyPreferredDisplayMode
        {
            get => this.M81MeasureSettings.ApplyPreferredDisplayMode;
            set
            {
                if (this.M81MeasureSettings.ApplyPreferredDisplayMode == value)
                {
                    return;
                }

                this.M81MeasureSettings.ApplyPreferredDisplayMode = value;
                this.M81MeasureSettings.ValidateModel();
                RaisePropertyChanged(nameof(ApplyPreferredDisplayMode));
                RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
            }
        }

        /// <summary>
        /// Besides user edits, BuildAvailableDisplayModes assigns this property when the current
        /// mode is not in the rebuilt list, so that path also stores, validates and notifies.
        /// </summary>
        public M81MeasureDisplayMode PreferredDisplayMode
        {
            get => this.M81MeasureSettings.PreferredDisplayMode;
            set
            {
                if (this.M81MeasureSettings.PreferredDisplayMode == value)
                {
                    return;
                }

                this.M81MeasureSettings.PreferredDisplayMode = value;
                this.M81MeasureSettings.ValidateModel();

                RaisePropertyChanged(nameof(PreferredDisplayMode));
            }
        }

        /// <summary>
        /// Changing the mode changes which display modes are valid, so this setter does more than
        /// store the value.
        /// </summary>
        public MeasureMode Mode
        {
            get => this.M81MeasureSettings.Mode;
            set
            {
                if (this.M81MeasureSettings.Mode == value)
                {
                    return;
                }

                this.M81MeasureSettings.Mode = value;
                // Must come after Mode is stored because the rebuild reads Mode. It may reset
                // PreferredDisplayMode, and ValidateModel then sees the final pair. For example,
                // switching from Dc with Resistance preferred to Ac yields PeakToPeak and
                // TotalRMS, and the preference becomes TotalRMS.
                BuildAvailableDisplayModes();
                this.M81MeasureSettings.ValidateModel();

                RaisePropertyChanged(nameof(Mode));
                // Needed because the rebuilt list was set through a private setter that does not
                // notify; PreferredDisplayMode is raised again because it may have been reset.
                RaisePropertyChanged(nameof(AvailableDisplayModes));
                RaisePropertyChanged(nameof(PreferredDisplayMode));
            }
        }

        /// <summary>
        /// Part of the output group, so it also refreshes ToggleOutputApplyIsChecked.
        /// </summary>
        public bool ApplyMode
        {
            get => this.M81MeasureSettings.ApplyMode;
            set
            {
                if (this.M81MeasureSettings.ApplyMode == value)
                {
                    return;
                }

                this.M81MeasureSettings.ApplyMode = value;
                this.M81MeasureSettings.ValidateModel();

                RaisePropertyChanged(nameof(ApplyMode));
                RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
            }
        }
        #endregion

        #region Filter Settings

        /// <summary>
        /// Stores and validates the filter on or off value; it does not affect any group toggle,
        /// which tracks only the Apply flags.
        /// </summary>
        public bool FilterEnabled
        {
            get => this.M81MeasureSettings.FilterEnabled;
            set
            {
                if (this.M81MeasureSettings.FilterEnabled != value)
                {
                    this.M81MeasureSettings.FilterEnabled = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(FilterEnabled));
                }
            }
        }

        /// <summary>
        /// Part of the filter group, so it refreshes ToggleFilterApplyIsChecked.
        /// </summary>
        public bool ApplyFilterEnabled
        {
            get => this.M81MeasureSettings.ApplyFilterEnabled;
            set
            {
                if (this.M81MeasureSettings.ApplyFilterEnabled != value)
                {
                    this.M81MeasureSettings.ApplyFilterEnabled = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyFilterEnabled));
                    RaisePropertyChanged(nameof(ToggleFilterApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Choices come from AvailableCornerFrequencies; compared with != because the enum needs no
        /// tolerance.
        /// </summary>
        public FilterCornerFrequency LowpassCornerFrequency
        {
            get => this.M81MeasureSettings.LowpassCornerFrequency;
            set
            {
                if (this.M81MeasureSettings.LowpassCornerFrequency != value)
                {
                    this.M81MeasureSettings.LowpassCornerFrequency = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(LowpassCornerFrequency));
                }
            }
        }

        /// <summary>
        /// Refreshes the filter group toggle as well as itself.
        /// </summary>
        public bool ApplyLowpassCornerFrequency
        {
            get => this.M81MeasureSettings.ApplyLowpassCornerFrequency;
            set
            {
                if (this.M81MeasureSettings.ApplyLowpassCornerFrequency != value)
                {
                    this.M81MeasureSettings.ApplyLowpassCornerFrequency = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyLowpassCornerFrequency));
                    RaisePropertyChanged(nameof(ToggleFilterApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Choices come from AvailableRolloffChoices, the same list the highpass rolloff uses.
        /// </summary>
        public FilterRolloff LowpassRolloff
        {
            get => this.M81MeasureSettings.LowpassRolloff;
            set
            {
                if (this.M81MeasureSettings.LowpassRolloff != value)
                {
                    this.M81MeasureSettings.LowpassRolloff = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(LowpassRolloff));
                }
            }
        }

        public bool ApplyLowpassRolloff
        {
            get => this.M81MeasureSettings.ApplyLowpassRolloff;
            set
            {
                if (this.M81MeasureSettings.ApplyLowpassRolloff != value)
                {
                    this.M81MeasureSettings.ApplyLowpassRolloff = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyLowpassRolloff));
                    RaisePropertyChanged(nameof(ToggleFilterApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Same pattern as the lowpass corner frequency, on the highpass side.
        /// </summary>
        public FilterCornerFrequency HighpassCornerFrequency
        {
            get => this.M81MeasureSettings.HighpassCornerFrequency;
            set
            {
                if (this.M81MeasureSettings.HighpassCornerFrequency != value)
                {
                    this.M81MeasureSettings.HighpassCornerFrequency = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(HighpassCornerFrequency));
                }
            }
        }

        /// <summary>
        /// Refreshes the filter group toggle as well as itself.
        /// </summary>
        public bool ApplyHighpassCornerFrequency
        {
            get => this.M81MeasureSettings.ApplyHighpassCornerFrequency;
            set
            {
                if (this.M81MeasureSettings.ApplyHighpassCornerFrequency != value)
                {
                    this.M81MeasureSettings.ApplyHighpassCornerFrequency = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyHighpassCornerFrequency));
                    RaisePropertyChanged(nameof(ToggleFilterApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Highpass counterpart of LowpassRolloff.
        /// </summary>
        public FilterRolloff HighpassRolloff
        {
            get => this.M81MeasureSettings.HighpassRolloff;
            set
            {
                if (this.M81MeasureSettings.HighpassRolloff != value)
                {
                    this.M81MeasureSettings.HighpassRolloff = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(HighpassRolloff));
                }
            }
        }

        /// <summary>
        /// Refreshes the filter group toggle as well as itself.
        /// </summary>
        public bool ApplyHighpassRolloff
        {
            get => this.M81MeasureSettings.ApplyHighpassRolloff;
            set
            {
                if (this.M81MeasureSettings.ApplyHighpassRolloff != value)
                {
                    this.M81MeasureSettings.ApplyHighpassRolloff = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyHighpassRolloff));
                    RaisePropertyChanged(nameof(ToggleFilterApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Choices come from AvailableFilterOptimizations.
        /// </summary>
        public FilterOptimization FilterOptimization
        {
            get => this.M81MeasureSettings.FilterOptimization;
            set
            {
                if (this.M81MeasureSettings.FilterOptimization != value)
                {
                    this.M81MeasureSettings.FilterOptimization = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(FilterOptimization));
                }
            }
        }

        /// <summary>
        /// The sixth filter flag checked by ToggleFilterApplyIsChecked.
        /// </summary>
        public bool ApplyFilterOptimization
        {
            get => this.M81MeasureSettings.ApplyFilterOptimization;
            set
            {
                if (this.M81MeasureSettings.ApplyFilterOptimization != value)
                {
                    this.M81MeasureSettings.ApplyFilterOptimization = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyFilterOptimization));
                    RaisePropertyChanged(nameof(ToggleFilterApplyIsChecked));
                }
            }
        }

        #endregion

        #region LockInSettings

        /// <summary>
        /// May be any SourceChannel, including Rin, which the resistance source list excludes.
        /// </summary>
        public SourceChannel ReferenceSource
        {
            get => this.M81MeasureSettings.ReferenceSource;
            set
            {
                if (this.M81MeasureSettings.ReferenceSource != value)
                {
                    this.M81MeasureSettings.ReferenceSource = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ReferenceSource));
                }
            }
        }

        /// <summary>
        /// Refreshes the lock-in group toggle as well as itself.
        /// </summary>
        public bool ApplyReferenceSource
        {
            get => this.M81MeasureSettings.ApplyReferenceSource;
            set
            {
                if (this.M81MeasureSettings.ApplyReferenceSource != value)
                {
                    this.M81MeasureSettings.ApplyReferenceSource = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyReferenceSource));
                    RaisePropertyChanged(nameof(ToggleLockInSettingsApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// No range check happens here; the int is stored as given and then ValidateModel runs on
        /// the settings object.
        /// </summary>
        public int ReferenceHarmonic
        {
            get => this.M81MeasureSettings.ReferenceHarmonic;
            set
            {
                if (this.M81MeasureSettings.ReferenceHarmonic != value)
                {
                    this.M81MeasureSettings.ReferenceHarmonic = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ReferenceHarmonic));
                }
            }
        }

        /// <summary>
        /// Refreshes the lock-in group toggle as well as itself.
        /// </summary>
        public bool ApplyReferenceHarmonic
        {
            get => this.M81MeasureSettings.ApplyReferenceHarmonic;
            set
            {
                if (this.M81MeasureSettings.ApplyReferenceHarmonic != value)
                {
                    this.M81MeasureSettings.ApplyReferenceHarmonic = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyReferenceHarmonic));
                    RaisePropertyChanged(nameof(ToggleLockInSettingsApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Uses the MathHelper.AreEqual tolerance check before writing, like the other double
        /// settings.
        /// </summary>
        public double ReferencePhaseShift
        {
            get => this.M81MeasureSettings.ReferencePhaseShift;
            set
            {
                if (!MathHelper.AreEqual(this.M81MeasureSettings.ReferencePhaseShift, value))
                {
                    this.M81MeasureSettings.ReferencePhaseShift = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ReferencePhaseShift));
                }
            }
        }

        /// <summary>
        /// Raises UseCustomPhaseShiftValue too, because that derived value reads this flag.
        /// </summary>
        public bool ApplyReferencePhaseShift
        {
            get => this.M81MeasureSettings.ApplyReferencePhaseShift;
            set
            {
                if (this.M81MeasureSettings.ApplyReferencePhaseShift != value)
                {
                    this.M81MeasureSettings.ApplyReferencePhaseShift = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyReferencePhaseShift));
                    RaisePropertyChanged(nameof(UseCustomPhaseShiftValue));
                    RaisePropertyChanged(nameof(ToggleLockInSettingsApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Double value guarded by MathHelper.AreEqual before it is stored and validated.
        /// </summary>
        public double LockInTimeConstant
        {
            get => this.M81MeasureSettings.LockInTimeConstant;
            set
            {
                if (!MathHelper.AreEqual(this.M81MeasureSettings.LockInTimeConstant, value))
                {
                    this.M81MeasureSettings.LockInTimeConstant = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(LockInTimeConstant));
                }
            }
        }

        /// <summary>
        /// Refreshes the lock-in group toggle as well as itself.
        /// </summary>
        public bool ApplyLockInTimeConstant
        {
            get => this.M81MeasureSettings.ApplyLockInTimeConstant;
            set
            {
                if (this.M81MeasureSettings.ApplyLockInTimeConstant != value)
                {
                    this.M81MeasureSettings.ApplyLockInTimeConstant = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyLockInTimeConstant));
                    RaisePropertyChanged(nameof(ToggleLockInSettingsApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Choices come from AvailableLockInRolloffChoices, not the filter rolloff list.
        /// </summary>
        public LockInFilterRolloff LockInRolloff
        {
            get => this.M81MeasureSettings.LockInRolloff;
            set
            {
                if (this.M81MeasureSettings.LockInRolloff != value)
                {
                    this.M81MeasureSettings.LockInRolloff = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(LockInRolloff));
                }
            }
        }

        /// <summary>
        /// Refreshes the lock-in group toggle as well as itself.
        /// </summary>
        public bool ApplyLockInRolloff
        {
            get => this.M81MeasureSettings.ApplyLockInRolloff;
            set
            {
                if (this.M81MeasureSettings.ApplyLockInRolloff != value)
                {
                    this.M81MeasureSettings.ApplyLockInRolloff = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyLockInRolloff));
                    RaisePropertyChanged(nameof(ToggleLockInSettingsApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Raises UseCustomReferenceCyclesValue too, because that derived value reads this setting.
        /// </summary>
        public bool LockInAveragingFilterEnabled
        {
            get => this.M81MeasureSettings.LockInAveragingFilterEnabled;
            set
            {
                if (this.M81MeasureSettings.LockInAveragingFilterEnabled != value)
                {
                    this.M81MeasureSettings.LockInAveragingFilterEnabled = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(LockInAveragingFilterEnabled));
                    RaisePropertyChanged(nameof(UseCustomReferenceCyclesValue));
                }
            }
        }

        /// <summary>
        /// Counted in ToggleLockInSettingsApplyIsChecked, so a change here refreshes that toggle.
        /// </summary>
        public bool ApplyLockInHighpassDigitalFilterEnabled
        {
            get => this.M81MeasureSettings.ApplyLockInHighpassDigitalFilterEnabled;
            set
            {
                if (this.M81MeasureSettings.ApplyLockInHighpassDigitalFilterEnabled != value)
                {
                    this.M81MeasureSettings.ApplyLockInHighpassDigitalFilterEnabled = value;
                    RaisePropertyChanged(nameof(ApplyLockInHighpassDigitalFilterEnabled));
                    RaisePropertyChanged(nameof(ToggleLockInSettingsApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Not read by any derived property here, so only its own notification is raised.
        /// </summary>
        public bool LockInHighpassDigitalFilterEnabled
        {
            get => this.M81MeasureSettings.LockInHighpassDigitalFilterEnabled;
            set
            {
                if (this.M81MeasureSettings.LockInHighpassDigitalFilterEnabled != value)
                {
                    this.M81MeasureSettings.LockInHighpassDigitalFilterEnabled = value;
                    RaisePropertyChanged(nameof(LockInHighpassDigitalFilterEnabled));
                }
            }
        }

        /// <summary>
        /// Refreshes the lock-in group toggle as well as itself.
        /// </summary>
        public bool ApplyLockInAveragingFilterEnabled
        {
            get => this.M81MeasureSettings.ApplyLockInAveragingFilterEnabled;
            set
            {
                if (this.M81MeasureSettings.ApplyLockInAveragingFilterEnabled != value)
                {
                    this.M81MeasureSettings.ApplyLockInAveragingFilterEnabled = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyLockInAveragingFilterEnabled));
                    RaisePropertyChanged(nameof(ToggleLockInSettingsApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Stored as given; any limits depend on what ValidateModel checks.
        /// </summary>
        public int ReferenceCycles
        {
            get => this.M81MeasureSettings.ReferenceCycles;
            set
            {
                if (this.M81MeasureSettings.ReferenceCycles != value)
                {
                    this.M81MeasureSettings.ReferenceCycles = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ReferenceCycles));
                }
            }
        }

        /// <summary>
        /// Raises UseCustomReferenceCyclesValue and the lock-in group toggle, since both read this
        /// flag.
        /// </summary>
        public bool ApplyReferenceCycles
        {
            get => this.M81MeasureSettings.ApplyReferenceCycles;
            set
            {
                if (this.M81MeasureSettings.ApplyReferenceCycles != value)
                {
                    this.M81MeasureSettings.ApplyReferenceCycles = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyReferenceCycles));
                    RaisePropertyChanged(nameof(UseCustomReferenceCyclesValue));
                    RaisePropertyChanged(nameof(ToggleLockInSettingsApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Raises UseCustomPhaseShiftValue, which is true only while this is false and the phase
        /// shift is applied.
        /// </summary>
        public bool UseAutoPhase
        {
            get => this.M81MeasureSettings.UseAutoPhase;
            set
            {
                if (this.M81MeasureSettings.UseAutoPhase != value)
                {
                    this.M81MeasureSettings.UseAutoPhase = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(UseAutoPhase));
                    RaisePropertyChanged(nameof(UseCustomPhaseShiftValue));
                }
            }
        }
        #endregion

        #region Output

        /// <summary>
        /// Choices come from AvailableResistanceSources, which leaves out SourceChannel.Rin.
        /// </summary>
        public SourceChannel ResistanceSource
        {
            get => this.M81MeasureSettings.ResistanceSource;
            set
            {
                if (this.M81MeasureSettings.ResistanceSource != value)
                {
                    this.M81MeasureSettings.ResistanceSource = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ResistanceSource));
                }
            }
        }

        /// <summary>
        /// Part of the output group, so it refreshes ToggleOutputApplyIsChecked.
        /// </summary>
        public bool ApplyResistanceSource
        {
            get => this.M81MeasureSettings.ApplyResistanceSource;
            set
            {
                if (this.M81MeasureSettings.ApplyResistanceSource != value)
                {
                    this.M81MeasureSettings.ApplyResistanceSource = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyResistanceSource));
                    RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Timeout in seconds, stored only when MathHelper.AreEqual reports a difference.
        /// </summary>
        public double ReadTimeoutInSeconds
        {
            get => this.M81MeasureSettings.ReadTimeoutInSeconds;
            set
            {
                if (!MathHelper.AreEqual(this.M81MeasureSettings.ReadTimeoutInSeconds, value))
                {
                    this.M81MeasureSettings.ReadTimeoutInSeconds = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ReadTimeoutInSeconds));
                }
            }
        }

        /// <summary>
        /// The fifth flag in the output group's all or none test.
        /// </summary>
        public bool ApplyReadTimeoutInSeconds
        {
            get => this.M81MeasureSettings.ApplyReadTimeoutInSeconds;
            set
            {
                if (this.M81MeasureSettings.ApplyReadTimeoutInSeconds != value)
                {
                    this.M81MeasureSettings.ApplyReadTimeoutInSeconds = value;
                    this.M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyReadTimeoutInSeconds));
                    RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
                }
            }
        }

        #endregion

        #region Range

        /// <summary>
        /// Storage and validation for Range are left to the subclass; the values it offers go in
        /// AvailableRanges.
        /// </summary>
        public abstract double Range { get; set; }

        /// <summary>
        /// ToggleRangesApplyIsChecked reads this, but this class raises that toggle's notification
        /// only from the toggle's own setter.
        /// </summary>
        public abstract bool ApplyRange { get; set; }

        #endregion

        /// <summary>
        /// Re-announces PreferredDisplayMode on each arrival at the tab, so a bound picker re-reads
        /// the current value, including one reset by a rebuild.
        /// </summary>
        public override void OnNavigatedTo(Prism.Regions.NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);

            RaisePropertyChanged(nameof(PreferredDisplayMode));
        }

        /// <summary>
        /// The base handling runs first and the display mode list is built after it.
        /// BuildAvailableDisplayModes returns early while Model is null, so it builds only once a
        /// model is present.
        /// </summary>
        protected override void HandleSetModel()
        {
            base.HandleSetModel();
            BuildAvailableDisplayModes();
        }

        /// <summary>
        /// Builds the two display modes valid for the current Mode. If the stored
        /// PreferredDisplayMode is not one of them, it falls back to that mode's default.
        /// </summary>
        private void BuildAvailableDisplayModes()
        {
            // Without a model the list is left unchanged, so it remains null until a model has
            // been set.
            if (Model == null)
            {
                return;
            }

            // A new list instance each time, so a binding sees the change only after an
            // AvailableDisplayModes notification.
            this.AvailableDisplayModes = new List<KeyValuePair<string, Enum>>();
            switch (Mode)
            {
                case MeasureMode.Dc:
                    AvailableDisplayModes.Add(new KeyValuePair<string, Enum>(EnumExtensions.GetDescription(M81MeasureDisplayMode.DC), M81MeasureDisplayMode.DC));
                    AvailableDisplayModes.Add(new KeyValuePair<string, Enum>(EnumExtensions.GetDescription(M81MeasureDisplayMode.Resistance), M81MeasureDisplayMode.Resistance));
                    // FirstOrDefault on KeyValuePair yields a default pair with a null Value when
                    // nothing matches, so a null Value means the preferred mode is not offered.
                    // For example, Dc with TotalRMS stored finds no match and falls back to DC.
                    if (this.AvailableDisplayModes.FirstOrDefault(dm => (M81MeasureDisplayMode)dm.Value == PreferredDisplayMode).Value == null)
                    {
                        // Assigned through the property so the change is stored, validated and
                        // announced.
                        PreferredDisplayMode = M81MeasureDisplayMode.DC;
                    }
                    break;

                case MeasureMode.Ac:
                    AvailableDisplayModes.Add(new KeyValuePair<string, Enum>(EnumExtensions.GetDescription(M81MeasureDisplayMode.PeakToPeak), M81MeasureDisplayMode.PeakToPeak));
                    AvailableDisplayModes.Add(new KeyValuePair<string, Enum>(EnumExtensions.GetDescription(M81MeasureDisplayMode.TotalRMS), M81MeasureDisplayMode.TotalRMS));
                    if (this.AvailableDisplayModes.FirstOrDefault(dm => (M81MeasureDisplayMode)dm.Value == PreferredDisplayMode).Value == null)
                    {
                        // Default for Ac when the stored preference is neither PeakToPeak nor
                        // TotalRMS.
                        PreferredDisplayMode = M81MeasureDisplayMode.TotalRMS;
                    }
                    break;
                case MeasureMode.Lia:
                    AvailableDisplayModes.Add(new KeyValuePair<string, Enum>(EnumExtensions.GetDescription(M81MeasureDisplayMode.Rectangular), M81MeasureDisplayMode.Rectangular));
                    AvailableDisplayModes.Add(new KeyValuePair<string, Enum>(EnumExtensions.GetDescription(M81MeasureDisplayMode.Polar), M81MeasureDisplayMode.Polar));

                    if (this.AvailableDisplayModes.FirstOrDefault(dm => (M81MeasureDisplayMode)dm.Value == PreferredDisplayMode).Value == null)
                    {
                        // Default for Lia when the stored preference is neither Rectangular nor
                        // Polar.
                        PreferredDisplayMode = M81MeasureDisplayMode.Rectangular;
                    }
                    break;
                default:
                    // Reached for any MeasureMode value not listed above. From the Mode setter
                    // this throws after the new Mode is stored but before validation and
                    // notifications run.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
