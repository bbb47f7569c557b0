/*
 * Binds the settings of one M81 source-measure unit channel to the UI by exposing the fields of an
 * M81SourceMeasureUnitSettings object as bindable properties. That object comes from casting the
 * base class's M81SourceSettings. Most setters follow the same pattern: skip the write when the
 * value is unchanged, write through to the settings object, call ValidateModel, then raise change
 * notifications. Three child view models handle current sourcing, voltage measuring and current
 * measuring. All three must share this view model's Model, which is pushed to them at
 * construction, whenever Model changes, and again on navigation. Voltage ranges are offered as
 * label/value pairs, with NaN standing for auto range.
 */
namespace PrisaDex.Sources.ViewModels
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using PrisaDex.Measures.ViewModels;
    using PrisaDex.MCSPlatform.Interfaces;
    using PrisaDex.MLInfrastructure;
    using MCSPlatformCommon.Drivers;
    using MCSPlatformCommon.Interfaces;
    using Prism.Events;
    using Prism.Regions;

    /// <summary>
    /// Adds the source-measure-unit specific fields and the child view models on top of the shared
    /// M81 source settings base.
    /// </summary>
    public class M81SourceMeasureUnitSettingsViewModel : M81SourceSettingsViewModelBase
    {
        /// <summary>
        /// The base constructor takes systemConfigurationDataService before userPreferences, so the
        /// arguments are reordered in the call below.
        /// </summary>
        public M81SourceMeasureUnitSettingsViewModel(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService, IUserPreferences userPreferences, ISystemConfigurationDataService systemConfigurationDataService)
            : base(eventAggregator, globalExecutionService, systemConfigurationDataService, userPreferences)
        {
            this.UserPreferences = userPreferences;
            this.Title = "Settings";
            // Each child receives the Model held at construction time. Later replacements reach
            // the children through the PropertyChanged handler and OnNavigatedTo.
            this.CurrentSourceSettingsViewModel = new M81SmuCurrentSourceSettingsViewModel(eventAggregator, globalExecutionService, systemConfigurationDataService, userPreferences)
            {
                Model = this.Model
            };

            this.VoltageMeasureSettingsViewModel = new M81SmuVoltageMeasureSettingsViewModel(eventAggregator, globalExecutionService) { Model = this.Model };
            this.CurrentMeasureSettingsViewModel = new M81SmuCurrentMeasureSettingsViewModel(eventAggregator, globalExecutionService, userPreferences) { Model = this.Model };

            // Values are in volts, so "100 mV" is 0.1. The NaN entry is the auto-range sentinel
            // that VoltageSourceRange translates to and from AutoRangeEnabled.
            this.AvailableVoltageRanges = new List<KeyValuePair<string, double>>
                                              {
                                                  new KeyValuePair<string, double>(
                                                      "Auto range",
                                                      double.NaN),
                                                  new KeyValuePair<string, double>(
                                                      "10 V",
                                                      10.0),
                                                  new KeyValuePair<string, double>(
                                                      "1 V",
                                                      1.0),
                                                  new KeyValuePair<string, double>(
                                                      "100 mV",
                                                      0.1),
                                                  new KeyValuePair<string, double>(
                                                      "10 mV",
                                                      0.01)
                                              };
            this.Title = "Settings";
            // Listens to its own notifications so that a new Model is forwarded to the three
            // children.
            this.PropertyChanged += this.M81SourceMeasureUnitSettingsViewModel_PropertyChanged;
        }

        private void M81SourceMeasureUnitSettingsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a Model change matters here. Every other property name is ignored.
            if (e.PropertyName == nameof(this.Model))
            {
                this.CurrentSourceSettingsViewModel.Model = this.Model;
                this.VoltageMeasureSettingsViewModel.Model = this.Model;
                this.CurrentMeasureSettingsViewModel.Model = this.Model;
            }
        }

        /// <summary>
        /// Voltage mode uses the voltage digit preference, and every other source mode uses the
        /// current digit preference.
        /// </summary>
        public override int PreferredUnitDigits =>
            this.SourceMode == SourceMode.Voltage
                ? this.UserPreferences.PreferredVoltageDigits
                : this.UserPreferences.PreferredCurrentDigits;

        public M81SmuCurrentSourceSettingsViewModel CurrentSourceSettingsViewModel { get; }

        public M81SmuVoltageMeasureSettingsViewModel VoltageMeasureSettingsViewModel { get; }

        public M81SmuCurrentMeasureSettingsViewModel CurrentMeasureSettingsViewModel { get; }

        public IUserPreferences UserPreferences { get; }

        /// <summary>
        /// Changing the mode alters which settings apply. Switching to Voltage refreshes every
        /// property of this view model. Any other mode refreshes only the current-source child and
        /// AmplitudeAtFinish. Setting the same mode again does nothing and raises nothing.
        /// </summary>
        public SourceMode SourceMode
        {
            get => this.M81SourceMeasureUnitSettings.SourceMode;
            set
            {
                if (this.M81SourceMeasureUnitSettings.SourceMode == value)
                {
                    return;
                }

                this.M81SourceMeasureUnitSettings.SourceMode = value;
                this.M81SourceMeasureUnitSettings.ValidateModel();
                this.RaisePropertyChanged();
                if (value == SourceMode.Voltage)
                {
                    this.RaiseAllPropertiesChanged();
                }
                else
                {
                    this.CurrentSourceSettingsViewModel.RaiseAllPropertiesChanged();
                    this.RaisePropertyChanged(nameof(this.AmplitudeAtFinish));
                }
            }
        }

        /// <summary>
        /// Tri-state summary of the five Apply flags. It is true when all are set, false when none
        /// are, and null when they are mixed. For example, if only ApplyVoltageSourceRange is set,
        /// the result is null. Each individual Apply setter re-raises this property so a bound
        /// checkbox stays in step.
        /// </summary>
        public override bool? ToggleSourceRangesApplyIsChecked
        {
            get
            {
                if (this.ApplyVoltageSourceRange && this.ApplyCurrentProtectionLimitHigh &&
                    this.ApplyCurrentProtectionLimitLow && this.ApplyVoltageSense && this.ApplyReadbackAveragingTime)
                {
                    return true;
                }

                if (!this.ApplyVoltageSourceRange && !this.ApplyCurrentProtectionLimitHigh &&
                    !this.ApplyCurrentProtectionLimitLow && !this.ApplyVoltageSense && !this.ApplyReadbackAveragingTime)
                {
                    return false;
                }

                return null;
            }
            set
            {
                // Null is treated as false, so clicking through the indeterminate state clears all
                // five flags rather than leaving them mixed.
                this.ApplyVoltageSourceRange = value ?? false;
                this.ApplyCurrentProtectionLimitHigh = value ?? false;
                this.ApplyCurrentProtectionLimitLow = value ?? false;
                this.ApplyVoltageSense = value ?? false;
                this.ApplyReadbackAveragingTime = value ?? false;
                // Raised even when none of the five flags actually changed.
                this.RaisePropertyChanged();
            }
        }

        public List<KeyValuePair<string, double>> AvailableVoltageRanges { get; }

        /// <summary>
        /// The getter returns NaN while auto range is enabled, so the bound selection matches the
        /// "Auto range" entry. In that case the stored numeric range is hidden but kept.
        /// </summary>
        public double VoltageSourceRange
        {
            get => this.M81SourceMeasureUnitSettings.AutoRangeEnabled
                       ? double.NaN
                       : this.M81SourceMeasureUnitSettings.VoltageSourceRange;

            set
            {
                // NaN turns auto range on and leaves the stored range untouched. Any number turns
                // auto range off and stores that number.
                var autoRange = double.IsNaN(value);
                var somethingChanged = autoRange != this.M81SourceMeasureUnitSettings.AutoRangeEnabled;
                if (somethingChanged)
                {
                    this.M81SourceMeasureUnitSettings.AutoRangeEnabled = autoRange;
                }

                if (!autoRange)
                {
                    this.M81SourceMeasureUnitSettings.VoltageSourceRange = value;
                    // A numeric value always counts as a change, so re-selecting the same range
                    // still validates and notifies. For example, with auto range on, setting 1.0
                    // turns auto range off, stores 1.0, validates and raises. Setting NaN while
                    // auto range is already on changes nothing and raises nothing.
                    somethingChanged = true;
                }

                if (somethingChanged)
                {
                    this.M81SourceMeasureUnitSettings.ValidateModel();
                    this.RaisePropertyChanged();
                }
            }
        }

        public bool ApplyVoltageSourceRange
        {
            get => this.M81SourceMeasureUnitSettings.ApplyVoltageSourceRange;
            set
            {
                if (this.M81SourceMeasureUnitSettings.ApplyVoltageSourceRange != value)
                {
                    this.M81SourceMeasureUnitSettings.ApplyVoltageSourceRange = value;
                    this.M81SourceMeasureUnitSettings.ValidateModel();
                    this.RaisePropertyChanged();
                    this.RaisePropertyChanged(nameof(this.ToggleSourceRangesApplyIsChecked));
                }
            }
        }

        public double CurrentProtectionLimitHigh
        {
            get => this.M81SourceMeasureUnitSettings.ProtectionLimitHigh;
            set
            {
                // The write happens only when MathHelper.AreEqual reports the stored and new
                // values as different. The same comparison guards the other double-valued
                // settings.
                if (!MathHelper.AreEqual(this.M81SourceMeasureUnitSettings.ProtectionLimitHigh, value))
                {
                    this.M81SourceMeasureUnitSettings.ProtectionLimitHigh = value;
                    this.M81SourceMeasureUnitSettings.ValidateModel();
                    this.RaisePropertyChanged();
                }
            }
        }

        public bool ApplyCurrentProtectionLimitHigh
        {
            get => this.M81SourceMeasureUnitSettings.ApplyProtectionLimitHigh;
            set
            {
                if (this.M81SourceMeasureUnitSettings.ApplyProtectionLimitHigh != value)
                {
                    this.M81SourceMeasureUnitSettings.ApplyProtectionLimitHigh = value;
                    this.M81SourceMeasureUnitSettings.ValidateModel();
                    this.RaisePropertyChanged();
                    this.RaisePropertyChanged(nameof(this.ToggleSourceRangesApplyIsChecked));
                }
            }
        }

        public double CurrentProtectionLimitLow
        {
            get => this.M81SourceMeasureUnitSettings.ProtectionLimitLow;
            set
            {
                if (!MathHelper.AreEqual(this.M81SourceMeasureUnitSettings.ProtectionLimitLow, value))
                {
                    this.M81SourceMeasureUnitSettings.ProtectionLimitLow = value;
                    this.M81SourceMeasureUnitSettings.ValidateModel();
                    this.RaisePropertyChanged();
                }
            }
        }

        public bool ApplyCurrentProtectionLimitLow
        {
            get => this.M81SourceMeasureUnitSettings.ApplyProtectionLimitLow;
            set
            {
                if (this.M81SourceMeasureUnitSettings.ApplyProtectionLimitLow != value)
                {
                    this.M81SourceMeasureUnitSettings.ApplyProtectionLimitLow = value;
                    this.M81SourceMeasureUnitSettings.ValidateModel();
                    this.RaisePropertyChanged();
                    this.RaisePropertyChanged(nameof(this.ToggleSourceRangesApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Unlike most setters here, this one and ApplyVoltageSense write and notify without
        /// calling ValidateModel.
        /// </summary>
        public VoltageSenseMode VoltageSense
        {
            get => this.M81SourceMeasureUnitSettings.VoltageSense;
            set
            {
                if (this.M81SourceMeasureUnitSettings.VoltageSense != value)
                {
                    this.M81SourceMeasureUnitSettings.VoltageSense = value;
                    this.RaisePropertyChanged();
                }
            }
        }

        public bool ApplyVoltageSense
        {
            get => this.M81SourceMeasureUnitSettings.ApplyVoltageSense;
            set
            {
                if (this.M81SourceMeasureUnitSettings.ApplyVoltageSense != value)
                {
                    this.M81SourceMeasureUnitSettings.ApplyVoltageSense = value;
                    this.RaisePropertyChanged();
                    this.RaisePropertyChanged(nameof(this.ToggleSourceRangesApplyIsChecked));
                }
            }
        }

        public double ReadbackAveragingTime
        {
            get => this.M81SourceMeasureUnitSettings.ReadbackAveragingTime;
            set
            {
                if (!MathHelper.AreEqual(this.M81SourceMeasureUnitSettings.ReadbackAveragingTime, value))
                {
                    this.M81SourceMeasureUnitSettings.ReadbackAveragingTime = value;
                    this.M81SourceMeasureUnitSettings.ValidateModel();
                    this.RaisePropertyChanged();
                }
            }
        }

        public bool ApplyReadbackAveragingTime
        {
            get => this.M81SourceMeasureUnitSettings.ApplyReadbackAveragingTime;
            set
            {
                if (this.M81SourceMeasureUnitSettings.ApplyReadbackAveragingTime != value)
                {
                    this.M81SourceMeasureUnitSettings.ApplyReadbackAveragingTime = value;
                    this.M81SourceMeasureUnitSettings.ValidateModel();
                    this.RaisePropertyChanged();
                    this.RaisePropertyChanged(nameof(this.ToggleSourceRangesApplyIsChecked));
                }
            }
        }

        public bool GuardState
        {
            get => this.M81SourceMeasureUnitSettings.GuardsEnabled;
            set
            {
                if (this.M81SourceMeasureUnitSettings.GuardsEnabled != value)
                {
                    this.M81SourceMeasureUnitSettings.GuardsEnabled = value;
                    this.M81SourceMeasureUnitSettings.ValidateModel();
                    this.RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Read-only mirror of MeasureChannelEnabled. Nothing in this class raises a change
        /// notification for it.
        /// </summary>
        public bool ShowMeasureSettings =>
            this.M81SourceMeasureUnitSettings.MeasureChannelEnabled;

        /// <summary>
        /// Only the child matching the new function is refreshed. Voltage refreshes the
        /// voltage-measure child, and every other function refreshes the current-measure child.
        /// </summary>
        public MeasureFunction MeasureFunction
        {
            get => this.M81SourceMeasureUnitSettings.MeasureFunction;
            set
            {
                if (this.M81SourceMeasureUnitSettings.MeasureFunction != value)
                {
                    this.M81SourceMeasureUnitSettings.MeasureFunction = value;
                    this.M81SourceMeasureUnitSettings.ValidateModel();
                    this.RaisePropertyChanged();
                    if (value == MeasureFunction.Voltage)
                    {
                        this.VoltageMeasureSettingsViewModel.RaiseAllPropertiesChanged();
                    }
                    else
                    {
                        this.CurrentMeasureSettingsViewModel.RaiseAllPropertiesChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Every settings property goes through this cast. If the base holds a different settings
        /// type, the cast throws InvalidCastException.
        /// </summary>
        private M81SourceMeasureUnitSettings M81SourceMeasureUnitSettings =>
            (M81SourceMeasureUnitSettings)this.M81SourceSettings;

        /// <summary>
        /// The base handling runs first. The children are then re-synced with whatever Model the
        /// base holds afterwards.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            this.CurrentSourceSettingsViewModel.Model = this.Model;
            this.VoltageMeasureSettingsViewModel.Model = this.Model;
            this.CurrentMeasureSettingsViewModel.Model = this.Model;
        }
    }
}
