using System;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Measures
{
    /// <summary>
    /// Settings and readings shared by all measure modules. The comment on each member gives the
    /// command it maps to.
    /// </summary>
    public interface IM81MeasureDriverBase : IM81ModuleBase, IDriver
    {
        double Range { get; set; }

        MeasureMode LastMeasureMode { get; }

        MeasureFunction MeasureFunction { get; set; }

        double LastAveragingTime { get; }

        M81MeasureDisplayMode LastDisplayMode { get; set; }

        /// ***********************************************
        /// Operation Condition
        /// ***********************************************
        bool IsSettling { get; }

        /// <summary>
        /// Unlike IsSettling, this returns the last known value, so it adds no instrument traffic.
        /// </summary>
        bool IsSettlingCached { get; }

        bool Overload { get; }

        bool Unlocked { get; }

        /// <summary>
        /// Combines Overload, IsSettling and Unlocked into a single flag value.
        /// </summary>
        M81MeasureOperationStatus OperationStatus { get; }

        /// ***********************************************
        /// SCPI commands
        /// ***********************************************

        double Resolution { get; set; }

        /// <summary>
        /// INPut:FREQuency:MAXimum {numeric}
        /// </summary>
        double AcFrequencyMax { get; set; }

        /// <summary>
        /// INPut:FREQuency:MINimum {numeric}
        /// </summary>
        double AcFrequencyMin { get; set; }

        double FrequencyVoltageRange { get; set; }
        double ApertureTime { get; set; }
        double AveragingTime { get; set; }
        MeasureMode MeasureMode { get; set; }
        bool SupportsVoltageMeasurements { get; }
        bool SupportsCurrentMeasurements { get; }
        bool SupportsResistanceMeasurements { get; }
        bool FilterEnabled { get; set; }
        bool TraditionalLowpassFilterEnabled { get; set; }
        FilterCornerFrequency LowpassCornerFrequency { get; set; }
        FilterRolloff LowpassRolloff { get; set; }
        FilterCornerFrequency HighpassCornerFrequency { get; set; }

        FilterRolloff HighpassRolloff { get; set; }
        FilterOptimization FilterOptimization { get; set; }

        /// <summary>
        /// SENSe:LIA[:SOURce] S1 | S2 | S3 | RIN
        /// </summary>
        SourceChannel ReferenceSource { get; set; }

        /// <summary>
        /// [SENSe]:LIA:REFerence:HARMonic {numeric}
        /// </summary>
        int ReferenceHarmonic { get; set; }

        /// <summary>
        /// SENSe:LIA:REFerence:PHASe {angleUnit}
        /// </summary>
        double ReferencePhaseShift { get; set; }

        /// <summary>
        /// SENSe:LIA:TCONstant {numeric in seconds}
        /// </summary>
        double LockInTimeConstant { get; set; }

        /// <summary>
        /// SENSe:LIA:ROLloff 6 | 12 | 18 | 24
        /// </summary>
        LockInFilterRolloff LockInRolloff { get; set; }

        /// <summary>
        /// SENSe:LIA:HPDFilter[:STATe] 0 | 1
        /// </summary>
        bool LockInHighpassDigitalFilterEnabled { get; set; }

        /// <summary>
        /// SENSe:LIA:FIR[:STATe] 0 | 1
        /// </summary>
        [Obsolete("Use LockInAveragingFilterEnabled instead")]
        bool LockInFirEnabled { get; set; }

        /// <summary>
        /// Takes over from LockInFirEnabled; the two map to the same setting.
        /// </summary>
        bool LockInAveragingFilterEnabled { get; set; }


        /// <summary>
        /// SENSe:LIA:IIR[:STATe] 0 | 1
        /// </summary>
        [Obsolete("Use LockInLowPassFilterEnabled instead")]
        bool LockInIirEnabled { get; set; }

        /// <summary>
        /// Takes over from LockInIirEnabled.
        /// </summary>
        bool LockInLowPassFilterEnabled { get; set; }

        /// <summary>
        /// SENSe:LIA:FIR:CYCLes {numeric}
        /// </summary>
        [Obsolete("Use ReferenceCycles instead")]
        int FirCycles { get; set; }

        /// <summary>
        /// Takes over from FirCycles.
        /// </summary>
        int ReferenceCycles { get; set; }

        /// <summary>
        /// MEASure:DC?
        /// </summary>
        double Dc { get; }

        /// <summary>
        /// DATA? MDC
        /// </summary>
        double DcImmediate { get; }

        /// <summary>
        /// MEASure:RMS?
        /// </summary>
        double Rms { get; }

        /// <summary>
        /// DATA? MRMS
        /// </summary>
        double RmsImmediate { get; }

        /// <summary>
        /// MEASure:PTPeak?
        /// </summary>
        double PeakToPeak { get; }

        /// <summary>
        /// DATA? MPTPeak
        /// </summary>
        double PeakToPeakImmediate { get; }

        /// <summary>
        /// MEASure:PPEak?
        /// </summary>
        double PositivePeak { get; }

        /// <summary>
        /// DATA? MPPeak
        /// </summary>
        double PositivePeakImmediate { get; }

        /// <summary>
        /// MEASure:NPEak?
        /// </summary>
        double NegativePeak { get; }

        /// <summary>
        /// DATA? MNPeak
        /// </summary>
        double NegativePeakImmediate { get; }

        /// <summary>
        /// MEASure:X?
        /// </summary>
        double LockInX { get; }

        /// <summary>
        /// DATA? MX
        /// </summary>
        double LockInXImmediate { get; }

        /// <summary>
        /// MEASure:Y?
        /// </summary>
        double LockInY { get; }

        /// <summary>
        /// DATA? MY
        /// </summary>
        double LockInYImmediate { get; }

        /// <summary>
        /// MEASure:R?
        /// </summary>
        double LockInMagnitude { get; }

        /// <summary>
        /// DATA? MR
        /// </summary>
        double LockInMagnitudeImmediate { get; }

        /// <summary>
        /// MEASure:THeta?
        /// </summary>
        double LockInAngle { get; }

        /// <summary>
        /// DATA? MTHeta
        /// </summary>
        double LockInAngleImmediate { get; }

        /// <summary>
        /// MEASure:RFRequency?
        /// </summary>
        double LockInFrequency { get; }

        /// <summary>
        /// MEASure:LIA? [dc_mode]
        /// where [dc_mode] is one of: RMAG | DC | RMS | PPEak | NPEak | PTPeak
        /// </summary>
        LockInResult LockInMeasurement { get; }

        /// <summary>
        /// True while the lock-in reference PLL is locked.
        /// </summary>
        bool PllLockStatus { get; }

        SourceChannel ResistanceSource { get; set; }
        ResistanceMode ResistanceMode { get; set; }
        double ResistanceImmediate { get; }
        double DcResistance { get; }
        double RelativeDcResistance { get; }
        /// <summary>
        /// Baseline that RelativeDcResistance is measured against; ClearBaselineValue resets it.
        /// </summary>
        double DcResistanceRelativeBaseline { get; set; }
        double CompensatedResistance { get; }
        double ResistanceCapacitance { get; }
        double ResistanceRange { get; set; }
        bool ResistanceAutoRangeEnabled { get; set; }
        double ResistanceMagnitude { get; }
        double ResistanceInPhase { get; }
        double ResistanceQuadrature { get; }
        double ResistancePhase { get; }
        double Resistance { get; }

        /// <summary>
        /// Invalid is the value that is neither DC nor AC excitation.
        /// </summary>
        ResistanceExcitationType ResistanceExcitationType { get; set; }
        bool OptimizeResistance { get; set; }

        /// <summary>
        /// Observation time actually in use, which can differ from
        /// RequestedResistanceObservationTime.
        /// </summary>
        double ActualResistanceObservationTime { get; }
        bool ResistanceObservationTimeState { get; set; }

        /**
        ROTime
         */
        double RequestedResistanceObservationTime { get; set; }

        double ResistanceObservationTimeNoiseBandwidth { get; }

        M81MeasureDisplayMode DisplayMode { get; set; }

        /// <summary>
        /// Auto phase yhe reference phase shift for this channel
        /// It starts a lockin mode phase adjust. When complete updates ReferencePhaseShift
        /// </summary>
        void AutoPhase();

        /// <summary>
        /// Stops the operation in progress on this module.
        /// </summary>
        void Abort();

        /// ***********************************************
        /// Control
        /// ***********************************************

        void ConfigureDcMeasurement(double averagingTime = 1);

        /// <summary>
        /// The default averaging time of 1 is used when none is given.
        /// </summary>
        void ConfigureAcMeasurement(double averagingTime = 1);

        /// <summary>
        /// Applies every lock-in setting in one call. The defaults use the first harmonic with both
        /// filters on and one reference cycle.
        /// </summary>
        void ConfigureLockInMeasurement(
            SourceChannel referenceSource,
            double lockInTimeConstant,
            LockInFilterRolloff lockInRolloff,
            double referencePhaseShift, int referenceHarmonic = 1,
            bool lockInAveragingFilterEnabled = true,
            int referenceCycles = 1,
            bool lockInLowPassFilterEnabled = true);

        /// <summary>
        /// When no rolloff is given, the filter uses 12 dB/Octave.
        /// </summary>
        void ConfigureInputLowpassFilter(
            FilterCornerFrequency frequency,
            FilterRolloff rolloff = FilterRolloff.R12);

        void ConfigureInputHighpassFilter(
            FilterCornerFrequency frequency,
            FilterRolloff rolloff = FilterRolloff.R12);

        /// <summary>
        /// Runs a single resistance optimization; use OptimizeResistance to keep it running.
        /// </summary>
        void OptimizeResistanceOnce();

        void ClearBaselineValue();

        void ZeroResistance();

        /// <summary>
        /// Returns the latest result without starting a new reading; compare with Read.
        /// </summary>
        double Fetch(double timeoutInMs);

        double Read(double timeoutInMs);

        /// <summary>
        /// Starts a read without blocking. Poll ReadRunning, then take the value with ReadResult or
        /// stop with ReadAbort.
        /// </summary>
        void ReadStart();

        void ReadAbort();

        double ReadResult();

        bool ReadRunning { get; }

        /// <summary>
        /// Control the maximum time to wait for read
        /// </summary>
        double ReadTimeoutInSeconds { get; set; }

        /// <summary>
        /// Sets AcFrequencyMin and AcFrequencyMax in one call.
        /// </summary>
        void AcConfigureBandwidth(double minFreq, double maxFreq);
    }
}
