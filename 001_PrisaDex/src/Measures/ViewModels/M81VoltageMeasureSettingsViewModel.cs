/*
 * Exposes M81 voltage-measure settings to the settings view. Each property reads and writes the
 * M81VoltageMeasureSettings behind the base Model, revalidates the model after a change and raises
 * change notifications. Range folds auto range into one value, with NaN standing for auto. The
 * output apply toggle is a tri-state summary of the base toggle and the coupling and
 * input-configuration apply flags. It is re-raised when any of those flags change, and also when
 * ApplyMode or ApplyAveragingTime notify.
 */
using PrisaDex.Measures.Validators;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using Prism.Events;
using System.Collections.Generic;
using System.ComponentModel;

namespace PrisaDex.Measures.ViewModels
{

    public class M81VoltageMeasureSettingsViewModel : M81MeasureSettingsViewModelBase
    {
        public M81VoltageMeasureSettingsViewModel(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService) : base(eventAggregator, globalExecutionService)
        {
            AvailableCouplingTypes = EnumExtensions.ToKeyValueList(typeof(CouplingType));
            AvailableInputConfigurations = EnumExtensions.ToKeyValueList(typeof(MeasurementInputConfiguration));
            // NaN is the Auto range entry, and the Range setter maps it to AutoRangeEnabled
            // instead of storing it. Other values are in volts.
            AvailableRanges = new List<KeyValuePair<string, double>>()
            {
                new KeyValuePair<string, double>("Auto range", double.NaN),
                new KeyValuePair<string, double>("10 V", 10.0),
                new KeyValuePair<string, double>("1 V", 1.0),
                new KeyValuePair<string, double>("100 mV", 0.1),
                new KeyValuePair<string, double>("10 mV", 0.01),
            };
            PropertyChanged += OnPropertyChanged;
        }

        public override double Range
        {
            // Reports NaN while auto range is on so that the Auto range entry is selected. The
            // stored Range is kept but hidden.
            get => M81VmSettings.AutoRangeEnabled ? double.NaN : M81VmSettings.Range;
            set
            {
                bool enableAutoRange = double.IsNaN(value);

                // A notification is needed if auto range toggles. For example, going from 1.0 to
                // NaN switches auto on and leaves the stored Range at 1.0.
                bool raise = enableAutoRange != M81VmSettings.AutoRangeEnabled;

                if (raise)
                    M81VmSettings.AutoRangeEnabled = enableAutoRange;

                if (!enableAutoRange)
                {
                    M81VmSettings.Range = value;
                    // A fixed value always notifies, even when it equals the stored one.
                    raise = true;
                }

                // Setting NaN while auto range is already on changes nothing and raises nothing.
                if (raise)
                {
                    M81VmSettings.ValidateModel(); // Potential Filter Optimization rule violation
                    RaisePropertyChanged(nameof(Range));
                }
            }
        }

        public override bool ApplyRange
        {
            get => M81VmSettings.ApplyRange;
            set
            {
                if (M81VmSettings.ApplyRange != value)
                {
                    M81VmSettings.ApplyRange = value;
                    M81VmSettings.ValidateModel(); // Potential Filter Optimization rule violation
                    RaisePropertyChanged(nameof(ApplyRange));
                    // ToggleRangesApplyIsChecked is raised too, so its binding re-reads after
                    // ApplyRange changes.
                    RaisePropertyChanged(nameof(ToggleRangesApplyIsChecked));
                }
            }
        }

        public override bool? ToggleOutputApplyIsChecked
        {
            // True only when the base toggle and both flags are true, and false only when all
            // three are false, otherwise null. For example, base true with coupling applied but
            // input configuration not applied gives null.
            get => base.ToggleOutputApplyIsChecked == true && ApplyCoupling && ApplyInputConfiguration
                ? true : base.ToggleOutputApplyIsChecked == false && !ApplyCoupling && !ApplyInputConfiguration
                ? (bool?)false : null;
            set
            {
                // Null counts as false, so choosing the indeterminate state clears both flags
                // before the base setter receives null.
                bool apply = value.GetValueOrDefault();
                ApplyCoupling = apply;
                ApplyInputConfiguration = apply;
                base.ToggleOutputApplyIsChecked = value;
            }
        }

        public CouplingType Coupling
        {
            get => M81VmSettings.Coupling;
            set
            {
                if (M81VmSettings.Coupling != value)
                {
                    M81VmSettings.Coupling = value;
                    M81VmSettings.ValidateModel();
                    RaisePropertyChanged(nameof(Coupling));
                }
            }
        }

        public bool ApplyCoupling
        {
            get => M81VmSettings.ApplyCoupling;
            set
            {
                if (M81VmSettings.ApplyCoupling != value)
                {
                    M81VmSettings.ApplyCoupling = value;
                    M81VmSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyCoupling));
                    RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
                }
            }
        }

        public MeasurementInputConfiguration InputConfiguration
        {
            get => M81VmSettings.InputConfiguration;
            set
            {
                if (M81VmSettings.InputConfiguration != value)
                {
                    M81VmSettings.InputConfiguration = value;
                    M81VmSettings.ValidateModel();
                    RaisePropertyChanged(nameof(InputConfiguration));
                }
            }
        }

        public bool ApplyInputConfiguration
        {
            get => M81VmSettings.ApplyInputConfiguration;
            set
            {
                if (M81VmSettings.ApplyInputConfiguration != value)
                {
                    M81VmSettings.ApplyInputConfiguration = value;
                    M81VmSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyInputConfiguration));
                    RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
                }
            }
        }

        public List<KeyValuePair<string, System.Enum>> AvailableCouplingTypes { get; }

        public List<KeyValuePair<string, System.Enum>> AvailableInputConfigurations { get; }

        /// <summary>
        /// The cast expects the base Model to hold voltage settings, and any other type throws
        /// InvalidCastException on access.
        /// </summary>
        public M81VoltageMeasureSettings M81VmSettings => (M81VoltageMeasureSettings)Model;

        /// <summary>
        /// Lets the base view model work on the shared M81 settings through the same object.
        /// </summary>
        protected override M81MeasureSettingsBase M81MeasureSettings => M81VmSettings;

        /// <summary>
        /// Re-raises the output toggle when ApplyMode or ApplyAveragingTime notify, so that its
        /// getter, which reads the base toggle, is re-read.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(ApplyMode)))
            {
                RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
            }

            if (e.PropertyName.Equals(nameof(ApplyAveragingTime)))
            {
                RaisePropertyChanged(nameof(ToggleOutputApplyIsChecked));
            }
        }
    }
}
