/*
 * Presents an M81 measure module's settings for editing and keeps the option lists in step with
 * the chosen device and the step mode. The constructor builds the function, mode, voltage-range
 * and current-range lists in that order. Building functions can already change the model's
 * function, and building voltage ranges can force 10 V. After construction, a device change
 * rebuilds the voltage lists through the SelectedMeasureDevice setter and the function list
 * through the model's change notification. Range proxies map double.NaN to the model's auto-range
 * flags, and most setters call ValidateModel before raising their notification.
 */
using System.Collections.Generic;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using MCSPlatformCommon.Models;
using PrisaDex.Measures;
using PrisaDex.MeasurementSteps.Enums;
using PrisaDex.MeasurementSteps.Models;
using PrisaDex.MCSPlatform.Sequence;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.ViewModels;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.MeasurementSteps.ViewModels
{
    /// <summary>
    /// VM representing a M81 VSource Measure
    /// </summary>
    /// <seealso cref="PrisaDex.MLInfrastructure.ViewModels.ModelBaseViewModel{PrisaDex.MeasurementSteps.Models.M81MeasureModuleSettings}" />
    public class M81MeasureModuleSettingsViewModel : ModelBaseViewModel<M81MeasureModuleSettings>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="M81MeasureModuleSettingsViewModel"/> class.
        /// </summary>
        public M81MeasureModuleSettingsViewModel(M81MeasureModuleSettings model)
        {
            Model = model;
            Utilities.AddWeakPropertyChangedHandler(Model, Model_PropertyChanged);

            BuildAvailableMeasureFunctions();
            BuildAvailableMeasureModes();
            BuildAvailableVoltageRanges();
            BuildAvailableCurrentRanges();
        }
        #region Properties

        /// <summary>
        /// Setting a device rebuilds only the voltage lists; the function list is rebuilt in
        /// Model_PropertyChanged when the model reports the same change.
        /// </summary>
        public DeviceInfo SelectedMeasureDevice
        {
            get { return Model.SelectedMeasureDevice; }
            set
            {
                Model.SelectedMeasureDevice = value;
                BuildAvailableVoltageRanges();
                RaisePropertyChanged(nameof(SelectedMeasureDevice));
            }
        }

        public Type MeasureDeviceFilterType
        {
            get { return typeof(IM81MeasureDriverBase); }
        }

        #region Available collections
        /// <summary>
        /// Labels paired with boxed MeasureFunction values; the list is replaced, not edited, on
        /// each rebuild.
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableMeasureFunctions { get; private set; }

        /// <summary>
        /// Built once in the constructor from the model's SweepStreamStepMode, with no change
        /// notification.
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableMeasureModes { get; private set; }

        /// <summary>
        /// Both voltage collections are replaced on every device change; only this one carries the
        /// NaN Auto entry, except on the BNC adapter.
        /// </summary>
        public ObservableCollection<KeyValuePair<string, double>> AvailableVoltageRanges { get; private set; }

        public ObservableCollection<KeyValuePair<string, double>> AvailableFixedIntervalVoltageRanges { get; private set; }
        
        /// <summary>
        /// Fixed lists that do not depend on the device; only this one starts with an Auto entry.
        /// </summary>
        public List<KeyValuePair<string, double>> AvailableCurrentRanges { get; private set; }
        
        public List<KeyValuePair<string, double>> AvailableFixedIntervalCurrentRanges { get; private set; }

        #endregion Available collections

        #region Model Proxies

        /// <summary>
        /// Gets or sets the measure function.
        /// </summary>
        /// <value>The measure function.</value>
        public MeasureFunction SelectedMeasureFunction
        {
            get { return Model.MeasureFunction; }
            set
            {
                Model.MeasureFunction = value;
                Model.ValidateModel();
                RaisePropertyChanged(nameof(SelectedMeasureFunction));
            }
        }

        public MeasureMode SelectedMeasureMode
        {
            get { return Model.MeasureMode; }
            set
            {
                Model.MeasureMode = value;
                Model.ValidateModel();
                RaisePropertyChanged(nameof(SelectedMeasureMode));
            }
        }

        public double SelectedCurrentRange
        {
            get
            {
                if (Model.CurrentAutoRangeEnabled)
                    return double.NaN;

                return Model.CurrentRange;
            }
            // NaN means auto range. For example, choosing NaN while auto is off sets the flag and
            // keeps CurrentRange, and choosing 0.001 while auto is on clears the flag and stores
            // 0.001. Choosing NaN when auto is already on changes nothing, so it neither validates
            // nor notifies.
            set
            {
                var autoRange = double.IsNaN(value);
                bool isValidated = false;
                if (autoRange != Model.CurrentAutoRangeEnabled)
                {
                    Model.CurrentAutoRangeEnabled = autoRange;
                    isValidated = true;
                }

                if(autoRange == false)
                {
                    Model.CurrentRange = value;
                    isValidated = true;
                }

                if (isValidated)
                {
                    Model.ValidateModel();
                    RaisePropertyChanged(nameof(SelectedCurrentRange));
                }
            }
        }
        public double SelectedFixedIntervalCurrentRange
        {
            // No auto-range mapping here, so the value is stored as given; the fixed-interval
            // lists offer no NaN entry.
            get => Model.FixedIntervalCurrentRange;
            set
            {
                Model.FixedIntervalCurrentRange = value;
                Model.ValidateModel();
                RaisePropertyChanged(nameof(SelectedFixedIntervalCurrentRange));
            }
        }

        public double SelectedVoltageRange
        {
            get
            {
                if (Model.VoltageAutoRangeEnabled)
                    return double.NaN;

                return Model.VoltageRange;
            }
            // Same NaN-to-auto mapping as SelectedCurrentRange, applied to the voltage flag and
            // range.
            set
            {
                var autoRange = double.IsNaN(value);
                bool isValidated = false;
                if (autoRange != Model.VoltageAutoRangeEnabled)
                {
                    Model.VoltageAutoRangeEnabled = autoRange;
                    isValidated = true;
                }

                if (autoRange == false)
                {
                    Model.VoltageRange = value;
                    isValidated = true;
                }

                if (isValidated)
                {
                    Model.ValidateModel();
                    RaisePropertyChanged(nameof(SelectedVoltageRange));
                }
            }
        }

        public double SelectedFixedIntervalVoltageRange
        {
            get => Model.FixedIntervalVoltageRange;
            set
            {
                Model.FixedIntervalVoltageRange = value;
                Model.ValidateModel();
                RaisePropertyChanged(nameof(SelectedFixedIntervalVoltageRange));
            }
        }

        public double AveragingTimeInNplc
        {
            get
            {
                return Model.AveragingTimeInNplc;
            }
            set
            {
                Model.AveragingTimeInNplc = value;
                Model.ValidateModel();
                RaisePropertyChanged(nameof(AveragingTimeInNplc));
            }
        }
        #endregion Model Proxies
        #endregion Properties

        /// <summary>
        /// Null when no device is selected or its driver does not implement IMeter.
        /// </summary>
        private IMeter MeasureDevice => Model?.SelectedMeasureDevice?.Device as IMeter;

        private void BuildAvailableMeasureFunctions()
        {
            AvailableMeasureFunctions = new List<KeyValuePair<string, Enum>>();

            var currentOnly = new KeyValuePair<string, Enum>("Current", MeasureFunction.Current);
            var voltageOnly = new KeyValuePair<string, Enum>("Voltage", MeasureFunction.Voltage);

            var measureDevice = MeasureDevice;

            // With no meter, both functions are offered and the model's function is left
            // untouched.
            if (measureDevice == null)
            {
                AvailableMeasureFunctions.Add(currentOnly);
                AvailableMeasureFunctions.Add(voltageOnly);
                RaisePropertyChanged(nameof(AvailableMeasureFunctions));
                return;
            }

            if (measureDevice.SupportsCurrentMeasurements)
            {
                AvailableMeasureFunctions.Add(new KeyValuePair<string, Enum>("Current", MeasureFunction.Current));
            }

            if (measureDevice.SupportsVoltageMeasurements)
            {
                AvailableMeasureFunctions.Add(new KeyValuePair<string, Enum>("Voltage", MeasureFunction.Voltage));
            }

            RaisePropertyChanged(nameof(AvailableMeasureFunctions));

            // KeyValuePair equality compares key and boxed enum value, so IndexOf finds a matching
            // entry even though the list holds separate instances.
            var defaultMeasureFunction = Model.MeasureFunction == MeasureFunction.Current ? currentOnly : voltageOnly;

            var defaultIndex = AvailableMeasureFunctions.IndexOf(defaultMeasureFunction);
            // Keeps the model's function if the device supports it, otherwise takes the first one
            // offered; for example, Current on a voltage-only device becomes Voltage, which also
            // validates the model.
            SelectedMeasureFunction = defaultIndex > -1 ? (MeasureFunction)AvailableMeasureFunctions[defaultIndex].Value : (MeasureFunction)AvailableMeasureFunctions.First().Value;
        }

        private void BuildAvailableMeasureModes()
        {
            // Stream and source-sweep modes allow DC, AC and LIA, and a swept measurement stream
            // allows DC only.
            switch (Model.SweepStreamStepMode)
            {
                case SweepStreamStepMode.MeasurementStream:
                case SweepStreamStepMode.SourceSweep:
                    AvailableMeasureModes = new List<KeyValuePair<string, Enum>>()
                    {
                        new KeyValuePair<string, Enum>("DC", MeasureMode.Dc),
                        new KeyValuePair<string, Enum>("AC", MeasureMode.Ac),
                        new KeyValuePair<string, Enum>("LIA", MeasureMode.Lia)
                    };
                    break;

                case SweepStreamStepMode.SweptMeasurementStream:
                    AvailableMeasureModes = new List<KeyValuePair<string, Enum>>()
                    {
                        new KeyValuePair<string, Enum>("DC", MeasureMode.Dc),
                    };
                    break;
                default:
                    // Any other step mode throws; since this runs in the constructor, the view
                    // model is not created.
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void BuildAvailableCurrentRanges()
        {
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

            // Same ranges as the auto list from 100 mA down to 1 nA, without the Auto entry.
            AvailableFixedIntervalCurrentRanges = new List<KeyValuePair<string, double>>()
            {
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
        }

        private void BuildAvailableVoltageRanges()
        {
            // if it IS the BNC Adapter
            if (SelectedMeasureDevice?.Device is M81BncAdapterVoltageMeasureDriver)
            {
                AvailableVoltageRanges = new ObservableCollection<KeyValuePair<string, double>>()
                {
                    new KeyValuePair<string, double>("10 V", 10.0),
                };

                AvailableFixedIntervalVoltageRanges = new ObservableCollection<KeyValuePair<string, double>>()
                {
                    new KeyValuePair<string, double>("10 V", 10.0),
                };

                // Setting 10 V through the proxies turns voltage auto-range off, stores 10 V in
                // both ranges and validates the model, so an earlier Auto choice does not remain
                // on this adapter.
                SelectedVoltageRange = 10.0;
                SelectedFixedIntervalVoltageRange = 10.0;
            }
            else // if it is NOT the BNC Adapter
            {
                // All other devices get Auto plus 10 V down to 10 mV, and the selected ranges are
                // left as they are.
                AvailableVoltageRanges = new ObservableCollection<KeyValuePair<string, double>>()
                {
                    new KeyValuePair<string, double>("Auto range", double.NaN),
                    new KeyValuePair<string, double>("10 V", 10.0),
                    new KeyValuePair<string, double>("1 V", 1.0),
                    new KeyValuePair<string, double>("100 mV", 0.1),
                    new KeyValuePair<string, double>("10 mV", 0.01),
                };

                AvailableFixedIntervalVoltageRanges = new ObservableCollection<KeyValuePair<string, double>>()
                {
                    new KeyValuePair<string, double>("10 V", 10.0),
                    new KeyValuePair<string, double>("1 V", 1.0),
                    new KeyValuePair<string, double>("100 mV", 0.1),
                    new KeyValuePair<string, double>("10 mV", 0.01),
                };
            }
            // Notifications are needed because both collections are new instances, not refilled
            // ones.
            RaisePropertyChanged(nameof(AvailableVoltageRanges));
            RaisePropertyChanged(nameof(AvailableFixedIntervalVoltageRanges));
        }

        #region Events

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Uses this class's property name, which only works because the model's property has
            // the same name.
            if (e.PropertyName.Equals(nameof(SelectedMeasureDevice)))
            {
                BuildAvailableMeasureFunctions();
            }
        }
        #endregion
    }
}
