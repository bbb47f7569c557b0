/*
 * Edits the voltage-measure settings of an M81 source measure unit. It supplies range choices in
 * volts with NaN for auto range, enum-based coupling and input-configuration lists, and the sense
 * mode with its apply flag. Range and its apply flag map onto the voltage-measure fields of
 * M81SourceMeasureUnitSettings, while the base's general measure settings come from its
 * GeneralMeasureSettings. ToggleRangesApplyIsChecked extends the base tri-state with the
 * sense-mode apply flag. HandleSetModel re-attaches the model handler and refreshes error state
 * when the model is replaced.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Prism.Events;
using PrisaDex.MLInfrastructure;
using PrisaDex.Sources;
using MCSPlatformCommon.Interfaces;

namespace PrisaDex.Measures.ViewModels
{
    /// <summary>
    /// View model for voltage measure settings
    /// </summary>
    public class M81SmuVoltageMeasureSettingsViewModel : M81MeasureSettingsViewModelBase
    {
        public M81SmuVoltageMeasureSettingsViewModel(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService)
            : base(eventAggregator, globalExecutionService)
        {
            // SMU custom list for combo boxes
            AvailableCouplingTypes = typeof(CouplingType).ToKeyValueList();
            // Both lists are built from enum types through the ToKeyValueList extension.
            AvailableInputConfigurations = typeof(MeasurementInputConfiguration).ToKeyValueList();
            // Voltage ranges in volts, in decades from 10 V down to 10 mV. The NaN entry selects
            // auto range.
            AvailableRanges = new List<KeyValuePair<string, double>>
            {
                new KeyValuePair<string, double>("Auto range", double.NaN),
                new KeyValuePair<string, double>("10 V", 10),
                new KeyValuePair<string, double>("1 V", 1),
                new KeyValuePair<string, double>("100 mV", 100E-3),
                new KeyValuePair<string, double>("10 mV", 10E-3)
            };
            // Relays changes of ApplyMode and ApplyAveragingTime to the output toggle.
            PropertyChanged += OnPropertyChanged;
        }

        public override bool? ToggleRangesApplyIsChecked
        {
            // Returns true only when the base state is true and sense-mode apply is set, and false
            // only when the base is false and it is clear. Any other mix, including a base of
            // null, gives null.
            get => base.ToggleRangesApplyIsChecked == true && ApplyVoltageMeasureSenseMode ? true
                : base.ToggleRangesApplyIsChecked == false && !ApplyVoltageMeasureSenseMode ? false
                : (bool?)null;
            set
            {
                // Both null and false become false, so the base flags and the sense-mode apply
                // flag are cleared together.
                bool? v = value == true;
                base.ToggleRangesApplyIsChecked = v;
                ApplyVoltageMeasureSenseMode = value == true;
                RaisePropertyChanged();
            }
        }

        public override double Range
        {
            // Same NaN-means-auto scheme as the list, backed by the voltage-measure range fields.
            get => M81SmuSettings.VoltageMeasureAutoRangeEnabled ? double.NaN : M81SmuSettings.VoltageMeasureRange;
            set
            {
                // Turning auto on keeps the stored range. Any fixed value, even an unchanged one,
                // validates and notifies.
                bool isAuto = double.IsNaN(value);
                bool stateChanged = isAuto != M81SmuSettings.VoltageMeasureAutoRangeEnabled;
                if (stateChanged)
                {
                    M81SmuSettings.VoltageMeasureAutoRangeEnabled = isAuto;
                }
                if (!isAuto)
                {
                    M81SmuSettings.VoltageMeasureRange = value;
                    stateChanged = true;
                }
                if (stateChanged)
                {
                    M81SmuSettings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }

        public override bool ApplyRange
        {
            get => M81SmuSettings.ApplyVoltageMeasureRange;
            set
            {
                if (M81SmuSettings.ApplyVoltageMeasureRange != value)
                {
                    M81SmuSettings.ApplyVoltageMeasureRange = value;
                    M81SmuSettings.ValidateModel();
                    RaisePropertyChanged();
                    // Refreshes the tri-state getter above, which reads ApplyRange through the
                    // base state.
                    RaisePropertyChanged("ToggleRangesApplyIsChecked");  // for triple checkbox
                }
            }
        }

        public VoltageSenseMode VoltageMeasureSenseMode
        {
            get => M81SmuSettings.VoltageMeasureSenseMode;
            set
            {
                // An unchanged sense mode raises nothing.
                if (M81SmuSettings.VoltageMeasureSenseMode != value)
                {
                    M81SmuSettings.VoltageMeasureSenseMode = value;
                    RaisePropertyChanged();
                }
            }
        }

        public bool ApplyVoltageMeasureSenseMode
        {
            get => M81SmuSettings.ApplyVoltageMeasureSenseMode;
            set
            {
                // The change also notifies ToggleRangesApplyIsChecked, because this flag is one of
                // its inputs.
                if (M81SmuSettings.ApplyVoltageMeasureSenseMode != value)
                {
                    M81SmuSettings.ApplyVoltageMeasureSenseMode = value;
                    RaisePropertyChanged();
                    RaisePropertyChanged("ToggleRangesApplyIsChecked");  // for triple checkbox
                }
            }
        }

        /// <summary>
        /// List for coupling types
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableCouplingTypes { get; }

        /// <summary>
        /// List for input configurations
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableInputConfigurations { get; }

        /// <summary>
        /// Alias for M81SourceMeasureUnitSettings model
        /// </summary>
        public M81SourceMeasureUnitSettings M81SmuSettings => (M81SourceMeasureUnitSettings)Model;

        /// <summary>
        /// M81 measure settings alias
        /// </summary>
        protected override M81MeasureSettingsBase M81MeasureSettings => M81SmuSettings.GeneralMeasureSettings;

        /// <summary>
        /// Handle model changed
        /// </summary>
        protected override void HandleSetModel()
        {
            // The base does its own model switching first.
            base.HandleSetModel();

            // update property changed handler
            if (Model != null)
                Model.RemoveWeakPropertyChangedHandler(Model_PropertyChanged);
            // Error state is re-queried and the tab error indicator recomputed, so the view
            // reflects the validation of the newly set model.
            RaisePropertyChanged(nameof(HasErrors));
            RaisePropertyChanged(nameof(DisplayErrors));
            SetTabErrorState();
            // Removal just above comes first, so repeated calls on the same model don't stack a
            // second handler.
            Model.AddWeakPropertyChangedHandler(Model_PropertyChanged);
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Property names are compared as strings. A null PropertyName fails both checks
            // through the ?. and == true pattern.
            if (e.PropertyName?.Equals("ApplyMode") == true)  // to reflect update on toggle button
                RaisePropertyChanged("ToggleOutputApplyIsChecked");
            if (e.PropertyName?.Equals("ApplyAveragingTime") == true)  // to reflect update on toggle button
                RaisePropertyChanged("ToggleOutputApplyIsChecked");
        }
    }
}
