#region Imports

using System;
using System.Linq;
using System.Runtime.CompilerServices;
using PrisaDex.Measures;
using PrisaDex.MCSPlatform.Scripting.Scripting;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using MCSPlatformCommon.Drivers;

#endregion

namespace PrisaDex.Sources
{
    /// <summary>
    /// Simulated source-measure channel. It keeps separate voltage and current values for limits,
    /// offsets, amplitudes and ranges, and routes the mode-neutral base properties to one side of
    /// each pair.
    /// </summary>
    public sealed class M81SourceMeasureUnitSimulator : M81SourceSimulatorBase
    {
        #region Private fields

        //voltage limit determine by instrument's hardware
        private const double VoltageLimit = 10.0;
        /// <summary>
        /// Largest current in amps. It sets the current protection limits, the starting current
        /// source range and the voltage measure lock-in time constant.
        /// </summary>
        private const double MaxCurrent = 0.1;

        /// <summary>
        /// Ranges must stay in ascending order. Auto-ranging picks the first entry at or above the
        /// requested value, so an unsorted array would pick a range that is too small.
        /// </summary>
        private readonly double[] validVoltageSourceRanges = new[] { 0.01, 0.1, 1.0, 10.0 };
        private readonly double[] validVoltageMeasureRanges = new[] { 0.01, 0.1, 1.0, 10.0 };
        /// <summary>
        /// Nine decades from 1E-9 to 1E-1. The top entry matches MaxCurrent, so a value above it
        /// clamps to 0.1.
        /// </summary>
        private readonly double[] validCurrentSourceRanges = new[] { 1E-9, 1E-8, 1E-7, 1E-6, 1E-5, 1E-4, 1E-3, 1E-2, 1E-1 };
        private readonly double[] validCurrentMeasureRanges = new[] { 1E-9, 1E-8, 1E-7, 1E-6, 1E-5, 1E-4, 1E-3, 1E-2, 1E-1 };

        /// <summary>
        /// Backing field for VoltageSourceRange. The getter overwrites it whenever source
        /// auto-range is on.
        /// </summary>
        private double acVoltageRange;
        private double currentSourceRange;
        /// <summary>
        /// Offsets are kept here even while the shape is DC. They show again once the shape
        /// changes, because the properties only hide them.
        /// </summary>
        private double voltageDcOffset;
        private double currentDcOffset;
        #endregion

        #region Constructors

        /// <summary>
        /// Both measure simulators take their auto-range flag from these arguments. Source
        /// auto-range always starts on, whatever is passed.
        /// </summary>
        public M81SourceMeasureUnitSimulator(bool voltageAutoRangeEnabled = true, bool currentAutoRangeEnabled = true)
        {
            ModuleName = "SMU 1";
            Model = "SMU";
            Mode = SourceMode.Voltage;
            CurrentProtectionLimitHigh = MaxCurrent;
            CurrentProtectionLimitLow = -MaxCurrent;
            BiasVoltageAmplitude = 0.0;
            BiasVoltageOutputEnabled = false;
            // Setting this range clears SourceAutoRangeEnabled, so the order matters: auto-range
            // is switched back on a few lines below.
            CurrentSourceRange = MaxCurrent;
            VoltageProtectionLimitHigh = VoltageLimit;
            VoltageProtectionLimitLow = -VoltageLimit;
            DisableOnCompliance = true;
            
            // Must follow the CurrentSourceRange assignment above, which sets this flag to false.
            SourceAutoRangeEnabled = true;
            acVoltageRange = 1.0;
            SyncEnabled = false;
            Phase = 30;
            VoltageSense = VoltageSenseMode.Local;
            VoltageMeasureSenseMode = VoltageSenseMode.Local;
            ReadbackAveragingTime = 3;

            // This lock-in time constant reuses the MaxCurrent value of 0.1.
            VoltageMeasureSimulator = new M81MeasureSimulatorBase(validVoltageMeasureRanges, voltageAutoRangeEnabled)
            {
                Range = VoltageLimit,
                ReferenceHarmonic = 1,
                LockInTimeConstant = MaxCurrent,
                LockInRolloff = LockInFilterRolloff.R12,
                LockInAveragingFilterEnabled = true,
                ReferenceCycles = 1,
                LockInHighpassDigitalFilterEnabled = false
            };

            CurrentMeasureSimulator = new M81MeasureSimulatorBase(validCurrentMeasureRanges, currentAutoRangeEnabled)
            {
                LockInHighpassDigitalFilterEnabled = false
            };
        }

        #endregion

        #region Properties

        /// <summary>
        ///  Gets or sets Source Mode(Voltage or Current)
        /// </summary>
        public SourceMode SourceMode { get; set; }

        /// <summary>
        /// Gets or sets Measure Function
        /// </summary>
        public MeasureFunction MeasureFunction { get; set; }


        /// <summary>
        /// Gets the M81MeasureCurrentSimulator
        /// </summary>
        public M81MeasureSimulatorBase CurrentMeasureSimulator { get; }

        /// <summary>
        /// Gets the M81MeasureVoltageSimulator
        /// </summary>
        public M81MeasureSimulatorBase VoltageMeasureSimulator { get; }

        /// <summary>
        /// Gets or sets the Measure Auto Range Enabled
        /// </summary>
        public bool MeasureAutoRangeEnabled
        {
            // Only the voltage simulator is read. If the current simulator's flag was set on its
            // own, this value may not match it.
            get
            {
                return VoltageMeasureSimulator.AutoRangeEnabled;
            }

            // Sets both measure simulators, so the two stay in step after this setter.
            set
            {
                VoltageMeasureSimulator.AutoRangeEnabled = value;
                CurrentMeasureSimulator.AutoRangeEnabled = value;
            }
        }

        /// <summary>
        /// Gets or sets Source ProtectionLimit High
        /// </summary>
        public override double ProtectionLimitHigh
        {
            // In voltage mode the limit is the current compliance, and in current mode it is the
            // voltage compliance. Any mode other than Current also maps to the current limit.
            get => SourceMode != SourceMode.Current ? CurrentProtectionLimitHigh : VoltageProtectionLimitHigh;
            set
            {
                // The setter checks for Voltage while the getter checks for not-Current. Both map
                // a mode to the same side only when SourceMode is Voltage or Current.
                if (SourceMode == SourceMode.Voltage)
                {
                    CurrentProtectionLimitHigh = value;
                }
                else
                {
                    VoltageProtectionLimitHigh = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets Source ProtectionLimit Low
        /// </summary>
        public override double ProtectionLimitLow
        {
            // Same cross-mapping as ProtectionLimitHigh: the limit that applies is on the quantity
            // that is not being sourced.
            get => SourceMode != SourceMode.Current ? CurrentProtectionLimitLow : VoltageProtectionLimitLow;
            set
            {
                if (SourceMode == SourceMode.Voltage)
                {
                    CurrentProtectionLimitLow = value;
                }
                else
                {
                    VoltageProtectionLimitLow = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets Voltage Dc offset
        /// </summary>
        public double VoltageDcOffset
        {
            // A DC shape has no offset, so 0 is reported while the stored value is kept.
            get => Shape == SourceShape.Dc ? 0.0 : voltageDcOffset;
            set
            {
                // Writes made while the shape is DC are dropped without error. Set the shape
                // before the offset, or the offset is lost.
                if (Shape != SourceShape.Dc)
                {
                    voltageDcOffset = value;
                }
            }
        }


        /// <summary>
        /// Gets or sets Current DC offset
        /// </summary>
        public double CurrentDcOffset
        {
            // Same rule as VoltageDcOffset: reads 0 under DC, and writes under DC are ignored.
            get => Shape == SourceShape.Dc ? 0.0 : currentDcOffset;
            set
            {
                if (Shape != SourceShape.Dc)
                {
                    currentDcOffset = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the Source mode DC offset
        /// </summary>
        public override double DcOffset
        {
            // Any mode other than Voltage routes to the current offset. This inherits the DC-shape
            // masking of both offset properties.
            get => SourceMode == SourceMode.Voltage ? VoltageDcOffset : CurrentDcOffset;
            set
            {
                if (SourceMode == SourceMode.Voltage)
                {
                    VoltageDcOffset = value;
                }
                else
                {
                    CurrentDcOffset = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets Current Amplitude
        /// </summary>
        public double CurrentAmplitude { get; set; }

        /// <summary>
        /// Gets or sets Voltage Amplitude
        /// </summary>
        public double VoltageAmplitude { get; set; }

        /// <summary>
        /// Gets or sets the Amplitude
        /// </summary>
        public override double Amplitude
        {
            // Any mode other than Voltage reads CurrentAmplitude. The setter below makes the same
            // choice.
            get => SourceMode != SourceMode.Voltage ? CurrentAmplitude : VoltageAmplitude;
            set
            {
                if (SourceMode == SourceMode.Voltage)
                {
                    VoltageAmplitude = value;
                }
                else
                {
                    CurrentAmplitude = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the Voltage Source Range
        /// </summary>
        public double VoltageSourceRange
        {
            // With auto-range on, every read recomputes the range from Amplitude and overwrites
            // the manual value in acVoltageRange.
            get
            {
                if (SourceAutoRangeEnabled)
                {
                    // Default is the top range, 10. It is used when Amplitude is at or above it,
                    // so larger amplitudes clamp to 10.
                    var calculatedRange = validVoltageSourceRanges.Last();
                    if (Math.Abs(Amplitude) < calculatedRange)
                    {
                        // Smallest range that holds the amplitude. For example, 0.5 or -0.5 gives
                        // 1.0 and 0.01 gives 0.01.
                        calculatedRange = validVoltageSourceRanges.FirstOrDefault(r => r >= Math.Abs(Amplitude));
                    }

                    // Amplitude here follows SourceMode. In current mode the voltage range is
                    // sized from a current amplitude.
                    acVoltageRange = calculatedRange;
                }

                return acVoltageRange;
            }
            set
            {
                // Any manual range write turns source auto-range off for both voltage and current
                // ranges.
                SourceAutoRangeEnabled = false;
                var calculatedRange = validVoltageSourceRanges.Last();
                if (value < calculatedRange)
                {
                    // Rounds up to a valid range. For example, 0.2 gives 1.0, 0.1 stays 0.1, and
                    // 25 gives 10.
                    calculatedRange = validVoltageSourceRanges.FirstOrDefault(r => r >= value);
                }

                acVoltageRange = calculatedRange;
            }
        }

        /// <summary>
        /// Gets or sets the Current Source Range
        /// </summary>
        public double CurrentSourceRange
        {
            // Auto-range uses Amplitude, which follows SourceMode, so in voltage mode a volt value
            // sizes this current range.
            get
            {
                if (SourceAutoRangeEnabled)
                {
                    var calculatedRange = validCurrentSourceRanges.Last();
                    if (Math.Abs(Amplitude) < calculatedRange)
                    {
                        // Smallest current range at or above the amplitude. For example, 3E-6
                        // gives 1E-5, and anything from 0.1 up gives 1E-1.
                        calculatedRange = validCurrentSourceRanges.FirstOrDefault(r => r >= Math.Abs(Amplitude));
                    }

                    currentSourceRange = calculatedRange;
                }

                return currentSourceRange;
            }
            set
            {
                // Turns off the same SourceAutoRangeEnabled flag that VoltageSourceRange uses.
                SourceAutoRangeEnabled = false;
                var calculatedRange = validCurrentSourceRanges.Last();
                if (value < calculatedRange)
                {
                    // Rounds up to a valid range. For example, 5E-4 gives 1E-3, and anything from
                    // 0.1 up clamps to 1E-1.
                    calculatedRange = validCurrentSourceRanges.FirstOrDefault(r => r >= value);
                }

                currentSourceRange = calculatedRange;
            }
        }

        /// <summary>
        /// Gets or sets Current Compliance Status
        /// </summary>
        public bool CurrentComplianceStatus { get; set; }

        /// <summary>
        /// Gets or sets DisableOnCompliance
        /// </summary>
        public bool DisableOnCompliance { get; set; }

        /// <summary>
        /// Gets or sets Source CouplingAuto
        /// </summary>
        public bool SourceCouplingAuto { get; set; }

        /// <summary>
        ///  Gets or sets Source Coupling
        /// </summary>
        public CouplingType SourceCoupling { get; set; }

        /// <summary>
        /// Gets or sets Guard State
        /// </summary>
        public bool GuardState { get; set; }

        /// <summary>
        /// Gets or sets BiasVoltageAmplitude
        /// </summary>
        public double BiasVoltageAmplitude { get; set; }

        /// <summary>
        /// Gets or sets BiasVoltageOutputEnabled
        /// </summary>
        public bool BiasVoltageOutputEnabled { get; set; }

        /// <summary>
        /// Gets or sets Voltage ProtectionLimit High
        /// </summary>
        public double VoltageProtectionLimitHigh { get; set; }

        /// <summary>
        /// Gets or sets Voltage ProtectionLimit Low
        /// </summary>
        public double VoltageProtectionLimitLow { get; set; }

        /// <summary>
        /// Gets or sets Current ProtectionLimit High
        /// </summary>
        public double CurrentProtectionLimitHigh { get; set; }

        /// <summary>
        /// Gets or sets Current ProtectionLimit Low
        /// </summary>
        public double CurrentProtectionLimitLow { get; set; }

        /// <summary>
        ///  Gets or sets VoltageSense
        /// </summary>
        public VoltageSenseMode VoltageSense { get; set; }

        /// <summary>
        /// Gets or sets VoltageMeasureSenseMode
        /// </summary>
        public VoltageSenseMode VoltageMeasureSenseMode { get; set; }

        /// <summary>
        /// Gets or sets ReadbackAveragingTime
        /// </summary>
        public double ReadbackAveragingTime { get; set; }

        /// <summary>
        /// Gets ReadbackDcValue: the level sourced for DC, the offset for the other shapes, and 0
        /// while the output is off.
        /// </summary>
        public double ReadbackDcValue => !OutputEnabled ? 0.0 : Shape == SourceShape.Dc ? Amplitude : DcOffset;

        /// <summary>
        /// Gets ReadbackRmsValue: the RMS of the sourced signal, offset included. A sine amplitude
        /// is peak or RMS as the AC value mode says; square and triangle amplitudes are peak.
        /// </summary>
        public double ReadbackRmsValue
        {
            get
            {
                if (!OutputEnabled || Shape == SourceShape.Dc)
                {
                    return Math.Abs(ReadbackDcValue);
                }

                var acRms = Shape == SourceShape.Square ? Amplitude
                    : Shape == SourceShape.Triangle ? Amplitude / Math.Sqrt(3)
                    : AcValueMode == AcValueMode.Rms ? Amplitude : Amplitude / Math.Sqrt(2);
                return Math.Sqrt(DcOffset * DcOffset + acRms * acRms);
            }
        }

        #endregion
    }
}
