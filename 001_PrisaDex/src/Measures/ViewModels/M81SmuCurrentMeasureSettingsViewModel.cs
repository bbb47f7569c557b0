/*
 * Exposes the current-measure range settings of a source-measure unit for editing, reading and
 * writing them through the model cast to M81SourceMeasureUnitSettings and revalidating that model
 * after each effective change. Range folds the auto-range flag and the fixed range value into one
 * double, with NaN standing for auto range. ApplyRange and the nullable
 * ToggleRangeAndBiasApplyIsChecked both mirror the model's apply flag. The view model listens to
 * its own PropertyChanged so that the notification raised by ApplyRange also reaches the nullable
 * toggle.
 */
using System.Collections.Generic;
using System.ComponentModel;

using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.Sources;

using MCSPlatformCommon.Interfaces;

using Prism.Events;

namespace PrisaDex.Measures.ViewModels
{
    public class M81SmuCurrentMeasureSettingsViewModel : M81MeasureSettingsViewModelBase
    {
        public M81SmuCurrentMeasureSettingsViewModel(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService, IUserPreferences userPreferences) : base(eventAggregator, globalExecutionService)
        {
            UserPreferences = userPreferences;
            // Each label is paired with its range in amperes, for example "1 mA" with 0.001. The
            // NaN entry is the value the Range getter returns while auto range is on, so a
            // selector bound to Range can match it.
            AvailableRanges = new List<KeyValuePair<string, double>>()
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
                new KeyValuePair<string, double>("1 nA", 0.000000001),
            };

            // Self-subscription: the ApplyRange setter raises "ToggleRangesApplyIsChecked", and
            // the handler below turns that into a notification for
            // ToggleRangeAndBiasApplyIsChecked.
            PropertyChanged += M81CurrentMeasureSettingsViewModel_PropertyChanged;
        }

        public IUserPreferences UserPreferences { get; }

        /// <summary>
        /// Getter returns NaN whenever auto range is enabled, whatever CurrentMeasureRange holds.
        /// </summary>
        public override double Range
        {
            get
            {
                if (M81SmuSettings.CurrentMeasureAutoRangeEnabled)
                    return double.NaN;
                return M81SmuSettings.CurrentMeasureRange;
            }
            set
            {
                // NaN turns auto range on and leaves the stored fixed range as it was. Any other
                // value turns auto range off and stores the value, and it counts as a change even
                // when equal. Example: with auto range on, setting 0.001 clears the flag, stores
                // 0.001, validates and raises once.
                var autoRange = double.IsNaN(value);
                var changed = autoRange != M81SmuSettings.CurrentMeasureAutoRangeEnabled;
                if (changed)
                    M81SmuSettings.CurrentMeasureAutoRangeEnabled = autoRange;

                if (!autoRange)
                {
                    M81SmuSettings.CurrentMeasureRange = value;
                    changed = true;
                }

                if (changed)
                {
                    M81SmuSettings.ValidateModel();
                    RaisePropertyChanged();
                }
            }
        }
        public override bool ApplyRange
        {
            get => M81SmuSettings.ApplyCurrentMeasureRange;
            set
            {
                if (M81SmuSettings.ApplyCurrentMeasureRange != value)
                {
                    M81SmuSettings.ApplyCurrentMeasureRange = value;
                    M81SmuSettings.ValidateModel();
                    RaisePropertyChanged("ApplyRange");
                    RaisePropertyChanged("ToggleRangesApplyIsChecked");
                }
            }
        }
        /// <summary>
        /// Nullable for a three-state check box. A null value becomes false through
        /// GetValueOrDefault, so it clears the apply flag.
        /// </summary>
        public bool? ToggleRangeAndBiasApplyIsChecked
        {
            get => ApplyRange;
            set
            {
                var applyRange = value.GetValueOrDefault();
                ApplyRange = applyRange;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Direct cast, so a Model of any other type throws InvalidCastException; a null Model
        /// yields null here.
        /// </summary>
        public M81SourceMeasureUnitSettings M81SmuSettings => (M81SourceMeasureUnitSettings)Model;
        protected override M81MeasureSettingsBase M81MeasureSettings => M81SmuSettings.GeneralMeasureSettings;

        protected override void HandleSetModel()
        {
            base.HandleSetModel();
            // The handler is removed and then re-added, so repeated calls do not register it twice
            // on the same model.
            if (Model != null)
                Utilities.RemoveWeakPropertyChangedHandler((INotifyPropertyChanged)Model, Model_PropertyChanged);

            RaisePropertyChanged("HasErrors");
            RaisePropertyChanged("DisplayErrors");
            SetTabErrorState();

            Utilities.AddWeakPropertyChangedHandler((INotifyPropertyChanged)Model, Model_PropertyChanged);
        }

        private void M81CurrentMeasureSettingsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ToggleRangesApplyIsChecked")
                RaisePropertyChanged("ToggleRangeAndBiasApplyIsChecked");
        }
    }
}
