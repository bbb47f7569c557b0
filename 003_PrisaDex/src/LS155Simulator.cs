/*
 * Simulates an Ls155 source as an in-memory object whose properties hold its output settings, with
 * setters that enforce the instrument limits instead of throwing. Amplitudes are clamped by
 * magnitude to MaxVoltage and MaxCurrent, and lowering either maximum clamps the stored amplitude
 * again. Limit and compliance values outside zero to the fixed limit are ignored without error.
 * With AutoRange on, the range getters derive the range from the present amplitude and cache it;
 * setting a range turns AutoRange off and snaps the value to a valid range. The offset properties
 * and the Shape setter depend on the current shape.
 */
using System;
using System.Linq;
using PrisaDex.MCSPlatform;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;

namespace PrisaDex
{
    /// <summary>
    /// Generated script refers to these members as type name and member, for example
    /// TerminalPosition.Rear, so renaming a member changes the text the script must contain.
    /// </summary>
    [Scriptable]
    public enum TerminalPosition
    {
        Front = 0,
        Rear = 1
    }

    public class Ls155Simulator
    {
        /// <summary>
        /// Fixed upper bounds: MaxVoltage and VoltageCompliance accept only 0 to 100, and
        /// MaxCurrent and CurrentCompliance accept only 0 to 0.1. The constructor also starts those
        /// four values at these bounds.
        /// </summary>
        private const double VoltageLimit = 100.0;
        private const double CurrentLimit = 0.1;
        private readonly Ls155Settings settings;
        private SourceShape shape;
        private double currentRange;
        private double voltageRange;
        private double voltageAmplitude;
        private double currentAmplitude;
        private double maxVoltage;
        private double maxCurrent;
        private double voltageCompliance;
        private double currentCompliance;
        private double currentOffset;
        private double voltageOffset;
        /// <summary>
        /// Both range tables must stay in ascending order, because the lookups take the first entry
        /// at or above a value. The largest current range equals CurrentLimit, so every clamped
        /// current amplitude fits some range.
        /// </summary>
        private readonly double[] validCurrentRanges = { 1e-6, 1e-5, 1e-4, 1e-3, 1e-2, 1e-1 };
        private readonly double[] validVoltageRanges = { 0.01, 0.1, 1, 10, 100 };

        /// <summary>
        /// Starts with auto-ranging on, the maxima and compliance at the fixed limits, and a sine
        /// shape when the settings ask for AC simulation, otherwise DC.
        /// </summary>
        public Ls155Simulator(Ls155Settings settings)
        {
            this.settings = settings;
            AutoRange = true;
            maxVoltage = VoltageLimit;
            maxCurrent = CurrentLimit;
            voltageCompliance = VoltageLimit;
            currentCompliance = CurrentLimit;
            Shape = settings.SimulateAC ? SourceShape.Sine : SourceShape.Dc;
        }

        public TerminalPosition ActiveTerminals { get; set; }
        public SourceShape Shape
        {
            get => shape;
            set
            {
                // Writing the same shape again returns here, so the amplitude adjustment below
                // runs only on a real change.
                if (shape == value)
                {
                    return;
                }

                shape = value;

                // When switching from DC to an AC shape, negative amplitudes are raised to the lower limit of zero
                if (shape != SourceShape.Dc)
                {
                    if (VoltageAmplitude < 0)
                    {
                        VoltageAmplitude = 0;
                    }

                    if (CurrentAmplitude < 0)
                    {
                        CurrentAmplitude = 0;
                    }
                }
            }
        }
        public AcValueMode AcValueMode { get; set; }
        public SourceMode Mode { get; set; }
        public bool SourceEnable { get; set; }
        public bool OutputEnabled { get; set; }
        public double VoltageAmplitude
        {
            get => voltageAmplitude;
            // Clamped by magnitude with the sign kept: with MaxVoltage 10, writing -25 stores -10
            // and writing 7 stores 7.
            set => voltageAmplitude = ClampToLimitHelper(value, MaxVoltage);
        }
        public double CurrentAmplitude
        {
            get => currentAmplitude;
            set => currentAmplitude = ClampToLimitHelper(value, MaxCurrent);
        }
        public double MaxVoltage
        {
            get => maxVoltage;
            set
            {
                // An out-of-range value is dropped without error, and the previous maximum stays
                // in force.
                if (value < 0 || value > VoltageLimit)
                {
                    return;
                }
                maxVoltage = value;
                // Adjust current voltage setting to new limit if neccessary
                voltageAmplitude = ClampToLimitHelper(voltageAmplitude, value);
            }
        }
        public double MaxCurrent
        {
            get => maxCurrent;
            set
            {
                if (value < 0 || value > CurrentLimit)
                {
                    return;
                }
                maxCurrent = value;
                // Adjust current setting to new limit if neccessary
                currentAmplitude = ClampToLimitHelper(currentAmplitude, value);
            }
        }
        public double VoltageCompliance
        {
            get => voltageCompliance;
            set
            {
                if (value < 0 || value > VoltageLimit)
                {
                    return;
                }
                // Unlike the maxima, the compliance values do not adjust any amplitude.
                voltageCompliance = value;
            }
        }
        public double CurrentCompliance 
        {
            get => currentCompliance;
            set
            {
                if (value < 0 || value > CurrentLimit)
                {
                    return;
                }
                currentCompliance = value;
            }
        }
        public bool AcHighVoltageComplianceEnabled { get; set; }
        public double Frequency { get; set; }
        public double Phase { get; set; }
        /// <summary>
        /// The range setters switch this off; it turns back on only in the constructor or when true
        /// is written here.
        /// </summary>
        public bool AutoRange { get; set; }
        public double CurrentRange
        {
            get
            {
                // In auto mode the getter recomputes the range from the amplitude's magnitude and
                // stores it in currentRange. If AutoRange is later turned off directly, the last
                // range computed here stays in effect.
                if (AutoRange)
                {
                    var range = validCurrentRanges.Last();
                    if (Math.Abs(CurrentAmplitude) < range)
                    {
                        // Picks the smallest range at or above the magnitude: an amplitude of
                        // -0.003 gives 1e-2, and an amplitude of 0 gives 1e-6.
                        range = validCurrentRanges.FirstOrDefault(r => r >= Math.Abs(CurrentAmplitude));
                    }
                    currentRange = range;
                }

                return currentRange;
            }
            set
            {
                // Any explicit range, even one already in the table, switches off auto-ranging.
                AutoRange = false;

                var range = validCurrentRanges.Last();
                if (value < range)
                {
                    // Rounds up to the next valid range, so 2e-4 becomes 1e-3. Values at or above
                    // 0.1 become 0.1, and zero or negative values become 1e-6.
                    range = validCurrentRanges.FirstOrDefault(r => r >= value);
                }
                currentRange = range;
            }
        }
        public double VoltageRange
        {
            get
            {
                if (AutoRange)
                {
                    var range = validVoltageRanges.Last();
                    if (Math.Abs(VoltageAmplitude) < range)
                    {
                        range = validVoltageRanges.FirstOrDefault(r => r >= Math.Abs(VoltageAmplitude));
                    }
                    voltageRange = range;
                }

                return voltageRange;
            }
            set
            {
                AutoRange = false;

                var range = validVoltageRanges.Last();
                if (value < range)
                {
                    // Uses the same rounding as the current range: 0.05 becomes 0.1, 5 becomes 10,
                    // and anything at or above 100 becomes 100.
                    range = validVoltageRanges.FirstOrDefault(r => r >= value);
                }
                voltageRange = range;
            }
        }
        public double CurrentOffset
        {
            // Reads as 0 for every shape except Sine, while the setter discards writes only under
            // Dc. A value stored under another non-DC shape therefore appears once the shape
            // becomes Sine.
            get => Shape != SourceShape.Sine ? 0 : currentOffset;
            set
            {
                if (Shape == SourceShape.Dc)
                {
                    return;
                }

                currentOffset = value;
            }
        }
        public double VoltageOffset
        {
            get => Shape != SourceShape.Sine ? 0 : voltageOffset;
            set
            {
                if (Shape == SourceShape.Dc)
                {
                    return;
                }

                voltageOffset = value;
            }
        }
        /// <summary>
        /// Reads the first entry of settings.SupportedInterfaces; the cast throws
        /// InvalidCastException if that entry is not a SimulatorSettings.
        /// </summary>
        private SimulatorSettings SimulatorSettings => (SimulatorSettings)settings.SupportedInterfaces[0];
        private double ClampToLimitHelper(double value, double maxValue)
        {
            // Zero gets the negative sign, but this has no effect: the maxima are kept at zero or
            // above by their setters, so zero is never beyond them and is returned unchanged.
            var sign = value > 0 ? 1 : -1;
            if (Math.Abs(value) > maxValue)
            {
                value = maxValue * sign;
            }

            return value;
        }
    }
}
