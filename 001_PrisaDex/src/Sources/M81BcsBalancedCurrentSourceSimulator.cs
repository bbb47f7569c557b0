/*
 * Simulates a balanced current source fixed in current mode, with its current range kept in decade
 * steps from 1e-8 to 1e-1. With auto-ranging on, the range follows the amplitude each time it is
 * read; setting a range turns auto-ranging off.
 */
using PrisaDex.MLInfrastructure;
using PrisaDex.Sources.Validators;
using MCSPlatformCommon.Drivers;
using System.Linq;

namespace PrisaDex.Sources
{
    public class M81BcsBalancedCurrentSourceSimulator : M81SourceSimulatorBase
    {
        private double currentRange;
        /// <summary>
        /// Ascending order matters, because FirstOrDefault picks the first entry that is large
        /// enough, which is the smallest one that fits.
        /// </summary>
        private readonly double[] validCurrentRanges = { 1e-8, 1e-7, 1e-6, 1e-5, 1e-4, 1e-3, 1e-2, 1e-1 };

        public M81BcsBalancedCurrentSourceSimulator()
        {
            ModuleName = "BCS 1";
            Model = "BCS-10";
            SourceAutoRangeEnabled = true;
            SyncEnabled = false;
            SyncSource = SourceChannel.S1;
            Mode = SourceMode.Current;
            OutputLimitHigh = 0.1;
            OutputLimitLow = -0.1;
            ProtectionLimitHigh = 10d;
            ProtectionLimitLow = -10d;
        }

        public SourceMode ExcitationMode => SourceMode.Current;

        public override double Amplitude { get; set; }

        public double CurrentRange
        {
            get
            {
                // Example: an amplitude of 3e-6 gives 1e-5, and an amplitude of 0.5 stays at the
                // top range of 1e-1. The result is also stored, so it remains after auto-ranging
                // is turned off.
                if (SourceAutoRangeEnabled)
                {
                    double range = validCurrentRanges.Last();
                    if (System.Math.Abs(Amplitude) < range)
                    {
                        // The amplitude's size counts, so -3e-6 also gives 1e-5.
                        range = validCurrentRanges.FirstOrDefault(r => r >= System.Math.Abs(Amplitude));
                    }
                    currentRange = range;
                }
                return currentRange;
            }
            set
            {
                // Any write ends auto-ranging, so later reads return the stored range.
                SourceAutoRangeEnabled = false;
                double range = validCurrentRanges.Last();
                // Values above 1e-1 are clamped to 1e-1. A value of 2e-4 becomes 1e-3, and a
                // negative value becomes 1e-8, since every entry is at least that large.
                if (value < range)
                {
                    range = validCurrentRanges.FirstOrDefault(r => r >= value);
                }
                currentRange = range;
            }
        }

        public bool DisableOnCompliance { get; set; }

        public bool CouplingAuto { get; set; }

        public CouplingType Coupling { get; set; }

        public bool GuardState { get; set; }

        public CmfSources CmfSource { get; set; }

        public bool CmfState { get; set; }
    }
}
