using System.Linq;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Sources
{
    /// <summary>
    /// PrisaDex M81 VS voltage source simulator
    /// </summary>
    public sealed class M81VoltageSourceSimulator : M81SourceSimulatorBase
    {
        #region Fields
        /// <summary>
        /// The PrisaDex M81VS voltage source limit
        /// </summary>
        private const double VoltageLimit = 10;

        /// <summary>
        /// Used as a symmetric ±0.1 protection limit, the same as the settings defaults.
        /// </summary>
        private const double DefaultCurrentCompliance = 0.1;

        private double acVoltageRange;

        private double dcVoltageRange;

        /// <summary>
        /// Ranges must stay sorted ascending: FirstOrDefault picks the first range at or above the
        /// request, and Last() is the cap.
        /// </summary>
        private readonly double[] validVoltageRanges = new[] { 0.01, 0.1, 1.0, 10.0 };
        #endregion

        #region Constructor
        /// <summary>
        /// Set up the initial front panel state
        /// </summary>
        public M81VoltageSourceSimulator(M81SourceSettingsBase settings)
        {
            this.ModuleName = "VS 1";
            // Any settings type other than M81VoltageSourceSettings, a derived one included, is
            // modelled as the "BNC Adapter".
            this.Model = settings.GetType() == typeof(M81VoltageSourceSettings) ? "VS-10" : "BNC Adapter";
            // The simulator starts in auto-range, so range reads follow Amplitude until a range is
            // set explicitly.
            this.SourceAutoRangeEnabled = true;
            this.Mode = SourceMode.Voltage;
            this.OutputLimitHigh = VoltageLimit;
            this.OutputLimitLow = -VoltageLimit;
            this.ProtectionLimitHigh = DefaultCurrentCompliance;
            this.ProtectionLimitLow = -DefaultCurrentCompliance;
        }
        #endregion

        #region IM81Source
        /// <summary>
        /// Gets or sets the voltage source amplitude.
        /// When not in auto ranging mode, this is also used to determine automatic ranging.
        /// </summary>
        public override double Amplitude { get; set; }

        /// <summary>
        /// Gets the excitation mode, the type of output signal source ( voltage or current).
        /// </summary>
        public SourceMode ExcitationMode => SourceMode.Voltage;

        /// <summary>
        /// Gets or sets the AcVoltageRange.
        /// This sets the range to the first value that is larger
        /// than the provided value.
        /// </summary>
        public double AcVoltageRange
        {
            get
            {
                if (this.SourceAutoRangeEnabled)
                {
                    // In auto-range the range follows the amplitude's size; for example an
                    // amplitude of 0.5 or -0.5 gives 1.0 and 12 gives 10.0.
                    var range = this.validVoltageRanges.Last();

                    if (System.Math.Abs(this.Amplitude) < range)
                        range = this.validVoltageRanges.FirstOrDefault(r => r >= System.Math.Abs(this.Amplitude));
                    // The getter stores the derived range, so the last auto value remains in place
                    // after auto-range is turned off.
                    this.acVoltageRange = range;
                }

                return this.acVoltageRange;
            }

            set
            {
                // Any explicit range write turns auto-range off, matching the instrument.
                this.SourceAutoRangeEnabled = false;

                var range = this.validVoltageRanges.Last();
                // Values above 10 are capped at 10; any other value snaps up to the next valid
                // range, for example 0.05 becomes 0.1.
                if (value < range)
                    range = this.validVoltageRanges.FirstOrDefault(r => r >= value);
                this.acVoltageRange = range;
            }
        }

        /// <summary>
        /// Gets or sets the DcVoltageRange
        /// This sets the range to the first value that is larger
        /// than the provided value.
        /// </summary>
        public double DcVoltageRange
        {
            get
            {
                if (this.SourceAutoRangeEnabled)
                {
                    // Same derivation as AC, so in auto-range both ranges always agree.
                    var range = this.validVoltageRanges.Last();

                    if (System.Math.Abs(this.Amplitude) < range)
                        range = this.validVoltageRanges.FirstOrDefault(r => r >= System.Math.Abs(this.Amplitude));
                    this.dcVoltageRange = range;
                }

                return this.dcVoltageRange;
            }

            set
            {
                this.SourceAutoRangeEnabled = false;

                var range = this.validVoltageRanges.Last();
                if (value < range)
                    range = this.validVoltageRanges.FirstOrDefault(r => r >= value);
                this.dcVoltageRange = range;
            }
        }
        #endregion IM81Source
    }
}
