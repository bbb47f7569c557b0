/*
 * Edits the measure settings of an M81 current-measure channel. It offers range choices in amperes
 * with NaN meaning auto range, enable/disable options, and apply flags for the range and the bias
 * source. Each setter writes to the settings model (Model cast to M81CurrentMeasureSettings), then
 * validates it and raises notifications. A tri-state ToggleRangeAndBiasApplyIsChecked summarises
 * the three apply flags. The constructor's own PropertyChanged handler relays
 * ToggleRangesApplyIsChecked changes to it, so the summary checkbox stays in step when ApplyRange
 * changes.
 */
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Interfaces;
using Prism.Events;
using System.Collections.Generic;
using System.ComponentModel;

namespace PrisaDex.Measures.ViewModels
{
    /// <summary>
    /// View-model which exposes measure settings for M81 CM channel
    /// </summary>
    public class M81CurrentMeasureSettingsViewModel : M81MeasureSettingsViewModelBase
    {
        /// <summary>
        /// Only the event aggregator and execution service go to the base; preferences are kept
        /// here for binding.
        /// </summary>
        public M81CurrentMeasureSettingsViewModel(IEventAggregator eventAggregator, 
                                                  IGlobalExecutionService globalExecutionService, 
                                                  IUserPreferences userPreferences)
            : base(eventAggregator, globalExecutionService)
        {
            UserPreferences = userPreferences;
            // Each entry pairs a label with amperes, in decades from 100 mA down to 1 nA. The NaN
            // entry selects auto range through the Range setter.
            AvailableRanges = new List<KeyValuePair<string, double>>
            {
                new KeyValuePair<string, double>("Auto range", double.NaN),
                new KeyValuePair<string, double>("100 mA", 100E-3),
                new KeyValuePair<string, double>("10 mA", 10E-3),
                new KeyValuePair<string, double>("1 mA", 1E-3),
                new KeyValuePair<string, double>("100 µA", 100E-6),
                new KeyValuePair<string, double>("10 µA", 10E-6),
                new KeyValuePair<string, double>("1 µA", 1E-6),
                new KeyValuePair<string, double>("100 nA", 100E-9),
                new KeyValuePair<string, double>("10 nA", 10E-9),
                new KeyValuePair<string, double>("1 nA", 1E-9)
            };

            // Pairs the displayed labels with the boolean value they stand for.
            AvailableOption = new List<KeyValuePair<string, bool>>
            {
                new KeyValuePair<string, bool>("Enable", true),
                new KeyValuePair<string, bool>("Disable", false),
            };
            // Listens to its own notifications so that some property changes can be relayed to
            // dependent properties.
            PropertyChanged += M81CurrentMeasureSettingsViewModel_PropertyChanged;
        }

        private void M81CurrentMeasureSettingsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The ApplyRange setter raises ToggleRangesApplyIsChecked; relaying it makes the
            // summary checkbox re-read its state.
            if (e.PropertyName == nameof(ToggleRangesApplyIsChecked))
            {
                RaisePropertyChanged(nameof(ToggleRangeAndBiasApplyIsChecked));
                return;
            }
        }

        #region Properties

        /// <summary>
        /// Gets the user preferences
        /// </summary>
        public IUserPreferences UserPreferences { get; }

        /// <summary>
        /// List for available on/off options
        /// </summary>
        public List<KeyValuePair<string, bool>> AvailableOption { get; }

        /// <inheritdoc />
        public override double Range
        {
            // Returns NaN while auto range is on, which matches the "Auto range" list entry. The
            // stored fixed range is kept but hidden.
            get => CmSettings.AutoRangeEnabled ? double.NaN : CmSettings.Range;
            set
            {
                // Example: with auto on, setting 1E-3 turns auto off, stores 1E-3 as the range,
                // validates and notifies. Setting NaN while already auto does nothing. Setting NaN
                // while manual turns auto on and leaves the old range stored.
                bool isAuto = double.IsNaN(value);
                bool stateChanged = isAuto != CmSettings.AutoRangeEnabled;
                if (stateChanged)
                    CmSettings.AutoRangeEnabled = isAuto;
                if (!isAuto)
                {
                    CmSettings.Range = value;
                    // Any fixed value counts as a change, even one equal to the stored range, so
                    // it always validates and notifies.
                    stateChanged = true;
                }
                if (stateChanged)
                {
                    // Validation runs only after both the auto flag and the range are updated.
                    CmSettings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        /// <inheritdoc />
        public override bool ApplyRange
        {
            get => CmSettings.ApplyRange;
            set
            {
                // An unchanged value skips validation and notification.
                if (CmSettings.ApplyRange != value)
                {
                    CmSettings.ApplyRange = value;
                    CmSettings.ValidateModel();
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(ToggleRangesApplyIsChecked));  // for triple checkbox
                    return;
                }
            }
        }

        public bool? ToggleRangeAndBiasApplyIsChecked
        {
            // Returns true when all three apply flags are set, false when none is set and null
            // when they differ. For example, ApplyRange true with both bias flags false gives
            // null.
            get => ApplyRange && ApplyBiasOutputEnabled && ApplyBiasVoltageAmplitude ? true
                        : !ApplyRange && !ApplyBiasOutputEnabled && !ApplyBiasVoltageAmplitude ? false
                        : (bool?)null;
            set
            {
                // Both null and false clear all three flags. Each setter raises its own
                // notifications, and ApplyRange reaches the summary through the relay handler.
                bool v = value == true;
                ApplyRange = v;
                ApplyBiasOutputEnabled = v;
                ApplyBiasVoltageAmplitude = v;
                RaisePropertyChanged();
            }
        }

        public bool ApplyBiasOutputEnabled
        {
            get => CmSettings.ApplyBiasOutputEnabled;
            set
            {
                // An equal value returns early, so validation and notifications run only on a real
                // change.
                if (CmSettings.ApplyBiasOutputEnabled == value)
                    return;

                CmSettings.ApplyBiasOutputEnabled = value;
                CmSettings.ValidateModel();
                RaisePropertyChanged();
                // Raised directly, because this flag feeds the summary getter.
                RaisePropertyChanged(nameof(ToggleRangeAndBiasApplyIsChecked));  // for triple checkbox
            }
        }

        public bool BiasOutputEnabled
        {
            get => CmSettings.BiasOutputEnabled;
            set
            {
                // Returns early on an equal value, like the other setters.
                if (CmSettings.BiasOutputEnabled == value)
                    return;

                CmSettings.BiasOutputEnabled = value;
                CmSettings.ValidateModel();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(ToggleRangeAndBiasApplyIsChecked));
            }
        }

        public bool ApplyBiasVoltageAmplitude
        {
            get => CmSettings.ApplyBiasVoltageAmplitude;
            set
            {
                // Same early return; a change also refreshes the summary checkbox below.
                if (CmSettings.ApplyBiasVoltageAmplitude == value)
                    return;

                CmSettings.ApplyBiasVoltageAmplitude = value;
                CmSettings.ValidateModel();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(ToggleRangeAndBiasApplyIsChecked));
            }
        }

        public double BiasVoltageAmplitude
        {
            get => CmSettings.BiasVoltageAmplitude;
            set
            {
                // Compared with MathHelper.AreEqual rather than ==, so a value it treats as equal
                // causes no validation or notification.
                if (MathHelper.AreEqual(CmSettings.BiasVoltageAmplitude, value))
                    return;

                CmSettings.BiasVoltageAmplitude = value;
                CmSettings.ValidateModel();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(ToggleRangeAndBiasApplyIsChecked));
            }
        }

        /// <summary>
        /// Gets the CM settings alias
        /// </summary>
        private M81CurrentMeasureSettings CmSettings => (M81CurrentMeasureSettings)Model;

        /// <summary>
        /// Gets the measure settings model
        /// </summary>
        protected override M81MeasureSettingsBase M81MeasureSettings => CmSettings;

        #endregion
    }
}
