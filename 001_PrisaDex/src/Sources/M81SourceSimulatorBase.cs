/*
 * Simulates a source module by keeping its output and sweep state in memory, with no instrument
 * attached. Changing the shape or the AC value mode of a sine adjusts the stored amplitude the way
 * the real output would. While the shape is DC, the DC offset is hidden and cannot be written.
 * SweepTime is derived from the points, the dwell and the round-trip flag, and SweepReset puts the
 * sweep configuration back to its defaults.
 */
using System;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Sources
{
    public class M81SourceSimulatorBase : M81ModuleSimulatorBase, IM81SourceSimulatorBase
    {
        /// <summary>
        /// A single generator shared by all instances and subclasses, seeded from the current
        /// millisecond, which gives only 1000 possible seeds.
        /// </summary>
        protected static readonly Random Generator = new Random(DateTime.Now.Millisecond);

        #region Public Properties

        public SourceMode Mode { get; set; }

        private SourceShape shape;

        private double dcOffset;

        private AcValueMode acValueMode;

        public AcValueMode AcValueMode
        {
            get => acValueMode;

            set
            {
                // Returning early when the value is unchanged keeps repeated assignments from
                // scaling the amplitude more than once.
                if (acValueMode == value)
                    return;
                acValueMode = value;

                // Only a sine amplitude is given in the AC value mode; a DC level or another shape
                // keeps its value.
                if (Shape != SourceShape.Sine)
                    return;

                // Switching to Peak multiplies by √2 and switching to RMS divides by √2. For
                // example, a sine of 1.0 RMS becomes about 1.414 peak, and switching back restores
                // 1.0.
                var adjustment = acValueMode == AcValueMode.Peak
                    ? System.Math.Sqrt(2)
                    : 1.0 / System.Math.Sqrt(2);
                Amplitude = Amplitude * adjustment;
            }
        }

        public bool SourceAutoRangeEnabled { get; set; } = true;

        public virtual SourceShape Shape
        {
            get { return shape; }
            set
            {
                if (shape == value)
                    return;
                shape = value;

                if (shape == SourceShape.Dc)
                    return;

                // Only the DC shape keeps a negative level. For example, a DC amplitude of -2
                // becomes 0 when the shape changes to Sine, and it stays 0 after switching back to
                // DC.
                if (Amplitude < 0)
                    Amplitude = 0;
            }
        }

        public bool OutputEnabled { get; set; }
        public double Duty { get; set; }
        public bool SyncEnabled { get; set; }
        public double Frequency { get; set; }
        public SourceChannel SyncSource { get; set; }
        public double Phase { get; set; }
        public virtual double Amplitude { get; set; }

        public virtual double DcOffset
        {
            // While the shape is DC, the getter reports 0 and the setter ignores writes, but the
            // stored offset is kept. An offset of 0.5 set under Sine therefore reads as 0 under DC
            // and as 0.5 again after leaving DC.
            get { return Shape == SourceShape.Dc ? 0 : dcOffset; }

            set
            {
                if (Shape == SourceShape.Dc)
                    return;

                dcOffset = value;
            }
        }

        public virtual double OutputLimitHigh { get; set; }
        public virtual double OutputLimitLow { get; set; }

        public virtual double ProtectionLimitHigh { get; set; }
        public virtual double ProtectionLimitLow { get; set; }
        /// <summary>
        /// The simulator never reports a protection trip.
        /// </summary>
        public bool ProtectionLimitTripped => false;

        #region Sweep Properties

        public SweepType SweepType { get; set; }
        public AmplitudeSweepMode AmplitudeSweepMode { get; set; }
        public FrequencySweepMode FrequencySweepMode { get; set; }

        public double SweepStart { get; set; }
        public double SweepEnd { get; set; }
        public double SweepStep { get; set; }
        public SourceSweepSpacing SweepSpacing { get; set; }
        public double SweepDwell { get; set; }
        public double SweepTime
        {
            get
            {
                // With no points there is no sweep, so the time is 0 and no division happens in
                // the setter.
                if (SweepPoints == 0)
                    return 0;

                // A round trip visits 2N−1 points because the end point is shared. For example, 5
                // points with a dwell of 0.1 give 0.9 for a round trip and 0.5 one way.
                return (SweepRoundTrip ? (2 * SweepPoints - 1) : SweepPoints) * SweepDwell;
            }
            set
            {
                if (SweepPoints == 0)
                    throw new InvalidOperationException("Sweep time cannot be set for sweep with zero points.");
                if(value <= 0)
                    throw new InvalidOperationException("Sweep time must be greater than zero.");

                // The dwell is derived from the current SweepPoints and SweepRoundTrip, so those
                // must be set first. Changing them afterwards changes SweepTime and leaves
                // SweepDwell as it is. For example, setting 0.9 with 5 round-trip points gives a
                // dwell of 0.1.
                var modifier = SweepRoundTrip ? (2 * SweepPoints - 1) : SweepPoints;
                SweepDwell = value / modifier;
            }
        }
        public int SweepPoints { get; set; }
        public bool SweepActive { get; set; }
        public bool SweepRoundTrip { get; set; }
        public bool SweepDown { get; set; }
        public double UserBlankingDelay { get; set; }
        public double InitialDelay { get; set; }

        #endregion

        /// <summary>
        /// Restores the sweep configuration to fixed defaults: an amplitude sweep, quadratic
        /// amplitude and logarithmic frequency modes, linear spacing, and zero for every number and
        /// flag listed. SweepActive is left unchanged.
        /// </summary>
        public void SweepReset()
        {
            SweepType = SweepType.Amplitude;

            AmplitudeSweepMode = AmplitudeSweepMode.Quadratic;
            FrequencySweepMode = FrequencySweepMode.Logarithmic;
            SweepStart = 0;
            SweepEnd = 0;
            SweepStep = 0;
            SweepSpacing = SourceSweepSpacing.Linear;
            SweepDwell = 0;
            SweepPoints = 0;
            SweepRoundTrip = false;
            SweepDown = false;
            UserBlankingDelay = 0;
            InitialDelay = 0;
        }

        #endregion
    }
}
