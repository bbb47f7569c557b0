/*
 * Edits the range settings of an M81 BNC measure module and uses NaN to stand for auto range.
 */
using Prism.Events;

using MCSPlatformCommon.Interfaces;

namespace PrisaDex.Measures.ViewModels
{
    public class M81BncMeasureSettingsViewModel : M81MeasureSettingsViewModelBase
    {
        public M81BncMeasureSettingsViewModel(
            IEventAggregator eventAggregator,
            IGlobalExecutionService globalExecutionService)
            : base(eventAggregator, globalExecutionService)
        {
        }

        /// <summary>
        /// NaN works in both directions: the getter returns NaN while auto range is on, and setting
        /// NaN turns auto range on without changing the stored Range.
        /// </summary>
        public override double Range
        {
            get
            {
                if (M81MeasureSettings.AutoRangeEnabled)
                {
                    return double.NaN;
                }
                else
                {
                    return M81MeasureSettings.Range;
                }
            }
            set
            {
                bool enableAutoRange = double.IsNaN(value);

                // Wait until here to notify PropertyChanged
                bool triggerPropChange = enableAutoRange != M81MeasureSettings.AutoRangeEnabled;

                // With auto range off, setting NaN turns it on and raises one notification. With
                // auto range on, setting 5 turns it off, stores 5 and raises. Setting NaN while
                // auto range is already on does nothing, and any number always validates and
                // raises.
                if (triggerPropChange)
                {
                    M81MeasureSettings.AutoRangeEnabled = enableAutoRange;
                }

                if (!enableAutoRange)
                {
                    M81MeasureSettings.Range = value;
                    triggerPropChange = true;
                }

                if (triggerPropChange)
                {
                    M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(Range));
                }
            }
        }

        public override bool ApplyRange
        {
            get { return M81MeasureSettings.ApplyRange; }
            set
            {
                // Setting the same value again is ignored. A change revalidates the model and also
                // notifies ToggleRangesApplyIsChecked so its bindings refresh.
                if (M81MeasureSettings.ApplyRange != value)
                {
                    M81MeasureSettings.ApplyRange = value;
                    M81MeasureSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyRange));
                    RaisePropertyChanged(nameof(ToggleRangesApplyIsChecked));
                }
            }
        }

        protected override M81MeasureSettingsBase M81MeasureSettings
        {
            get { return (M81MeasureSettingsBase)Model; }
        }
    }
}
