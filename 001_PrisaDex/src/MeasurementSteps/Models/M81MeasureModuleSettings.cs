/*
 * Holds the editable settings of one measure module: the chosen device, measure function and mode,
 * voltage and current ranges with auto-range flags, fixed-interval ranges and averaging time, plus
 * a stream mode and coordinated-timing values that decide which range fields are shown. Setters
 * raise change notifications for themselves and for derived flags such as IsDefault and the Show
 * properties, and most then call ValidateModel, so a bound view stays consistent. Only DataMember
 * properties are persisted, and OnDeserialized revalidates after a load. IsDefault,
 * SetDefaultValues, Copy and Equals share the same nine function, mode, range and averaging
 * settings, with Copy and Equals adding the stream mode and device.
 */
using System.Runtime.Serialization;
using FluentValidation.Results;
using PrisaDex.MeasurementSteps.Enums;
using PrisaDex.MeasurementSteps.Validators;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.Services;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;

namespace PrisaDex.MeasurementSteps.Models
{
    /// <summary>
    /// An empty namespace keeps the serialized element names free of a namespace prefix, so saved
    /// data depends only on the class and member names.
    /// </summary>
    [DataContract(Namespace = "")]
    public class M81MeasureModuleSettings : ModelBase
    {
        #region Public Constants

        /// <summary>
        /// Display text returned by SelectedMeasureDeviceName whenever no device is selected.
        /// </summary>
        public const string UnusedMeasureDeviceName = "[Unused]";

        /// <summary>
        /// These defaults are applied by SetDefaultValues and are the reference values that
        /// IsDefault compares against, so changing one changes both what a new instance starts with
        /// and when it counts as default.
        /// </summary>
        public const MeasureFunction DefaultMeasureFunction = MeasureFunction.Current;

        public const MeasureMode DefaultMeasureMode = MeasureMode.Dc;

        public const bool DefaultVoltageAutoRangeEnabled = true;

        public const double DefaultVoltageRange = 10.0;

        public const double DefaultFixedIntervalVoltageRange = 10.0;

        public const bool DefaultCurrentAutoRangeEnabled = true;

        public const double DefaultCurrentRange = 0.1;

        public const double DefaultFixedIntervalCurrentRange = 0.1;

        public const double DefaultAveragingTimeInNplc = 1.0;

        #endregion

        #region Private Fields

        /// <summary>
        ///   The 'validator' for M81Measure module settings.
        /// </summary>
        private M81MeasureModuleSettingsValidator validator;

        /// <summary>
        /// Backing fields for the properties below. Fields whose setters use SetProperty only
        /// notify and revalidate on a real change; the others notify on every assignment.
        /// </summary>
        private DeviceInfo selectedMeasureDevice;
        private MeasureFunction measureFunction;
        private MeasureMode measureMode;
        private double voltageRange;
        private bool voltageAutoRangeEnabled;
        private double fixedIntervalVoltageRange;
        private double currentRange;
        private bool currentAutoRangeEnabled;
        private double averagingTimeInNplc;
        private double fixedIntervalCurrentRange;
        /// <summary>
        /// The coordinated-timing values and the stream mode have no DataMember property, so they
        /// are not saved and are left out of IsDefault.
        /// </summary>
        private double coordinatedTimingMeasureAveragingTimeInNplc;

        private double coordinatedTimingSourceDwellTimeInSeconds;

        private SampleIntervalMode coordinatedTimingSampleIntervalMode;
        private SweepStreamStepMode sweepStreamStepMode;

        /// <summary>
        /// Taken once per instance from UniqueIdService when the object is constructed and returned
        /// by GetHashCode, so the hash never follows later edits to the settings.
        /// </summary>
        private readonly int hashCode = UniqueIdService.GetNextId(nameof(M81MeasureModuleSettings));


        #endregion

        #region Constructor

        /// <summary>
        /// The validator is created before SetDefaultValues because every default assignment goes
        /// through a setter that calls ValidateModel.
        /// </summary>
        public M81MeasureModuleSettings()
        {
            this.validator = new M81MeasureModuleSettingsValidator();
            this.SetDefaultValues();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Plain auto-property with no DataMember and no change notification, so it is neither
        /// saved nor copied by Copy.
        /// </summary>
        public DeviceMetadataCollection DeviceMetadata { get; set; }

        /// <summary>
        /// Also drives the derived mode flags and all four range-visibility flags, which is why it
        /// raises notifications for each of them.
        /// </summary>
        public SweepStreamStepMode SweepStreamStepMode
        {
            get => this.sweepStreamStepMode;
            set
            {
                // Assigned without a change check, so notifications and validation run even when
                // the same value is set again.
                this.sweepStreamStepMode = value;

                this.RaisePropertyChanged(nameof(this.SweepStreamStepMode));
                this.RaisePropertyChanged(nameof(this.StreamModeSelected));
                this.RaisePropertyChanged(nameof(this.SweptMeasurementSelected));
                this.RaisePropertyChanged(nameof(this.ShowCurrentRange));
                this.RaisePropertyChanged(nameof(this.ShowFixedIntervalCurrentRange));
                this.RaisePropertyChanged(nameof(this.ShowVoltageRange));
                this.RaisePropertyChanged(nameof(this.ShowFixedIntervalVoltageRange));

                this.ValidateModel();
            }
        }

        /// <summary>
        /// True for every stream mode other than SourceSweep, including SweptMeasurementStream.
        /// </summary>
        public bool StreamModeSelected => this.SweepStreamStepMode != SweepStreamStepMode.SourceSweep;

        public bool SweptMeasurementSelected => this.SweepStreamStepMode == SweepStreamStepMode.SweptMeasurementStream;

        /// <summary>
        /// Serialized but raises no change notification and is not included in Copy, Equals or
        /// IsDefault.
        /// </summary>
        [DataMember]
        public string MeasureModuleOrdinalNumber { get; set; }

        [DataMember]
        public DeviceInfo SelectedMeasureDevice
        {
            get => this.selectedMeasureDevice;
            set
            {
                // Null means no device is chosen; MeasureDeviceSelected and
                // SelectedMeasureDeviceName both derive from this value, so both are re-announced.
                this.selectedMeasureDevice = value;

                this.RaisePropertyChanged(nameof(this.SelectedMeasureDevice));
                this.RaisePropertyChanged(nameof(this.MeasureDeviceSelected));
                this.RaisePropertyChanged(nameof(this.SelectedMeasureDeviceName));

                this.ValidateModel();
            }
        }

        /// <summary>
        /// For example, with no device selected this yields "[Unused]" instead of null, so bound
        /// text always has a value.
        /// </summary>
        public string SelectedMeasureDeviceName => this.SelectedMeasureDevice?.Name ?? UnusedMeasureDeviceName;

        public bool MeasureDeviceSelected => this.SelectedMeasureDevice != null;

        [DataMember]
        public MeasureFunction MeasureFunction
        {
            get => this.measureFunction;
            set
            {
                // MeasureFunction picks between the current and voltage range flags, so all four
                // Show properties are re-announced along with IsDefault.
                this.measureFunction = value;

                this.RaisePropertyChanged(nameof(this.MeasureFunction));
                this.RaisePropertyChanged(nameof(this.IsDefault));
                this.RaisePropertyChanged(nameof(this.ShowCurrentRange));
                this.RaisePropertyChanged(nameof(this.ShowFixedIntervalCurrentRange));
                this.RaisePropertyChanged(nameof(this.ShowVoltageRange));
                this.RaisePropertyChanged(nameof(this.ShowFixedIntervalVoltageRange));

                this.ValidateModel();
            }
        }

        [DataMember]
        public MeasureMode MeasureMode
        {
            get => this.measureMode;
            set
            {
                // SetProperty returns true only when the value actually changed; IsDefault and
                // validation are refreshed just in that case.
                if (this.SetProperty(ref this.measureMode, value))
                {
                    this.RaisePropertyChanged(nameof(this.IsDefault));
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public double VoltageRange
        {
            get => this.voltageRange;
            set
            {
                if (this.SetProperty(ref this.voltageRange, value))
                {
                    this.RaisePropertyChanged(nameof(this.IsDefault));
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public double FixedIntervalVoltageRange
        {
            get => this.fixedIntervalVoltageRange;
            set
            {
                if (this.SetProperty(ref this.fixedIntervalVoltageRange, value))
                {
                    this.RaisePropertyChanged(nameof(this.IsDefault));
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public bool VoltageAutoRangeEnabled
        {
            get => this.voltageAutoRangeEnabled;
            set
            {
                if (this.SetProperty(ref this.voltageAutoRangeEnabled, value))
                {
                    this.RaisePropertyChanged(nameof(this.IsDefault));
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public double CurrentRange
        {
            get => this.currentRange;
            set
            {
                if (this.SetProperty(ref this.currentRange, value))
                {
                    this.RaisePropertyChanged(nameof(this.IsDefault));
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public double FixedIntervalCurrentRange
        {
            get => this.fixedIntervalCurrentRange;
            set
            {
                if (this.SetProperty(ref this.fixedIntervalCurrentRange, value))
                {
                    this.RaisePropertyChanged(nameof(this.IsDefault));
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public bool CurrentAutoRangeEnabled
        {
            get => this.currentAutoRangeEnabled;
            set
            {
                if (this.SetProperty(ref this.currentAutoRangeEnabled, value))
                {
                    this.RaisePropertyChanged(nameof(this.IsDefault));
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public double AveragingTimeInNplc
        {
            get => this.averagingTimeInNplc;
            set
            {
                // Unlike the range setters, this assigns without a change check, so setting the
                // same value still notifies and revalidates.
                this.averagingTimeInNplc = value;

                this.RaisePropertyChanged(nameof(this.AveragingTimeInNplc));
                this.RaisePropertyChanged(nameof(this.IsDefault));

                this.ValidateModel();
            }
        }

        /// <summary>
        /// Changes here raise only this property's notification: no validation, no IsDefault
        /// update, and the value is not serialized, copied or compared.
        /// </summary>
        public double CoordinatedTimingMeasureAveragingTimeInNplc
        {
            get => this.coordinatedTimingMeasureAveragingTimeInNplc;
            set => this.SetProperty(ref this.coordinatedTimingMeasureAveragingTimeInNplc, value);
        }

        public double CoordinatedTimingSourceDwellTimeInSeconds
        {
            get => this.coordinatedTimingSourceDwellTimeInSeconds;
            set => this.SetProperty(ref this.coordinatedTimingSourceDwellTimeInSeconds, value);
        }

        /// <summary>
        /// Together with SweptMeasurementSelected this decides whether the normal or the
        /// fixed-interval ranges are shown, so only the visibility flags are re-announced; no
        /// validation runs.
        /// </summary>
        public SampleIntervalMode CoordinatedTimingSampleIntervalMode
        {
            get => this.coordinatedTimingSampleIntervalMode;
            set
            {
                this.coordinatedTimingSampleIntervalMode = value;

                this.RaisePropertyChanged(nameof(this.CoordinatedTimingSampleIntervalMode));
                this.RaisePropertyChanged(nameof(this.ShowCurrentRange));
                this.RaisePropertyChanged(nameof(this.ShowFixedIntervalCurrentRange));
                this.RaisePropertyChanged(nameof(this.ShowVoltageRange));
                this.RaisePropertyChanged(nameof(this.ShowFixedIntervalVoltageRange));
            }
        }

        /// <summary>
        /// The fixed-interval case is swept measurement stream mode with FixedIntervalData
        /// sampling. Example: SweptMeasurementStream, FixedIntervalData and Current give
        /// ShowFixedIntervalCurrentRange true and this false; SourceSweep with the same sampling
        /// and function gives this true. With Current selected exactly one of the two current flags
        /// is true and neither voltage flag is.
        /// </summary>
        public bool ShowCurrentRange => !(this.SweptMeasurementSelected && this.CoordinatedTimingSampleIntervalMode == SampleIntervalMode.FixedIntervalData) && this.MeasureFunction == MeasureFunction.Current;

        public bool ShowFixedIntervalCurrentRange => this.SweptMeasurementSelected && this.CoordinatedTimingSampleIntervalMode == SampleIntervalMode.FixedIntervalData && this.MeasureFunction == MeasureFunction.Current;

        /// <summary>
        /// Mirrors ShowCurrentRange for the Voltage function; the two voltage flags are likewise
        /// mutually exclusive.
        /// </summary>
        public bool ShowVoltageRange => !(this.SweptMeasurementSelected && this.CoordinatedTimingSampleIntervalMode == SampleIntervalMode.FixedIntervalData) && this.MeasureFunction == MeasureFunction.Voltage;

        public bool ShowFixedIntervalVoltageRange => this.SweptMeasurementSelected && this.CoordinatedTimingSampleIntervalMode == SampleIntervalMode.FixedIntervalData && this.MeasureFunction == MeasureFunction.Voltage;
        #endregion

        #region Public Methods

        /// <summary>
        /// Doubles go through MathHelper.AreEqual rather than ==. The device, stream mode and
        /// coordinated-timing values are not considered, so a module with a device selected can
        /// still report default.
        /// </summary>
        public bool IsDefault => this.MeasureFunction == DefaultMeasureFunction
                                 && this.MeasureMode == DefaultMeasureMode
                                 && this.VoltageAutoRangeEnabled == DefaultVoltageAutoRangeEnabled
                                 && MathHelper.AreEqual(this.VoltageRange, DefaultVoltageRange)
                                 && MathHelper.AreEqual(this.FixedIntervalVoltageRange, DefaultFixedIntervalVoltageRange)
                                 && this.CurrentAutoRangeEnabled == DefaultCurrentAutoRangeEnabled
                                 && MathHelper.AreEqual(this.CurrentRange, DefaultCurrentRange)
                                 && MathHelper.AreEqual(this.FixedIntervalCurrentRange, DefaultFixedIntervalCurrentRange)
                                 && MathHelper.AreEqual(this.AveragingTimeInNplc, DefaultAveragingTimeInNplc);

        public M81MeasureModuleSettings Copy()
        {
            // The constructor first applies the defaults, then the initializer overwrites them one
            // setter at a time, each setter revalidating against a partly filled object. The
            // device is assigned as is, and the ordinal number, metadata and coordinated-timing
            // values keep their constructor state.
            var measureModuleSettings = new M81MeasureModuleSettings()
            {
                SelectedMeasureDevice = SelectedMeasureDevice,
                SweepStreamStepMode = SweepStreamStepMode,
                MeasureFunction = MeasureFunction,
                MeasureMode = MeasureMode,
                VoltageAutoRangeEnabled = VoltageAutoRangeEnabled,
                VoltageRange = VoltageRange,
                FixedIntervalVoltageRange = FixedIntervalVoltageRange,
                CurrentAutoRangeEnabled = CurrentAutoRangeEnabled,
                CurrentRange = CurrentRange,
                FixedIntervalCurrentRange = FixedIntervalCurrentRange,
                AveragingTimeInNplc = AveragingTimeInNplc,
            };
            // Runs once more after every value is in place, so the copy's validation state
            // reflects the complete set of settings.
            measureModuleSettings.ValidateModel();

            return measureModuleSettings;

        }

        /// <summary>
        /// Any non-null M81MeasureModuleSettings, including a subclass, is compared; anything else
        /// returns false. The selected device is ignored here and checked only by the typed
        /// overload.
        /// </summary>
        public override bool Equals(object other)
        {
            var otherSettings = other as M81MeasureModuleSettings;
            if (otherSettings is null)
            {
                return false;
            }

            return this.SweepStreamStepMode == otherSettings.SweepStreamStepMode
                   && this.MeasureFunction == otherSettings.MeasureFunction
                   && this.MeasureMode == otherSettings.MeasureMode
                   && this.VoltageAutoRangeEnabled == otherSettings.VoltageAutoRangeEnabled
                   && MathHelper.AreEqual(this.VoltageRange, otherSettings.VoltageRange)
                   && MathHelper.AreEqual(this.FixedIntervalVoltageRange, otherSettings.FixedIntervalVoltageRange)
                   && this.CurrentAutoRangeEnabled == otherSettings.CurrentAutoRangeEnabled
                   && MathHelper.AreEqual(this.CurrentRange, otherSettings.CurrentRange)
                   && MathHelper.AreEqual(this.FixedIntervalCurrentRange, otherSettings.FixedIntervalCurrentRange)
                   && MathHelper.AreEqual(this.AveragingTimeInNplc, otherSettings.AveragingTimeInNplc);
        }

        /// <summary>
        /// Resets the nine persisted settings through their setters, so each one notifies and
        /// revalidates; the device, stream mode and coordinated-timing values are left untouched.
        /// </summary>
        public void SetDefaultValues()
        {
            this.MeasureFunction = DefaultMeasureFunction;
            this.MeasureMode = DefaultMeasureMode;
            this.VoltageAutoRangeEnabled = DefaultVoltageAutoRangeEnabled;
            this.VoltageRange = DefaultVoltageRange;
            this.FixedIntervalVoltageRange = DefaultFixedIntervalVoltageRange;
            this.CurrentAutoRangeEnabled = DefaultCurrentAutoRangeEnabled;
            this.CurrentRange = DefaultCurrentRange;
            this.FixedIntervalCurrentRange = DefaultFixedIntervalCurrentRange;
            this.AveragingTimeInNplc = DefaultAveragingTimeInNplc;
        }

        /// <summary>
        /// Adds the device comparison to the value comparison of Equals(object): one side without a
        /// device returns false, both without a device falls through to the value comparison alone,
        /// and two devices must be equal by DeviceInfo.Equals and by value.
        /// </summary>
        public bool Equals(M81MeasureModuleSettings other)
        {
            if (other.SelectedMeasureDevice != null && this.SelectedMeasureDevice == null)
            {
                return false;
            }

            if (other.SelectedMeasureDevice == null && this.SelectedMeasureDevice != null)
            {
                return false;
            }

            if (other.SelectedMeasureDevice == null && this.SelectedMeasureDevice == null)
            {
                return this.Equals((object)other);
            }

            // Reached only when both devices are non-null, so calling Equals on
            // this.SelectedMeasureDevice cannot hit a null.
            return this.SelectedMeasureDevice.Equals(other.SelectedMeasureDevice) && this.Equals((object)other);
        }

        public override int GetHashCode()
        {
            return this.hashCode;
        }

        #endregion

        #region Protected Methods

        protected override ValidationResult Validate()
        {
            // Errors is cleared before the validator runs so entries from an earlier validation do
            // not remain next to the new result.
            this.Errors.Clear();

            // DataContract deserialization skips constructors, so on a loaded instance the
            // validator is created here on first use.
            return (this.validator ??= new M81MeasureModuleSettingsValidator()).Validate(this);
        }

        #endregion

        #region Private Methods

        /// <summary>
        ///   Handler that's fired on deserialization.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // DataContract deserialization sets each DataMember through its setter, so earlier
            // validations saw a half-loaded object; this runs once all members are set. Members
            // absent from the data keep their type defaults because neither the constructor nor
            // SetDefaultValues runs on load.
            this.ValidateModel();
        }

        #endregion
    }
}
