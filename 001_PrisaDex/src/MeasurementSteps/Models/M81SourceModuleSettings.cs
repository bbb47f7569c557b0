using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MCSPlatformCommon;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Enums;
using MCSPlatformCommon.Models;
using FluentValidation.Results;
using PrisaDex.MeasurementSteps.Enums;
using PrisaDex.MeasurementSteps.Validators;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.Services;

namespace PrisaDex.MeasurementSteps.Models
{
    /// <summary>
    ///     A serializable data structure for storing M81 source module settings.
    /// </summary>
    [DataContract(Namespace = "")]
    public class M81SourceModuleSettings : ModelBase
    {
        /// <summary>
        ///     Name of the unused source device.
        /// </summary>
        public const string UnusedSourceDeviceName = "[Unused]";

        /// <summary>
        ///     The default value for the number of points in a sweep. (10)
        /// </summary>
        public const int DefaultSweepPoints = 10;

        /// <summary>
        ///     The default value for the spacing between points in a sweep. (Linear)
        /// </summary>
        public const SourceSweepSpacing DefaultSweepSpacing = SourceSweepSpacing.Linear;

        /// <summary>
        ///     The default value for the source mode used when sweeping. (Voltage)
        /// </summary>
        public const SourceMode DefaultSweepSourceMode = SourceMode.Voltage;

        /// <summary>
        ///     The default value for the sweep mode. (Fixed)
        /// </summary>
        public const SweepMode DefaultSweepMode = SweepMode.Fixed;

        /// <summary>
        ///     The default value for the voltage source amplitude. (1.0V)
        /// </summary>
        public const double DefaultVoltageAmplitude = 1.0;

        /// <summary>
        ///     The default value for the voltage sweep start value. (1.0V)
        /// </summary>
        public const double DefaultVoltageSweepStart = 1.0;

        /// <summary>
        ///     The default value for the voltage sweep end value. (10.0V)
        /// </summary>
        public const double DefaultVoltageSweepEnd = 10.0;

        /// <summary>
        ///     The default value for auto voltage range enable. (true)
        /// </summary>
        public const bool DefaultVoltageAutoRangeEnabled = true;

        /// <summary>
        ///     The default voltage range. (10.0V)
        /// </summary>
        public const double DefaultVoltageRange = 10.0;

        /// <summary>
        ///     The default fixed interval voltage range. (10.0V)
        /// </summary>
        public const double DefaultFixedIntervalVoltageRange = 10.0;

        /// <summary>
        ///     The default value for the current source amplitude. (0.1mA)
        /// </summary>
        public const double DefaultCurrentAmplitude = 0.1;

        /// <summary>
        ///     The default value for the current sweep start value. (0.01mA)
        /// </summary>
        public const double DefaultCurrentSweepStart = 0.01;

        /// <summary>
        ///     The default value for the current sweep end value. (0.1mA)
        /// </summary>
        public const double DefaultCurrentSweepEnd = 0.1;

        /// <summary>
        ///     The default value for auto current range enable. (true)
        /// </summary>
        public const bool DefaultCurrentAutoRangeEnabled = true;

        /// <summary>
        ///     The default current range. (0.1mA)
        /// </summary>
        public const double DefaultCurrentRange = 0.1;

        /// <summary>
        ///     The default fixed interval current range. (0.1mA)
        /// </summary>
        public const double DefaultFixedIntervalCurrentRange = 0.1;

        /// <summary>
        ///     The default sweep initial delay. (0.1s)
        /// </summary>
        public const double DefaultSweepInitialDelayInSeconds = 0.1;

        /// <summary>
        ///     The default sweep user blanking delay. (0.1s)
        /// </summary>
        public const double DefaultSweepUserBlankingDelayInSeconds = 0.1;

        /// <summary>
        ///     The default sweep source dwell time. (0.1s)
        /// </summary>
        public const double DefaultSweepSourceDwellTimeInSeconds = 0.1;

        /// <summary>
        ///     The default sweep total time. (1 s)
        /// </summary>
        public const double DefaultSweepTotalTimeInSeconds = 1.0;

        /// <summary>
        ///     The default sweep round trip property. (false)
        /// </summary>
        public const bool DefaultSweepRoundTrip = false;

        private M81SourceModuleSettingsValidator validator;
        private DeviceInfo selectedSweepDevice;
        private SourceMode sourceMode;
        private SweepMode sweepMode;
        private double voltageAmplitude;
        private double voltageSweepStart;
        private double voltageSweepEnd;
        private double voltageRange;
        private bool voltageAutoRangeEnabled;
        private double fixedIntervalVoltageRange;
        private double currentAmplitude;
        private double currentSweepStart;
        private double currentSweepEnd;
        private double currentRange;
        private bool currentAutoRangeEnabled;
        private double fixedIntervalCurrentRange;
        private int sweepPoints;
        private double sweepInitialDelayInSeconds;
        private double sweepUserBlankingDelayInSeconds;
        private double sweepSourceDwellTimeInSeconds;
        private double sweepTotalTimeInSeconds;
        private bool sweepRoundTrip;
        private SourceSweepSpacing sweepSpacing;
        private double coordinatedTimingSweepInitialDelayInSeconds;
        private double coordinatedTimingSweepUserBlankingDelayInSeconds;
        private int coordinatedTimingNumberOfPointsPerStep;
        private double coordinatedTimingSweepSourceDwellTimeInSeconds;
        private double coordinatedTimingSweepTotalTimeInSeconds;
        private SampleIntervalMode coordinatedTimingSampleIntervalMode;
        private double sweepStepSize;
        private SweepStreamStepMode sweepStreamStepMode;

        /// <summary>
        /// The hash is a per-instance id fixed at construction, not derived from the settings. Two
        /// instances that compare equal still hash differently, so lookups by an equal but
        /// different instance will not find an entry.
        /// </summary>
        private readonly int hashCode = UniqueIdService.GetNextId("M81SourceModuleSettings");

        /// <summary>
        /// Initializes a new instance of the <see cref="M81SourceModuleSettings" /> class.
        /// </summary>
        public M81SourceModuleSettings()
        {
            // The validator must exist before SetDefaultValues, because each setter invoked there
            // validates the model.
            validator = new M81SourceModuleSettingsValidator();
            SetDefaultValues();
        }

        /// <summary>
        ///     The device metadata.
        /// </summary>
        public DeviceMetadataCollection DeviceMetadata { get; set; }

        /// <summary>
        ///     The sweep stream step mode.
        /// </summary>
        public SweepStreamStepMode SweepStreamStepMode
        {
            get => sweepStreamStepMode;
            set
            {
                // The sweep and range visibility flags derive from this value, so each is notified
                // on every assignment.
                sweepStreamStepMode = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(SweepModeSelected));
                RaisePropertyChanged(nameof(SweptMeasurementSelected));
                RaisePropertyChanged(nameof(ShowCurrentRange));
                RaisePropertyChanged(nameof(ShowFixedIntervalCurrentRange));
                RaisePropertyChanged(nameof(ShowVoltageRange));
                RaisePropertyChanged(nameof(ShowFixedIntervalVoltageRange));
                ValidateModel();
            }
        }

        /// <summary>
        ///     Indicates that the user selected sweep operation mode
        /// </summary>
        public bool SweepModeSelected => SweepStreamStepMode != SweepStreamStepMode.MeasurementStream;

        /// <summary>
        ///     Indicates that the user selected Swept Measurement operation mode
        /// </summary>
        public bool SweptMeasurementSelected => SweepStreamStepMode == SweepStreamStepMode.SweptMeasurementStream;

        /// <summary>
        ///     Source module ordinal number.
        /// </summary>
        [DataMember]
        public string SourceModuleOrdinalNumber { get; set; }

        /// <summary>
        /// DeviceInfo object corresponding to the selected external module.
        /// </summary>
        [DataMember]
        public DeviceInfo SelectedSweepDevice
        {
            get => selectedSweepDevice;
            set
            {
                selectedSweepDevice = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(SweepDeviceSelected));
                RaisePropertyChanged(nameof(SelectedSweepDeviceName));
                ValidateModel();
            }
        }

        /// <summary>
        /// Property that returns the device name for the currently selected source module (or <see cref="M81SourceModuleSettings.UnusedSourceDeviceName"/> if none is used)
        /// </summary>
        public string SelectedSweepDeviceName => SelectedSweepDevice?.Name ?? UnusedSourceDeviceName;

        /// <summary>
        /// Indicates if a source module has been selected or not
        /// </summary>
        public bool SweepDeviceSelected => SelectedSweepDevice?.Device != null;

        /// <summary>
        ///     Specifies the M81 source mode.
        /// </summary>
        [DataMember]
        public SourceMode SourceMode
        {
            get => sourceMode;
            set
            {
                // No equality check here: assigning the same mode still refreshes the step size,
                // which is needed because the step depends on which start and end pair this mode
                // selects.
                sourceMode = value; 
                // Recalculated before notifications so bindings read the step size for the new
                // mode.
                UpdateSweepStepSize();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(IsDefault));
                RaisePropertyChanged(nameof(ShowCurrentRange));
                RaisePropertyChanged(nameof(ShowFixedIntervalCurrentRange));
                RaisePropertyChanged(nameof(ShowVoltageRange));
                RaisePropertyChanged(nameof(ShowFixedIntervalVoltageRange));
                ValidateModel();
            }
        }

        /// <summary>
        ///     Specifies the M81 sweep mode.
        /// </summary>
        [DataMember]
        public SweepMode SweepMode
        {
            get => sweepMode;
            set
            {
                // SetProperty returns false for an unchanged value, so dependent notifications and
                // validation are skipped when nothing changed.
                if (!SetProperty(ref sweepMode, value)) return;

                RaisePropertyChanged(nameof(IsDefault));
                RaisePropertyChanged(nameof(SweepEnabled));
                ValidateModel();
            }
        }

        /// <summary>
        ///     Indicates if sweep mode is enabled at all.
        /// </summary>
        public bool SweepEnabled => SweepMode == SweepMode.Sweep;

        /// <summary>
        ///     The voltage amplitude value if SourceMode is of Voltage type.
        /// </summary>
        [DataMember]
        public double VoltageAmplitude
        {
            get => voltageAmplitude;
            set
            {
                if (SetProperty(ref voltageAmplitude, value))
                {
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        /// <summary>
        ///     The voltage sweep start value if SourceMode is of Voltage type.
        /// </summary>
        [DataMember]
        public double VoltageSweepStart
        {
            get => voltageSweepStart;
            set
            {
                if (SetProperty(ref voltageSweepStart, value))
                {
                    UpdateSweepStepSize();
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        /// <summary>
        ///     The voltage sweep end value if SourceMode is of Voltage type.
        /// </summary>
        [DataMember]
        public double VoltageSweepEnd
        {
            get => voltageSweepEnd;
            set
            {
                if (SetProperty(ref voltageSweepEnd, value))
                {
                    UpdateSweepStepSize();
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        /// <summary>
        ///     The voltage range if SourceMode is of Voltage type.
        /// </summary>
        [DataMember]
        public double VoltageRange
        {
            get => voltageRange;
            set
            {
                if (SetProperty(ref voltageRange, value))
                {
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        /// <summary>
        ///     The fixed interval voltage range if SourceMode is of Voltage type.
        /// </summary>
        [DataMember]
        public double FixedIntervalVoltageRange
        {
            get => fixedIntervalVoltageRange;
            set
            {
                if (SetProperty(ref fixedIntervalVoltageRange, value))
                {
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }

        }
        /// <summary>
        ///     Indicates if voltage auto ranging is enabled.
        /// </summary>
        [DataMember]
        public bool VoltageAutoRangeEnabled
        {
            get => voltageAutoRangeEnabled;
            set
            {
                if (SetProperty(ref voltageAutoRangeEnabled, value))
                {
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        /// <summary>
        ///     The current range if SourceMode is of Current type.
        /// </summary>
        [DataMember]
        public double CurrentRange
        {
            get => currentRange;
            set
            {
                if (SetProperty(ref currentRange, value))
                {
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        /// <summary>
        ///     The fixed interval current range if SourceMode is of Current type.
        /// </summary>
        [DataMember]
        public double FixedIntervalCurrentRange
        {
            get => fixedIntervalCurrentRange;
            set
            {
                if (SetProperty(ref fixedIntervalCurrentRange, value))
                {
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        /// <summary>
        ///     Indicates if current auto ranging is enabled.
        /// </summary>
        [DataMember]
        public bool CurrentAutoRangeEnabled
        {
            get => currentAutoRangeEnabled;
            set
            {
                if (SetProperty(ref currentAutoRangeEnabled, value))
                {
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        /// <summary>
        ///     The current amplitude value if SourceMode is of Current type.
        /// </summary>
        [DataMember]
        public double CurrentAmplitude
        {
            get => currentAmplitude;
            set
            {
                if (SetProperty( ref currentAmplitude, value))
                {
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        /// <summary>
        ///     The current sweep start value if SourceMode is of Current type.
        /// </summary>
        [DataMember]
        public double CurrentSweepStart
        {
            get => currentSweepStart;
            set
            {
                if (SetProperty(ref currentSweepStart, value))
                {
                    UpdateSweepStepSize();
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        /// <summary>
        ///     The current sweep end value if SourceMode is of Current type.
        /// </summary>
        [DataMember]
        public double CurrentSweepEnd
        {
            get => currentSweepEnd;
            set
            {
                if (SetProperty(ref currentSweepEnd, value))
                {
                    UpdateSweepStepSize();
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        /// <summary>
        ///     The number of sweep points.
        /// </summary>
        [DataMember]
        public int SweepPoints
        {
            get => sweepPoints;
            set
            {
                if (SetProperty(ref sweepPoints, value))
                {
                    UpdateSweepStepSize();
                    // Both total times depend on the point count, so they are refreshed together
                    // with the step size before IsDefault is re-evaluated and validation runs.
                    UpdateTotalTime();
                    UpdateCoordinatedTimingTotalTime();
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        /// <summary>
        ///     The sweep points spacing.
        /// </summary>
        [DataMember]
        public SourceSweepSpacing SweepSpacing
        {
            get => sweepSpacing;
            set
            {
                if (SetProperty(ref sweepSpacing, value))
                {
                    UpdateSweepStepSize();
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        /// <summary>
        ///     Indicates if sweep is round trip.
        /// </summary>
        [DataMember]
        public bool SweepRoundTrip
        {
            get => sweepRoundTrip;
            set
            {
                if (SetProperty(ref sweepRoundTrip, value))
                {
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        /// <summary>
        ///     The sweep initial delay.
        /// </summary>
        [DataMember]
        public double SweepInitialDelayInSeconds
        {
            get => sweepInitialDelayInSeconds;
            set
            {
                sweepInitialDelayInSeconds = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        ///     The sweep user blanking delay.
        /// </summary>
        [DataMember]
        public double SweepUserBlankingDelayInSeconds
        {
            get => sweepUserBlankingDelayInSeconds;
            set
            {
                sweepUserBlankingDelayInSeconds = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(IsDefault));
                ValidateModel();
            }
        }

        /// <summary>
        ///     The sweep source dwell time.
        /// </summary>
        [DataMember]
        public double SweepSourceDwellTimeInSeconds
        {
            get => sweepSourceDwellTimeInSeconds;
            set
            {
                sweepSourceDwellTimeInSeconds = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(IsDefault));
                // Dwell time feeds the total time, so the total is recomputed here.
                // SweepTotalTimeInSeconds setter then validates as well.
                UpdateTotalTime();
                ValidateModel();
            }
        }

        /// <summary>
        ///     The sweep total time.
        /// </summary>
        public double SweepTotalTimeInSeconds
        {
            get => sweepTotalTimeInSeconds;
            set
            {
                if (SetProperty(ref sweepTotalTimeInSeconds, value))
                {
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        /// <summary>
        ///     Property showing all possible point calcutated as List
        /// </summary>
        public List<double> SweepTotalPoints => CalculateSweepPoints();

        /// <summary>
        ///     The sweep step size.
        /// </summary>
        public double SweepStepSize
        {
            get => sweepStepSize;
            private set
            {
                // The field is written only when the value differs beyond MathHelper tolerance,
                // yet the change notification is always raised. NaN compared with NaN may count as
                // unequal here, so NaN is rewritten each time.
                if (!MathHelper.AreEqual(sweepStepSize, value))
                {
                    sweepStepSize = value;
                }

                RaisePropertyChanged();
            }
        }

        // Seelcted parameters for syncronous measurements on each supported condition channels i.e. V3, T1, M1., etc

        /// <summary>
        /// The coordinated timing sweep initial delay in seconds.
        /// </summary>
        public double CoordinatedTimingSweepInitialDelayInSeconds
        {
            get => coordinatedTimingSweepInitialDelayInSeconds;
            set => SetProperty(ref coordinatedTimingSweepInitialDelayInSeconds, value);
        }

        /// <summary>
        /// The coordinated timing sweep user blanking delay in seconds.
        /// </summary>
        public double CoordinatedTimingSweepUserBlankingDelayInSeconds
        {
            get => coordinatedTimingSweepUserBlankingDelayInSeconds;
            set => SetProperty(ref coordinatedTimingSweepUserBlankingDelayInSeconds, value);
        }

        /// <summary>
        /// The coordinated timing number of points per step.
        /// </summary>
        public int CoordinatedTimingNumberOfPointsPerStep
        {
            get => coordinatedTimingNumberOfPointsPerStep;
            set => SetProperty(ref coordinatedTimingNumberOfPointsPerStep, value);
        }

        /// <summary>
        /// The coordinated timing sweep dwell time in seconds
        /// </summary>
        public double CoordinatedTimingSweepDwellTimeInSeconds
        {
            get => coordinatedTimingSweepSourceDwellTimeInSeconds;
            set
            {
                if (SetProperty(ref coordinatedTimingSweepSourceDwellTimeInSeconds, value))
                {
                    UpdateCoordinatedTimingTotalTime();
                }
            }
        }


        /// <summary>
        /// The coordinated timing sample interval mode
        /// <see cref="SweepStreamStepMode.SweptMeasurementStream"/> sample interval mode <see cref="SampleIntervalMode"/>
        /// </summary>
        public SampleIntervalMode CoordinatedTimingSampleIntervalMode
        {
            get => coordinatedTimingSampleIntervalMode;
            set
            {
                // Switching between fixed interval and other modes swaps which range field is
                // shown, hence the four visibility notifications. No validation is run for this
                // property.
                coordinatedTimingSampleIntervalMode = value;

                RaisePropertyChanged();
                RaisePropertyChanged(nameof(ShowCurrentRange));
                RaisePropertyChanged(nameof(ShowFixedIntervalCurrentRange));
                RaisePropertyChanged(nameof(ShowVoltageRange));
                RaisePropertyChanged(nameof(ShowFixedIntervalVoltageRange));
            }
        }

        /// <summary>
        /// The coordinated timing sweep total time in seconds.
        /// </summary>
        public double CoordinatedTimingSweepTotalTimeInSeconds
        {
            get => coordinatedTimingSweepTotalTimeInSeconds;
            // Normally written by UpdateCoordinatedTimingTotalTime; a direct assignment is
            // replaced when points or dwell time change.
            set => SetProperty(ref coordinatedTimingSweepTotalTimeInSeconds, value);
        }

        /// <summary>
        /// <see langword="true"/> indicates if a module should display current range as a measurement parameter
        /// </summary>
        public bool ShowCurrentRange => (!SweptMeasurementSelected || (CoordinatedTimingSampleIntervalMode != SampleIntervalMode.FixedIntervalData)) && SourceMode == SourceMode.Current;

        /// <summary>
        /// <see langword="true"/> indicates if a module should display fixed interval current range as a measurement parameter
        /// </summary>
        public bool ShowFixedIntervalCurrentRange => SweptMeasurementSelected && (CoordinatedTimingSampleIntervalMode == SampleIntervalMode.FixedIntervalData) && SourceMode == SourceMode.Current;

        /// <summary>
        /// <see langword="true"/> indicates if a module should display voltage range as a measurement parameter
        /// </summary>
        public bool ShowVoltageRange => (!SweptMeasurementSelected || (CoordinatedTimingSampleIntervalMode != SampleIntervalMode.FixedIntervalData)) && SourceMode == SourceMode.Voltage;

        /// <summary>
        /// <see langword="true"/> indicates if a module should display fixed interval voltage range as a measurement parameter
        /// </summary>
        public bool ShowFixedIntervalVoltageRange => SweptMeasurementSelected && (CoordinatedTimingSampleIntervalMode == SampleIntervalMode.FixedIntervalData) && SourceMode == SourceMode.Voltage;

        /// <summary>
        ///     Indicates if all settings are default.
        /// </summary>
        public bool IsDefault => SweepPoints == DefaultSweepPoints &&
                                 SweepSpacing == DefaultSweepSpacing &&
                                 SourceMode == DefaultSweepSourceMode &&
                                 SweepMode == DefaultSweepMode &&
                                 MathHelper.AreEqual(VoltageAmplitude, DefaultVoltageAmplitude) &&
                                 MathHelper.AreEqual(VoltageSweepStart, DefaultVoltageSweepStart) &&
                                 MathHelper.AreEqual(VoltageSweepEnd, DefaultVoltageSweepEnd) &&
                                 VoltageAutoRangeEnabled == DefaultVoltageAutoRangeEnabled &&
                                 MathHelper.AreEqual(VoltageRange, DefaultVoltageRange) &&
                                 MathHelper.AreEqual(FixedIntervalVoltageRange, DefaultFixedIntervalVoltageRange) &&
                                 MathHelper.AreEqual(CurrentAmplitude, DefaultCurrentAmplitude) &&
                                 MathHelper.AreEqual(CurrentSweepStart, DefaultCurrentSweepStart) &&
                                 MathHelper.AreEqual(CurrentSweepEnd, DefaultCurrentSweepEnd) &&
                                 CurrentAutoRangeEnabled == DefaultCurrentAutoRangeEnabled &&
                                 MathHelper.AreEqual(CurrentRange, DefaultCurrentRange) &&
                                 MathHelper.AreEqual(FixedIntervalCurrentRange, DefaultFixedIntervalCurrentRange) &&
                                 MathHelper.AreEqual(SweepInitialDelayInSeconds, DefaultSweepInitialDelayInSeconds) &&
                                 MathHelper.AreEqual(SweepUserBlankingDelayInSeconds, DefaultSweepUserBlankingDelayInSeconds) &&
                                 MathHelper.AreEqual(SweepSourceDwellTimeInSeconds, DefaultSweepSourceDwellTimeInSeconds) &&
                                 MathHelper.AreEqual(SweepTotalTimeInSeconds, DefaultSweepTotalTimeInSeconds) &&
                                 SweepRoundTrip == DefaultSweepRoundTrip;

        /// <summary>
        ///     Makes a copy of the M81SourceModuleSettings object.
        /// </summary>
        /// <returns>M81SourceModuleSettings object.</returns>
        public M81SourceModuleSettings Copy()
        {
            // SweepMode is assigned last in this initializer. SelectedSweepDevice is shared by
            // reference, not duplicated. Coordinated timing values, SourceModuleOrdinalNumber and
            // DeviceMetadata are not carried over.
            var settings = new M81SourceModuleSettings
            {
                SelectedSweepDevice = SelectedSweepDevice,
                SweepStreamStepMode = SweepStreamStepMode,
                SourceMode = SourceMode,
                VoltageAmplitude = VoltageAmplitude,
                VoltageSweepStart = VoltageSweepStart,
                VoltageSweepEnd = VoltageSweepEnd,
                VoltageAutoRangeEnabled = VoltageAutoRangeEnabled,
                VoltageRange = VoltageRange,
                FixedIntervalVoltageRange = FixedIntervalVoltageRange,
                CurrentAmplitude = CurrentAmplitude,
                CurrentSweepStart = CurrentSweepStart,
                CurrentSweepEnd = CurrentSweepEnd,
                CurrentAutoRangeEnabled = CurrentAutoRangeEnabled,
                CurrentRange = CurrentRange,
                FixedIntervalCurrentRange = FixedIntervalCurrentRange,
                SweepPoints = SweepPoints,
                SweepInitialDelayInSeconds = SweepInitialDelayInSeconds,
                SweepUserBlankingDelayInSeconds = SweepUserBlankingDelayInSeconds,
                SweepSourceDwellTimeInSeconds = SweepSourceDwellTimeInSeconds,
                SweepTotalTimeInSeconds = SweepTotalTimeInSeconds,
                SweepRoundTrip = SweepRoundTrip,
                SweepSpacing = SweepSpacing,
                SweepMode = SweepMode
            };
            // The initializer setters validate individually; validating once more confirms the
            // final combined state of the copy.
            settings.ValidateModel();
            return settings;
        }

        /// <summary>
        ///     Checks if two M81SourceModuleSettings objects are equal.
        /// </summary>
        /// <param name="other">The other object to compare with.</param>
        /// <returns>True for equal objects, false for unequal.</returns>
        public override bool Equals(object other)
        {
            var otherSettings = other as M81SourceModuleSettings;
            if (otherSettings == null)
            {
                return false;
            }

            // Compares settings only. SelectedSweepDevice, SourceModuleOrdinalNumber and the
            // coordinated timing values take no part; the typed overload adds the device check.
            return SweepStreamStepMode == otherSettings.SweepStreamStepMode &&
                   SourceMode == otherSettings.SourceMode &&
                   MathHelper.AreEqual(VoltageAmplitude, otherSettings.VoltageAmplitude) &&
                   MathHelper.AreEqual(VoltageSweepStart, otherSettings.VoltageSweepStart) &&
                   MathHelper.AreEqual(VoltageSweepEnd, otherSettings.VoltageSweepEnd) &&
                   VoltageAutoRangeEnabled == otherSettings.VoltageAutoRangeEnabled &&
                   MathHelper.AreEqual(VoltageRange, otherSettings.VoltageRange) && 
                   MathHelper.AreEqual(FixedIntervalVoltageRange, otherSettings.FixedIntervalVoltageRange) &&
                   MathHelper.AreEqual(CurrentAmplitude, otherSettings.CurrentAmplitude) &&
                   MathHelper.AreEqual(CurrentSweepStart, otherSettings.CurrentSweepStart) &&
                   MathHelper.AreEqual(CurrentSweepEnd, otherSettings.CurrentSweepEnd) &&
                   CurrentAutoRangeEnabled == otherSettings.CurrentAutoRangeEnabled &&
                   MathHelper.AreEqual(CurrentRange, otherSettings.CurrentRange) &&
                   MathHelper.AreEqual(FixedIntervalCurrentRange, otherSettings.FixedIntervalCurrentRange) &&
                   SweepPoints == otherSettings.SweepPoints &&
                   MathHelper.AreEqual(SweepInitialDelayInSeconds, otherSettings.SweepInitialDelayInSeconds) &&
                   MathHelper.AreEqual(SweepUserBlankingDelayInSeconds, otherSettings.SweepUserBlankingDelayInSeconds) &&
                   MathHelper.AreEqual(SweepSourceDwellTimeInSeconds, otherSettings.SweepSourceDwellTimeInSeconds) &&
                   MathHelper.AreEqual(SweepTotalTimeInSeconds, otherSettings.SweepTotalTimeInSeconds) &&
                   SweepRoundTrip == otherSettings.SweepRoundTrip &&
                   SweepSpacing == otherSettings.SweepSpacing &&
                   SweepMode == otherSettings.SweepMode;
        }

        /// <summary>
        ///     Sets this M81SourceModuleSettings object to default program values.
        /// </summary>
        public void SetDefaultValues()
        {
            // Runs from the constructor while the validator is already created, since every setter
            // calls ValidateModel. SweepStreamStepMode, the coordinated timing values and the
            // selected device are not reset here.
            SweepPoints = DefaultSweepPoints;
            SweepSpacing = DefaultSweepSpacing;
            SourceMode = DefaultSweepSourceMode;
            SweepMode = DefaultSweepMode;
            VoltageAmplitude = DefaultVoltageAmplitude;
            VoltageSweepStart = DefaultVoltageSweepStart;
            VoltageSweepEnd = DefaultVoltageSweepEnd;
            VoltageAutoRangeEnabled = DefaultVoltageAutoRangeEnabled;
            VoltageRange = DefaultVoltageRange;
            FixedIntervalVoltageRange = DefaultFixedIntervalVoltageRange;
            CurrentAmplitude = DefaultCurrentAmplitude;
            CurrentSweepStart = DefaultCurrentSweepStart;
            CurrentSweepEnd = DefaultCurrentSweepEnd;
            CurrentAutoRangeEnabled = DefaultCurrentAutoRangeEnabled;
            CurrentRange = DefaultCurrentRange;
            FixedIntervalCurrentRange = DefaultFixedIntervalCurrentRange;
            SweepInitialDelayInSeconds = DefaultSweepInitialDelayInSeconds;
            SweepUserBlankingDelayInSeconds = DefaultSweepUserBlankingDelayInSeconds;
            SweepSourceDwellTimeInSeconds = DefaultSweepSourceDwellTimeInSeconds;
            // Set after dwell time and points because those setters overwrite the total time. The
            // explicit default keeps it at 1.0 s either way, matching 0.1 s times 10 points.
            SweepTotalTimeInSeconds = DefaultSweepTotalTimeInSeconds;
            SweepRoundTrip = DefaultSweepRoundTrip;
        }

        /// <summary>
        /// Compares the full settings, including the selected sweep device
        /// </summary>
        /// <param name="other">Other module setting to compare to</param>
        /// <returns>True for equal settings, false for unequal.</returns>
        public bool Equals(M81SourceModuleSettings other)
        {
            if (other == null)
            {
                return false;
            }

            // A device on only one side makes the settings unequal.
            if (other.SelectedSweepDevice != null && SelectedSweepDevice == null)
            {
                return false;
            }

            if (other.SelectedSweepDevice == null && SelectedSweepDevice != null)
            {
                return false;
            }

            // Reached only when both devices are null, so the comparison falls back to the
            // settings alone.
            if (other.SelectedSweepDevice == null || SelectedSweepDevice == null)
            {
                // Casting to object selects the overridden Equals(object) instead of recursing
                // into this overload.
                return Equals(other as object);
            }

            return SelectedSweepDevice.Equals(other.SelectedSweepDevice) && Equals(other as object);
        }

        /// <summary>
        /// Override GetHashCode, so the class can be used in the hash-driven dictionaries
        /// </summary>
        /// <returns>Hash</returns>
        public override int GetHashCode()
        {
            // Stable for the object's lifetime even as settings change, so an instance stays
            // findable in a dictionary after being edited.
            return hashCode;
        }

        /// <summary>
        ///     Performs model validation by M81SourceModuleSettingsValidator validator.
        /// </summary>
        /// <returns>ValidationResult object.</returns>
        protected override ValidationResult Validate()
        {
            // Created on first use too: loading runs no constructor.
            return (validator ??= new M81SourceModuleSettingsValidator()).Validate(this);
        }

        /// <summary>
        ///     Calculates the sweep total time.
        /// </summary>
        private void UpdateTotalTime()
        {
            // Derived total time, e.g. dwell 0.1 s with 10 points gives 1.0 s. Assigning through
            // the property raises its notifications and revalidates.
            SweepTotalTimeInSeconds = SweepSourceDwellTimeInSeconds * SweepPoints;
        }

        /// <summary>
        ///     Calculates the sweep total time of the coordionated measurement.
        /// </summary>
        private void UpdateCoordinatedTimingTotalTime()
        {
            // Same derivation for the coordinated timing, e.g. dwell 0.2 s with 10 points gives
            // 2.0 s. It is recalculated only when SweepPoints or this dwell time changes.
            CoordinatedTimingSweepTotalTimeInSeconds = CoordinatedTimingSweepDwellTimeInSeconds * SweepPoints;
        }

        /// <summary>
        ///     Calculate the sweep points values.
        /// </summary>
        /// <returns>The List of the calculated values.</returns>
        private List<double> CalculateSweepPoints()
        {
            // Any ArgumentException, including ArgumentOutOfRangeException for an unknown source
            // mode or spacing, yields an empty list rather than propagating to the bound view.
            try
            {
                double sweepStart;
                double sweepEnd;
                switch (SourceMode)
                {
                    case SourceMode.Voltage:
                        sweepStart = VoltageSweepStart;
                        sweepEnd = VoltageSweepEnd;
                        break;
                    case SourceMode.Current:
                        sweepStart = CurrentSweepStart;
                        sweepEnd = CurrentSweepEnd;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Round trip is passed to the calculator, so the returned list may hold more
                // entries than SweepPoints.
                var loopTravel = SweepRoundTrip ? LoopTravel.RoundTrip : LoopTravel.OneWay;
                IEnumerable<double> sweepPointsCalculated;
                switch (SweepSpacing)
                {
                    case SourceSweepSpacing.Linear:
                        sweepPointsCalculated = LoopCalculator.LoopByPoints(sweepStart, sweepEnd, SweepPoints, loopTravel);
                        break;
                    case SourceSweepSpacing.Logarithmic:
                        sweepPointsCalculated = LoopCalculator.LoopLogSpacing(sweepStart, sweepEnd, SweepPoints, loopTravel);
                        break;
                    case SourceSweepSpacing.InverseParameter:
                        sweepPointsCalculated = LoopCalculator.LoopInverseParameterSpacing(sweepStart, sweepEnd, SweepPoints, loopTravel);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // ToList forces the calculator's enumeration inside the try block, so an
                // ArgumentException thrown lazily while enumerating is still caught and turned
                // into an empty list.
                return sweepPointsCalculated.ToList();
            }
            catch (ArgumentException)
            {
                // Sweep points cannot be calculated, return empty list
                return new List<double>();
            }
        }

        /// <summary>
        ///     Calculate the sweep point step size.
        /// </summary>
        private void UpdateSweepStepSize()
        {
            // Step size is only meaningful for linear spacing with at least two points. NaN marks
            // it as undefined, and it also keeps the division below from using a zero or negative
            // divisor.
            if (SweepSpacing != SourceSweepSpacing.Linear ||
                SweepPoints < 2)
            {
                SweepStepSize = double.NaN;
                return;
            }

            double sweepStart;
            double sweepEnd;

            switch (SourceMode)
            {
                case SourceMode.Voltage:
                    sweepStart = VoltageSweepStart;
                    sweepEnd = VoltageSweepEnd;
                    break;
                case SourceMode.Current:
                    sweepStart = CurrentSweepStart;
                    sweepEnd = CurrentSweepEnd;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Linear step between adjacent points, e.g. start 1.0, end 10.0 and 10 points give
            // (10.0 - 1.0) / 9 = 1.0 per step. A negative step means a descending sweep, since
            // start may exceed end.
            var stepSize = (sweepEnd - sweepStart) / (SweepPoints - 1);
            SweepStepSize = stepSize;
        }

        /// <summary>
        /// Data contract deserialization bypasses the constructor and property setters, so
        /// validation state is rebuilt here after the fields are restored. Validate creates the
        /// validator the constructor did not.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            ValidateModel();
        }
    }
}
