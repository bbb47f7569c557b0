/*
 * Simulates an M81 measure module without hardware, keeping the module's settings as plain
 * properties and returning random readings. Setting MeasureMode draws a new set of base values for
 * that mode, and each reading getter adds fresh noise, so repeated reads differ. Range snaps to
 * the table of valid ranges given to the constructor, either from a requested value or, under auto
 * range, from a noisy reading on every get. All randomness comes from one static generator shared
 * by every instance.
 */
using System;
using System.Linq;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Measures
{
    public class M81MeasureSimulatorBase : M81ModuleSimulatorBase
    {
        /// <summary>
        /// Seeded from the current millisecond, so there are only 1000 possible seeds.
        /// </summary>
        protected static readonly Random Generator = new Random(DateTime.Now.Millisecond);
        private double range;
        private MeasureMode measureMode;
        private double dc;
        private double rms;
        private double peakToPeak;
        private double positivePeak;
        private double negativePeak;
        private double resistance;

        /// <summary>
        /// Range takes the first entry at or above a value and treats the last entry as the
        /// maximum, which suits an ascending array. An empty array makes Range throw.
        /// </summary>
        public M81MeasureSimulatorBase(double[] validRanges, bool autoRangeEnabled = true)
        {
            ValidRanges = validRanges;
            // Must be set before MeasureMode, whose setter draws values through GetRandomDouble,
            // which multiplies by ScalingFactor. At its default of 0, every base value would be 0.
            ScalingFactor = 1;
            MeasureMode = MeasureMode.Dc;
            AutoRangeEnabled = autoRangeEnabled;

            LockInHighpassDigitalFilterEnabled = true;
            TraditionalLowpassFilterEnabled = true;
            DisplayMode = M81MeasureDisplayMode.Default;
            AveragingTime = 1;
            ReferenceCycles = 1;
        }

        public double AveragingTime { get; set; }

        public MeasureMode MeasureMode
        {
            get { return measureMode; }
            set
            {
                // New base values are drawn before the mode field changes. An unknown mode throws
                // first, leaving the mode and the earlier values unchanged.
                switch (value)
                {
                    case MeasureMode.Dc:
                        SetRandomDcMeasurementValues();
                        break;
                    case MeasureMode.Lia:
                    case MeasureMode.Ac:
                        SetRandomRmsMeasurementValues();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(value), value, null);
                }
                measureMode = value;
            }
        }

        public M81MeasureDisplayMode DisplayMode { get; set; }
        public CouplingType Coupling { get; set; }
        public MeasurementInputConfiguration InputConfiguration { get; set; }
        public bool FilterEnabled { get; set; }
        public bool TraditionalLowpassFilterEnabled { get; set; }
        public FilterCornerFrequency LowpassCornerFrequency { get; set; }
        public FilterRolloff LowpassRolloff { get; set; }
        public FilterCornerFrequency HighpassCornerFrequency { get; set; }
        public FilterRolloff HighpassRolloff { get; set; }
        public FilterOptimization FilterOptimization { get; set; }

        public bool AutoRangeEnabled { get; set; }

        public double Range
        {
            get
            {
                // In auto range, each read takes a fresh noisy measurement and picks the smallest
                // range that covers its size. With ranges {0.1, 1, 10}: 0.5 or -0.5 gives 1, and 12
                // gives 10.
                if (AutoRangeEnabled)
                {
                    double measuredValue = Math.Abs(GetMeasurement());
                    double nextRange = ValidRanges.Last();

                    if (measuredValue < nextRange)
                    {
                        nextRange = ValidRanges.FirstOrDefault(r => r >= measuredValue);
                    }

                    // Stored so that turning AutoRangeEnabled off directly keeps the last range
                    // picked automatically.
                    range = nextRange;
                }

                return range;
            }

            // Any assignment turns auto range off and snaps the value. With {0.1, 1, 10}, 0.5
            // gives 1, 20 gives 10, and -2 gives 0.1 because the first entry is already at least
            // -2.
            set
            {
                AutoRangeEnabled = false;
                double nextRange = ValidRanges.Last();

                if (value < nextRange)
                {
                    nextRange = ValidRanges.FirstOrDefault(r => r >= value);
                }

                range = nextRange;
            }
        }

        public SourceChannel ReferenceSource { get; set; }
        public int ReferenceHarmonic { get; set; }
        public double ReferencePhaseShift { get; set; }

        public double LockInTimeConstant { get; set; }
        public LockInFilterRolloff LockInRolloff { get; set; }
        public bool LockInHighpassDigitalFilterEnabled { get; set; }
        public bool LockInAveragingFilterEnabled { get; set; }
        public bool LockInLowPassFilterEnabled { get; set; }
        public int ReferenceCycles { get; set; }

        /// <summary>
        /// Each read returns the stored base value plus new noise of up to 0.005 times
        /// ScalingFactor in either direction. The private setters store values without noise.
        /// </summary>
        public double Dc
        {
            get
            {
                return dc + GetNoise();
            }

            private set
            {
                dc = value;
            }
        }

        
        public double Rms
        {
            get
            {
                return rms + GetNoise();
            }
            private set
            {
                rms = value;
            }
        }

        public double PeakToPeak
        {
            get
            {
                return peakToPeak + GetNoise();
            }
            private set
            {
                peakToPeak = value;
            }
        }

        public double PositivePeak
        {
            get
            {
                return positivePeak + GetNoise();
            }
            private set
            {
                positivePeak = value;
            }
        }

        public double NegativePeak
        {
            get
            {
                return negativePeak + GetNoise();
            }
            private set
            {
                negativePeak = value;
            }
        }

        /// <summary>
        /// Each lock-in component is an independent random draw on every read, so these values do
        /// not agree with each other or with LockInMeasurement.
        /// </summary>
        public double LockInX => GetRandomDouble();

        public double LockInY => GetRandomDouble();
        public double LockInMagnitude => Math.Abs(GetRandomDouble());
        public double LockInAngle => GetRandomDouble();
        public double LockInFrequency => GetRandomDouble();

        /// <summary>
        /// Derives magnitude and angle from a single X/Y pair so the four values match. The angle
        /// comes from Atan2 in degrees; x=3, y=4 gives magnitude 5 and about 53.13 degrees.
        /// </summary>
        public LockInResult LockInMeasurement
        {
            get
            {
                double x = LockInX;
                double y = LockInY;
                double magnitude = Math.Sqrt(x * x + y * y);
                double angle = (Math.Atan2(y, x) * 180 / Math.PI);

                return new LockInResult(x, y, magnitude, angle);
            }
        }

        public bool PllLockStatus => Generator.NextDouble() >= 0.5;

        public SourceChannel ResistanceSource { get; set; }

        public double Resistance
        {
            get { return resistance + GetNoise(); }
            private set { resistance = value; }
        }

        public double DcResistance { get; set; }
        public double RelativeDcResistance { get; set; }
        public double DcResistanceRelativeBaseline { get; set; }

        public double ResistanceMagnitude { get; set; }
        public double ResistanceQuadrature { get; set; }
        public double ResistancePhase { get; set; }
        public double ResistanceInPhase { get; set; }
        public double CompensatedResistance { get; set; }
        public double ResistanceCapacitance { get; set; }

        public ResistanceExcitationType ResistanceExcitationType { get; set; }
        public double ResistanceRange { get; set; }
        public bool ResistanceAutoRangeEnabled { get; set; }
        public bool ResistanceObservationTimeState { get; set; }
        public double RequestedResistanceObservationTime { get; set; }
        public double ResistanceObservationTimeNoiseBandwidth { get; set; }
        public double ActualResistanceObservationTime { get; set; }
        public bool OptimizeResistance { get; set; }
        public ResistanceMode ResistanceMode { get; set; }

        /// <summary>
        /// Always false. ReadStart and ReadAbort only toggle ReadStarted.
        /// </summary>
        public bool ReadRunning => false;
        public bool ReadStarted { get; set; }

        protected double[] ValidRanges { get; }
        protected double ScalingFactor { get; set; }

        public void ClearBaselineValue()
        {
            DcResistanceRelativeBaseline = 0;
        }

        public void ReadStart()
        {
            ReadStarted = true;
        }

        public void ReadAbort() => ReadStarted = false;

        /// <summary>
        /// Both bounds are made positive, a magnitude is drawn uniformly between them, and then a
        /// random sign and ScalingFactor are applied. With the defaults and ScalingFactor 1,
        /// results fall between -10 and 10. A call such as (0, -4) behaves like (0, 4).
        /// </summary>
        private double GetRandomDouble(double minValue = 0, double maxValue = 10)
        {
            double fixedMin = Math.Abs(minValue);
            double fixedMax = Math.Abs(maxValue);
            double result = ((Generator.NextDouble() * (fixedMax - fixedMin)) + fixedMin);
            int sign = Generator.NextDouble() >= 0.5 ? 1 : -1;

            return result * sign * ScalingFactor;
        }

        /// <summary>
        /// Reads through the noisy getters, so auto range sees a different value on each call.
        /// </summary>
        private double GetMeasurement()
        {
            switch (MeasureMode)
            {
                case MeasureMode.Dc:
                    return Dc;
                case MeasureMode.Ac:
                case MeasureMode.Lia:
                    return Rms;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private double GetNoise()
        {
            return GetRandomDouble(maxValue: 0.005);
        }

        /// <summary>
        /// Zeroes the AC quantities, though their getters still add noise. The magnitude of
        /// Resistance is bounded by the absolute value of a Dc read, which itself includes noise.
        /// </summary>
        private void SetRandomDcMeasurementValues()
        {
            Dc = GetRandomDouble();
            
            PeakToPeak = 0;
            PositivePeak = 0;
            NegativePeak = 0;
            Rms = 0;

            Resistance = GetRandomDouble(0, Dc);
        }

        /// <summary>
        /// Models a DC offset with a sine on top. The peaks sit half the peak-to-peak above and
        /// below Dc, and Rms = sqrt(Dc² + A²/2) with A the amplitude. For Dc 1 and PeakToPeak 4,
        /// the peaks are 3 and -1, A is 2, and Rms is √3 ≈ 1.73. The getters read on the right-hand
        /// sides add noise, so the stored results differ slightly from this exact arithmetic.
        /// </summary>
        private void SetRandomRmsMeasurementValues()
        {
            Dc = GetRandomDouble(0, 3);

            PeakToPeak = Math.Abs(GetRandomDouble(minValue:1, maxValue: 13));
            PositivePeak = Dc + PeakToPeak / 2;
            NegativePeak = Dc - PeakToPeak / 2;

            double amplitude = PeakToPeak / 2.0;

            Rms = Math.Sqrt(Dc * Dc + amplitude * amplitude / 2.0);
            Resistance = GetRandomDouble(0, Dc);
        }
    }
}
