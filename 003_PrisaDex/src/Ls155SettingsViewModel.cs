/*
 * Binds an Ls155Settings model to the "Source Settings" tab. Nearly every bindable property reads
 * or writes one model member, calls ValidateModel after a real change and raises change
 * notifications. Settings come in value/Apply pairs. Four bool? toggle properties summarize the
 * Apply flags of the output, range, limit and finish groups, and each Apply setter re-raises its
 * group's toggle so the summary stays current. The constructor builds the option lists that feed
 * the selectors, with NaN marking auto range. Changes to the user's preferred voltage or current
 * digit counts are forwarded as notifications for every value shown with those digits.
 */
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using System;
using System.Collections.Generic;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MCSPlatform.Utilities.ViewModels;

namespace PrisaDex
{
    /// <summary>
    /// Model, SetProperty and RaisePropertyChanged come from DeviceSettingsTabViewModelBase. Every
    /// model-backed property goes through the Ls155Settings cast, so Model must hold an
    /// Ls155Settings before any bound property is read.
    /// </summary>
    public class Ls155SettingsViewModel : DeviceSettingsTabViewModelBase
    {
        /// <summary>
        /// Supplies PreferredVoltageDigits and PreferredCurrentDigits on each read. Its
        /// PropertyChanged events are the input to UserPreferences_PropertyChanged.
        /// </summary>
        private readonly IUserPreferences userPreferences;
        /// <summary>
        /// Backing field for SettingsEnabled. It lives only in this view model, not in the model,
        /// and the constructor starts it at true.
        /// </summary>
        private bool settingsEnabled;

        public Ls155SettingsViewModel(IEventAggregator eventAggregator, IUserPreferences userPreferences, IGlobalExecutionService globalExecutionService) : base(eventAggregator, globalExecutionService)
        {
            this.userPreferences = userPreferences;
            // The cast requires the preferences object to implement INotifyPropertyChanged.
            // Otherwise construction fails with an InvalidCastException before any list is built.
            Utilities.AddWeakPropertyChangedHandler((System.ComponentModel.INotifyPropertyChanged)this.userPreferences, UserPreferences_PropertyChanged);

            Title = "Source Settings";

            settingsEnabled = true;

            // The mode, AC value mode and terminal lists are generated from their enum types with
            // ToKeyValueList.
            AvailableModes = typeof(SourceMode).ToKeyValueList();

            // Output shapes are listed by hand, so only DC and sine are offered. DC takes its
            // label from GetDescription, while sine gets the fixed label "AC (Sine)".
            AvailableOutputShapes = new List<KeyValuePair<string, Enum>>
            {
                new KeyValuePair<string, Enum>(SourceShape.Dc.GetDescription (), SourceShape.Dc),
                new KeyValuePair<string, Enum>("AC (Sine)", SourceShape.Sine)
            };

            AvailableAcValueModes = typeof(AcValueMode).ToKeyValueList();

            AvailableTerminals = typeof(TerminalPosition).ToKeyValueList();

            // Values are in amperes, matching the labels; for example "10 µA" maps to 10e-6, which
            // is 0.00001 A. The NaN entry stands for auto range: the CurrentRange setter turns NaN
            // into AutoRangeEnabled = true, and the getter returns NaN while auto range is on.
            AvailableCurrentRanges = new List<KeyValuePair<string, double>>
            {
                new KeyValuePair<string, double>("Auto range", double.NaN),
                new KeyValuePair<string, double>("1 µA", 1e-6),
                new KeyValuePair<string, double>("10 µA", 10e-6),
                new KeyValuePair<string, double>("100 µA", 100e-6),
                new KeyValuePair<string, double>("1 mA", 1e-3),
                new KeyValuePair<string, double>("10 mA", 10e-3),
                new KeyValuePair<string, double>("100 mA", 100e-3),
            };

            // Values are in volts, e.g. "100 mV" maps to 0.1. As with current, the NaN entry is
            // auto range and is translated by the VoltageRange setter and getter.
            AvailableVoltageRanges = new List<KeyValuePair<string, double>>
            {
                new KeyValuePair<string, double>("Auto range", double.NaN),
                new KeyValuePair<string, double>("10 mV", 10e-3),
                new KeyValuePair<string, double>("100 mV", 100e-3),
                new KeyValuePair<string, double>("1 V", 1),
                new KeyValuePair<string, double>("10 V", 10),
                new KeyValuePair<string, double>("100 V", 100),
            };

            // Generic Enable/Disable choice list for bool settings, mapping the label to true or
            // false.
            AvailableOption = new List<KeyValuePair<string, bool>>
             {
                new KeyValuePair<string, bool>("Enable", true),
                new KeyValuePair<string, bool>("Disable", false)
             };

        }


        /// <summary>
        /// Uses SetProperty rather than the model, so it raises its own notification and triggers
        /// no validation.
        /// </summary>
        public bool SettingsEnabled
        {
            get { return settingsEnabled; }
            set { SetProperty(ref settingsEnabled, value); }
        }


        /// <summary>
        /// Direct cast with no null or type check. A Model of another type throws
        /// InvalidCastException on the first read of any model-backed property.
        /// </summary>
        public Ls155Settings Ls155Settings { get { return (Ls155Settings)Model; } }

        /// <summary>
        /// Tri-state summary of the eleven output Apply flags: mode, shape, AC value mode, current,
        /// voltage, frequency, both DC offsets, phase, terminals and source enable.
        /// </summary>
        public bool? ToggleOutputApplyIsChecked
        {
            get
            {
                // All eleven true gives true and all eleven false gives false. Any mix, e.g. three
                // true and eight false, falls through to null, the indeterminate state.
                if (ApplyMode && ApplyOutputShape && ApplyAcValueMode && ApplyCurrent && ApplyVoltage && ApplyFrequency && ApplyCurrentDCOffset && ApplyVoltageDCOffset && ApplyPhase && ApplyActiveTerminals && ApplySourceEnable)
                {
                    return true;
                }
                else if (ApplyMode == false && ApplyOutputShape == false && ApplyAcValueMode == false && ApplyCurrent == false && ApplyVoltage == false && ApplyFrequency == false && ApplyCurrentDCOffset == false && ApplyVoltageDCOffset == false && ApplyPhase == false && ApplyActiveTerminals == false && ApplySourceEnable == false)
                {
                    return false;
                }

                return null;
            }
            set
            {
                // A null from the view, such as a three-state checkbox cycling to indeterminate,
                // is treated as false and clears every flag in the group.
                var valueOrDefault = value ?? false;
                ApplyMode = valueOrDefault;
                ApplyOutputShape = valueOrDefault;
                ApplyAcValueMode = valueOrDefault;
                ApplyCurrent = valueOrDefault;
                ApplyVoltage = valueOrDefault;
                ApplyFrequency = valueOrDefault;
                ApplyCurrentDCOffset = valueOrDefault;
                ApplyVoltageDCOffset = valueOrDefault;
                ApplyPhase = valueOrDefault;
                ApplyActiveTerminals = valueOrDefault;
                ApplySourceEnable = valueOrDefault;

                // The individual setters only notify when a flag actually changes. This explicit
                // raise makes the view re-read the summary even when every flag already held the
                // requested value, for instance after a null request became false.
                RaisePropertyChanged("ToggleOutputApplyIsChecked");
            }
        }

        /// <summary>
        /// Unlike the other toggles, this one covers only the range Apply flag that matches the
        /// current mode.
        /// </summary>
        public bool? ToggleRangesApplyIsChecked
        {
            get
            {
                // Reading this property can write to the model. In Voltage mode it clears
                // ApplyCurrentRange, and in Current mode it clears ApplyVoltageRange. If that flag
                // was set, ValidateModel runs and notifications for that flag and for this
                // property fire from inside the getter.
                if (Ls155Settings.Mode == SourceMode.Voltage)
                {
                    ApplyCurrentRange = false;
                    if (ApplyVoltageRange)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (Ls155Settings.Mode == SourceMode.Current)
                {
                    ApplyVoltageRange = false;
                    if (ApplyCurrentRange)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                // Any mode value other than Voltage or Current yields null.
                return null;
            }
            set
            {
                var valueOrDefault = value ?? false;

                // Only Current mode targets the current-range flag. Voltage mode and any other
                // mode write the voltage-range flag.
                if (Ls155Settings.Mode == SourceMode.Current)
                {
                    ApplyCurrentRange = valueOrDefault;
                }
                else
                {
                    ApplyVoltageRange = valueOrDefault;
                }

                RaisePropertyChanged("ToggleRangesApplyIsChecked");
            }
        }
        /// <summary>
        /// Tri-state summary of the five limit Apply flags: max current, max voltage, both
        /// compliances and AC high-voltage compliance. Mixed flags give null.
        /// </summary>
        public bool? ToggleLimitsApplyIsChecked
        {
            get
            {
                if (ApplyMaxCurrent && ApplyMaxVoltage && ApplyCurrentCompliance && ApplyVoltageCompliance && ApplyAcHighVoltageComplianceEnabled)
                {
                    return true;
                }
                else if (ApplyMaxCurrent == false && ApplyMaxVoltage == false && ApplyCurrentCompliance == false && ApplyVoltageCompliance == false && ApplyAcHighVoltageComplianceEnabled == false)
                {
                    return false;
                }

                return null;
            }
            set
            {
                // A null request is treated as false, as in the output toggle, and the final raise
                // resyncs the view even when nothing changed.
                var valueOrDefault = value ?? false;
                ApplyMaxCurrent = valueOrDefault;
                ApplyMaxVoltage = valueOrDefault;
                ApplyCurrentCompliance = valueOrDefault;
                ApplyVoltageCompliance = valueOrDefault;
                ApplyAcHighVoltageComplianceEnabled = valueOrDefault;

                RaisePropertyChanged("ToggleLimitsApplyIsChecked");

            }
        }

        /// <summary>
        /// Tri-state summary of the three finish-operation Apply flags. For example, output-enabled
        /// set with current and voltage cleared gives null.
        /// </summary>
        public bool? ToggleFinishOperationsApplyIsChecked
        {
            get
            {
                if (ApplyOutputEnabledAtFinish && ApplyCurrentAtFinish && ApplyVoltageAtFinish)
                {
                    return true;
                }
                else if (ApplyOutputEnabledAtFinish == false && ApplyCurrentAtFinish == false && ApplyVoltageAtFinish == false)
                {
                    return false;
                }

                return null;
            }
            set
            {
                var valueOrDefault = value ?? false;
                ApplyOutputEnabledAtFinish = valueOrDefault;
                ApplyCurrentAtFinish = valueOrDefault;
                ApplyVoltageAtFinish = valueOrDefault;

                RaisePropertyChanged("ToggleFinishOperationsApplyIsChecked");
            }
        }


        /// <summary>
        /// Typical model-backed property: the compare-before-write guard means an unchanged value
        /// neither re-validates the model nor raises a notification.
        /// </summary>
        public TerminalPosition ActiveTerminals
        {
            get { return Ls155Settings.ActiveTerminals; }
            set
            {
                if (Ls155Settings.ActiveTerminals != value)
                {
                    Ls155Settings.ActiveTerminals = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Belongs to the output group, so besides its own notification it refreshes
        /// ToggleOutputApplyIsChecked.
        /// </summary>
        public bool ApplyActiveTerminals
        {
            get { return Ls155Settings.ApplyActiveTerminals; }
            set
            {
                if (Ls155Settings.ApplyActiveTerminals != value)
                {
                    Ls155Settings.ApplyActiveTerminals = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleOutputApplyIsChecked");
                }
            }
        }

        public List<KeyValuePair<string, Enum>> AvailableModes { get; }
        public List<KeyValuePair<string, Enum>> AvailableOutputShapes { get; }
        public List<KeyValuePair<string, Enum>> AvailableAcValueModes { get; }
        public List<KeyValuePair<string, Enum>> AvailableTerminals { get; }
        public List<KeyValuePair<string, bool>> AvailableOption { get; }

        public List<KeyValuePair<string, double>> AvailableCurrentRanges { get; }
        public List<KeyValuePair<string, double>> AvailableVoltageRanges { get; }

        /// <summary>
        /// Read straight from the preferences on each get with nothing cached.
        /// UserPreferences_PropertyChanged re-raises this name so bindings fetch the new count.
        /// </summary>
        public int PreferredVoltageDigits { get => userPreferences.PreferredVoltageDigits; }

        public int PreferredCurrentDigits { get => userPreferences.PreferredCurrentDigits; }

        /// <summary>
        /// True only when the AC value mode is being applied and the shape is sine;
        /// ApplyAcValueMode true with a DC shape gives false. The OutputShape and ApplyAcValueMode
        /// setters both raise this name because it depends on each of them.
        /// </summary>
        public bool SetAcValueMode { get => ApplyAcValueMode && OutputShape == SourceShape.Sine; }

        public SourceMode Mode
        {
            get { return Ls155Settings.Mode; }
            set
            {
                if (Ls155Settings.Mode != value)
                {
                    // Both range Apply flags are cleared on a mode change, so a range flag chosen
                    // under the previous mode is not carried into the new one.
                    Ls155Settings.Mode = value;

                    ApplyCurrentRange = false;
                    ApplyVoltageRange = false;
                    // Goes through the toggle's setter, which, after the new mode is stored,
                    // writes the range flag belonging to that new mode.
                    ToggleRangesApplyIsChecked = false;

                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    // CheckboxOnOff and the range toggle are computed from Mode, so their names
                    // are raised here along with both range flags.
                    RaisePropertyChanged("CheckboxOnOff");
                    RaisePropertyChanged("ToggleRangesApplyIsChecked");
                    RaisePropertyChanged("ApplyCurrentRange");
                    RaisePropertyChanged("ApplyVoltageRange");
                }
            }
        }

        /// <summary>
        /// True only while the mode is Current.
        /// </summary>
        public bool CheckboxOnOff => Ls155Settings.Mode.Equals(SourceMode.Current);

        public bool ApplyMode
        {
            get { return Ls155Settings.ApplyMode; }
            set
            {
                if (Ls155Settings.ApplyMode != value)
                {
                    Ls155Settings.ApplyMode = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleOutputApplyIsChecked");
                }
            }
        }

        public SourceShape OutputShape
        {
            get { return Ls155Settings.OutputShape; }
            set
            {
                if (Ls155Settings.OutputShape != value)
                {
                    Ls155Settings.OutputShape = value;
                    Ls155Settings.ValidateModel();

                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    // SetAcValueMode depends on the shape being sine, so a shape change must
                    // re-announce it.
                    RaisePropertyChanged("SetAcValueMode");
                }
            }
        }

        public bool ApplyOutputShape
        {
            get { return Ls155Settings.ApplyOutputShape; }
            set
            {
                if (Ls155Settings.ApplyOutputShape != value)
                {
                    Ls155Settings.ApplyOutputShape = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleOutputApplyIsChecked");
                }
            }
        }

        public AcValueMode AcValueMode
        {
            get { return Ls155Settings.AcValueMode; }
            set
            {
                if (Ls155Settings.AcValueMode != value)
                {
                    Ls155Settings.AcValueMode = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Part of the output group and also an input of SetAcValueMode, so it raises both
        /// dependents.
        /// </summary>
        public bool ApplyAcValueMode
        {
            get { return Ls155Settings.ApplyAcValueMode; }
            set
            {
                if (Ls155Settings.ApplyAcValueMode != value)
                {
                    Ls155Settings.ApplyAcValueMode = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("SetAcValueMode");
                    RaisePropertyChanged("ToggleOutputApplyIsChecked");
                }
            }
        }

        public double Current
        {
            get { return Ls155Settings.Current; }
            set
            {
                // Doubles are compared through MathHelper.AreEqual instead of !=. A value it
                // judges equal leaves the model untouched and raises nothing. The same guard is
                // used by every double-valued property below.
                if (!MathHelper.AreEqual(Ls155Settings.Current, value))
                {
                    Ls155Settings.Current = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        public bool ApplyCurrent
        {
            get { return Ls155Settings.ApplyCurrent; }
            set
            {
                if (Ls155Settings.ApplyCurrent != value)
                {
                    Ls155Settings.ApplyCurrent = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleOutputApplyIsChecked");
                }
            }
        }

        /// <summary>
        /// Output-group flag that decides whether SourceEnable is applied. SourceEnable itself
        /// raises only its own name.
        /// </summary>
        public bool ApplySourceEnable
        {
            get { return Ls155Settings.ApplySourceEnable; }
            set
            {
                if (Ls155Settings.ApplySourceEnable != value)
                {
                    Ls155Settings.ApplySourceEnable = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleOutputApplyIsChecked");
                }
            }
        }

        public bool SourceEnable
        {
            get { return Ls155Settings.SourceEnable; }
            set
            {
                if (Ls155Settings.SourceEnable != value)
                {
                    Ls155Settings.SourceEnable = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        public double Voltage
        {
            get { return Ls155Settings.Voltage; }
            set
            {
                if (!MathHelper.AreEqual(Ls155Settings.Voltage, value))
                {
                    Ls155Settings.Voltage = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        public bool ApplyVoltage
        {
            get { return Ls155Settings.ApplyVoltage; }
            set
            {
                if (Ls155Settings.ApplyVoltage != value)
                {
                    Ls155Settings.ApplyVoltage = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleOutputApplyIsChecked");
                }
            }
        }

        /// <summary>
        /// AC-related value; its Apply flag ApplyFrequency is counted in the output toggle.
        /// </summary>
        public double Frequency
        {
            get { return Ls155Settings.Frequency; }
            set
            {
                if (!MathHelper.AreEqual(Ls155Settings.Frequency, value))
                {
                    Ls155Settings.Frequency = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        public bool ApplyFrequency
        {
            get { return Ls155Settings.ApplyFrequency; }
            set
            {
                if (Ls155Settings.ApplyFrequency != value)
                {
                    Ls155Settings.ApplyFrequency = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleOutputApplyIsChecked");
                }
            }
        }

        /// <summary>
        /// The DC offsets and phase follow the same guarded write-validate-notify pattern as
        /// Current.
        /// </summary>
        public double CurrentDCOffset
        {
            get { return Ls155Settings.CurrentDCOffset; }
            set
            {
                if (!MathHelper.AreEqual(Ls155Settings.CurrentDCOffset, value))
                {
                    Ls155Settings.CurrentDCOffset = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        public bool ApplyCurrentDCOffset
        {
            get { return Ls155Settings.ApplyCurrentDCOffset; }
            set
            {
                if (Ls155Settings.ApplyCurrentDCOffset != value)
                {
                    Ls155Settings.ApplyCurrentDCOffset = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleOutputApplyIsChecked");
                }
            }
        }

        public double VoltageDCOffset
        {
            get { return Ls155Settings.VoltageDCOffset; }
            set
            {
                if (!MathHelper.AreEqual(Ls155Settings.VoltageDCOffset, value))
                {
                    Ls155Settings.VoltageDCOffset = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        public bool ApplyVoltageDCOffset
        {
            get { return Ls155Settings.ApplyVoltageDCOffset; }
            set
            {
                if (Ls155Settings.ApplyVoltageDCOffset != value)
                {
                    Ls155Settings.ApplyVoltageDCOffset = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleOutputApplyIsChecked");
                }
            }
        }

        public double Phase
        {
            get { return Ls155Settings.Phase; }
            set
            {
                if (!MathHelper.AreEqual(Ls155Settings.Phase, value))
                {
                    Ls155Settings.Phase = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        public bool ApplyPhase
        {
            get { return Ls155Settings.ApplyPhase; }
            set
            {
                if (Ls155Settings.ApplyPhase != value)
                {
                    Ls155Settings.ApplyPhase = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleOutputApplyIsChecked");
                }
            }
        }

        /// <summary>
        /// One auto-range flag is shared by both CurrentRange and VoltageRange. Setting it here
        /// raises only AutoRangeEnabled, not the two range properties whose getters depend on it.
        /// </summary>
        public bool AutoRangeEnabled
        {
            get { return Ls155Settings.AutoRangeEnabled; }
            set
            {
                if (Ls155Settings.AutoRangeEnabled != value)
                {
                    Ls155Settings.AutoRangeEnabled = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        public double CurrentRange
        {
            get
            {
                // While auto range is on, NaN is returned so the selector shows the "Auto range"
                // entry. The stored CurrentRange is kept untouched underneath.
                return Ls155Settings.AutoRangeEnabled ? double.NaN : Ls155Settings.CurrentRange;
            }

            set
            {
                // Example: picking "Auto range" passes NaN, so setAutoRange is true. The stored
                // range is left alone, and there is a model change only if auto range was
                // previously off.
                var setAutoRange = double.IsNaN(value);
                var isModelChanged = setAutoRange != Ls155Settings.AutoRangeEnabled;
                if (isModelChanged)
                {
                    Ls155Settings.AutoRangeEnabled = setAutoRange;
                }

                // Picking a fixed range, e.g. 1e-3, turns auto range off if needed and stores
                // 0.001. It always counts as a change, even when the same range is chosen again.
                if (!setAutoRange)
                {
                    Ls155Settings.CurrentRange = value;
                    isModelChanged = true;
                }

                if (isModelChanged)
                {
                    Ls155Settings.ValidateModel();
                    // Only CurrentRange is announced, although the auto-range flag it may have
                    // flipped also changes what VoltageRange returns.
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Range-group flag. Its notification refreshes ToggleRangesApplyIsChecked, whose getter
        /// may in turn clear the opposite mode's flag.
        /// </summary>
        public bool ApplyCurrentRange
        {
            get { return Ls155Settings.ApplyCurrentRange; }
            set
            {
                if (Ls155Settings.ApplyCurrentRange != value)
                {
                    Ls155Settings.ApplyCurrentRange = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleRangesApplyIsChecked");
                }
            }
        }

        public double VoltageRange
        {
            get
            {
                // Mirrors CurrentRange over the same shared AutoRangeEnabled flag, so auto range
                // chosen on either selector makes both getters return NaN.
                return Ls155Settings.AutoRangeEnabled ? double.NaN : Ls155Settings.VoltageRange;
            }

            set
            {
                // Example: choosing "10 V" passes 10, so setAutoRange is false. Auto range is
                // turned off if it was on, VoltageRange becomes 10, and the model is validated.
                var setAutoRange = double.IsNaN(value);
                var isModelChanged = setAutoRange != Ls155Settings.AutoRangeEnabled;
                if (isModelChanged)
                {
                    Ls155Settings.AutoRangeEnabled = setAutoRange;
                }

                if (!setAutoRange)
                {
                    Ls155Settings.VoltageRange = value;
                    isModelChanged = true;
                }

                if (isModelChanged)
                {
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Range-group counterpart of ApplyCurrentRange. It is cleared by a mode change and by the
        /// range toggle's getter in Current mode.
        /// </summary>
        public bool ApplyVoltageRange
        {
            get { return Ls155Settings.ApplyVoltageRange; }
            set
            {
                if (Ls155Settings.ApplyVoltageRange != value)
                {
                    Ls155Settings.ApplyVoltageRange = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleRangesApplyIsChecked");
                }
            }
        }

        /// <summary>
        /// Limit value shown with the preferred current digits, so it is re-raised when that
        /// preference changes.
        /// </summary>
        public double MaxCurrent
        {
            get { return Ls155Settings.MaxCurrent; }
            set
            {
                if (!MathHelper.AreEqual(Ls155Settings.MaxCurrent, value))
                {
                    Ls155Settings.MaxCurrent = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Limit-group flag; each of the five limit Apply setters refreshes
        /// ToggleLimitsApplyIsChecked.
        /// </summary>
        public bool ApplyMaxCurrent
        {
            get { return Ls155Settings.ApplyMaxCurrent; }
            set
            {
                if (Ls155Settings.ApplyMaxCurrent != value)
                {
                    Ls155Settings.ApplyMaxCurrent = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleLimitsApplyIsChecked");
                }
            }
        }

        /// <summary>
        /// Limit value shown with the preferred voltage digits.
        /// </summary>
        public double MaxVoltage
        {
            get { return Ls155Settings.MaxVoltage; }
            set
            {
                if (!MathHelper.AreEqual(Ls155Settings.MaxVoltage, value))
                {
                    Ls155Settings.MaxVoltage = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        public bool ApplyMaxVoltage
        {
            get { return Ls155Settings.ApplyMaxVoltage; }
            set
            {
                if (Ls155Settings.ApplyMaxVoltage != value)
                {
                    Ls155Settings.ApplyMaxVoltage = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleLimitsApplyIsChecked");
                }
            }
        }

        public double CurrentCompliance
        {
            get { return Ls155Settings.CurrentCompliance; }
            set
            {
                if (!MathHelper.AreEqual(Ls155Settings.CurrentCompliance, value))
                {
                    Ls155Settings.CurrentCompliance = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        public bool ApplyCurrentCompliance
        {
            get { return Ls155Settings.ApplyCurrentCompliance; }
            set
            {
                if (Ls155Settings.ApplyCurrentCompliance != value)
                {
                    Ls155Settings.ApplyCurrentCompliance = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleLimitsApplyIsChecked");
                }
            }
        }

        public double VoltageCompliance
        {
            get { return Ls155Settings.VoltageCompliance; }
            set
            {
                if (!MathHelper.AreEqual(Ls155Settings.VoltageCompliance, value))
                {
                    Ls155Settings.VoltageCompliance = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        public bool ApplyVoltageCompliance
        {
            get { return Ls155Settings.ApplyVoltageCompliance; }
            set
            {
                if (Ls155Settings.ApplyVoltageCompliance != value)
                {
                    Ls155Settings.ApplyVoltageCompliance = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleLimitsApplyIsChecked");
                }
            }
        }
        /// <summary>
        /// Plain boolean setting. Only its Apply flag, ApplyAcHighVoltageComplianceEnabled, takes
        /// part in the limit toggle.
        /// </summary>
        public bool AcHighVoltageComplianceEnabled
        {
            get { return Ls155Settings.AcHighVoltageComplianceEnabled; }
            set
            {
                if (Ls155Settings.AcHighVoltageComplianceEnabled != value)
                {
                    Ls155Settings.AcHighVoltageComplianceEnabled = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        public bool ApplyAcHighVoltageComplianceEnabled
        {
            get { return Ls155Settings.ApplyAcHighVoltageComplianceEnabled; }
            set
            {
                if (Ls155Settings.ApplyAcHighVoltageComplianceEnabled != value)
                {
                    Ls155Settings.ApplyAcHighVoltageComplianceEnabled = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleLimitsApplyIsChecked");
                }
            }
        }

        /// <summary>
        /// Finish-operation settings: each value has an Apply flag that refreshes
        /// ToggleFinishOperationsApplyIsChecked.
        /// </summary>
        public bool OutputEnabledAtFinish
        {
            get { return Ls155Settings.OutputEnabledAtFinish; }
            set
            {
                if (Ls155Settings.OutputEnabledAtFinish != value)
                {
                    Ls155Settings.OutputEnabledAtFinish = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        public bool ApplyOutputEnabledAtFinish
        {
            get { return Ls155Settings.ApplyOutputEnabledAtFinish; }
            set
            {
                if (Ls155Settings.ApplyOutputEnabledAtFinish != value)
                {
                    Ls155Settings.ApplyOutputEnabledAtFinish = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleFinishOperationsApplyIsChecked");
                }
            }
        }

        /// <summary>
        /// Re-raised with the other current values when the preferred current digit count changes.
        /// </summary>
        public double CurrentAtFinish
        {
            get { return Ls155Settings.CurrentAtFinish; }
            set
            {
                if (!MathHelper.AreEqual(Ls155Settings.CurrentAtFinish, value))
                {
                    Ls155Settings.CurrentAtFinish = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        public bool ApplyCurrentAtFinish
        {
            get { return Ls155Settings.ApplyCurrentAtFinish; }
            set
            {
                if (Ls155Settings.ApplyCurrentAtFinish != value)
                {
                    Ls155Settings.ApplyCurrentAtFinish = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleFinishOperationsApplyIsChecked");
                }
            }
        }

        /// <summary>
        /// Re-raised with the other voltage values when the preferred voltage digit count changes.
        /// </summary>
        public double VoltageAtFinish
        {
            get { return Ls155Settings.VoltageAtFinish; }
            set
            {
                if (!MathHelper.AreEqual(Ls155Settings.VoltageAtFinish, value))
                {
                    Ls155Settings.VoltageAtFinish = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        public bool ApplyVoltageAtFinish
        {
            get { return Ls155Settings.ApplyVoltageAtFinish; }
            set
            {
                if (Ls155Settings.ApplyVoltageAtFinish != value)
                {
                    Ls155Settings.ApplyVoltageAtFinish = value;
                    Ls155Settings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleFinishOperationsApplyIsChecked");
                }
            }
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The logger is resolved from the global container on each navigation rather than
            // injected through the constructor.
            var logger = Prism.Ioc.ContainerLocator.Container.Resolve<ILoggerFacade>();

            logger.Log("Ls155SettingsViewModel.OnNavigatedTo()", Category.Debug);

            // Logging before and after the base call shows in the debug log whether base
            // navigation completed.
            base.OnNavigatedTo(navigationContext);

            logger.Log("Finished navigating to Ls155SettingsViewModel", Category.Debug);
        }

        /// <summary>
        /// Maps each digit preference to six notifications: the digit property plus the five values
        /// displayed with that digit count.
        /// </summary>
        private void UserPreferences_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The two checks are independent. A property name matching neither leaves the view
            // untouched, and one event never matches both.
            if (e.PropertyName.Equals(nameof(userPreferences.PreferredVoltageDigits)))
            {
                RaisePropertyChanged(nameof(PreferredVoltageDigits));
                RaisePropertyChanged(nameof(MaxVoltage));
                RaisePropertyChanged(nameof(VoltageCompliance));
                RaisePropertyChanged(nameof(Voltage));
                RaisePropertyChanged(nameof(VoltageDCOffset));
                RaisePropertyChanged(nameof(VoltageAtFinish));
            }

            // Current-digit change: re-announces the current digit count together with max
            // current, current compliance, current, current DC offset and current at finish.
            if (e.PropertyName.Equals(nameof(userPreferences.PreferredCurrentDigits)))
            {
                RaisePropertyChanged(nameof(PreferredCurrentDigits));
                RaisePropertyChanged(nameof(MaxCurrent));
                RaisePropertyChanged(nameof(CurrentCompliance));
                RaisePropertyChanged(nameof(Current));
                RaisePropertyChanged(nameof(CurrentDCOffset));
                RaisePropertyChanged(nameof(CurrentAtFinish));
            }
        }
    }
}
