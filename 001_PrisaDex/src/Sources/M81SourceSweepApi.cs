/*
 * Exposes the sweep settings of an M81 source module and runs a simulated DC sweep on a timer.
 * Each property first checks the firmware build and the connection. It then either reads or writes
 * the simulator, or builds a SCPI command from the module's addresses and sends it through the
 * source driver. Initialize must run before any member is used, because every member reads the
 * driver and the simulator it stores. SweepType decides the command path for mode, start, stop and
 * step, so it should be set before those. StartSimulatedSweep computes every point up front,
 * applies the first at once and lets timer ticks apply the rest.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using PrisaDex.MCSPlatform.Scripting.Scripting;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Enums;

#endregion

namespace PrisaDex.Sources
{
    /// <summary>
    /// Implements sweep functionality
    /// </summary>
    public class M81SourceSweepApi : IM81SourceSweepApiProvider, IM81SourceSweepApi
    {
        /// <summary>
        /// Firmware version implementing the base sweep feature
        /// </summary>
        public const int SweepBaseFirmwareVersion = 2023031000;

        /// <summary>
        /// Firmware version implementing blanking and initial delay
        /// </summary>
        public const int BlankingAndInitialDelayFirmwareVersion = 2024031001;

        /// <summary>
        /// The timer that paces StartSimulatedSweep; its Tick handler is attached at the start of a
        /// sweep and detached again in finish.
        /// </summary>
        private readonly ITimer sweepTimer;
        private readonly ILoggerFacade logger;
        /// <summary>
        /// Both set only by Initialize; until then every property and method that reads them fails
        /// when it dereferences them.
        /// </summary>
        private IM81SourceDriverBase source;
        private IM81SourceSimulatorBase simulator;
        /// <summary>
        /// Holds the sweep type for real hardware: no SCPI command is sent for it, so it lives only
        /// in this object and selects the command addresses through SweepTypeScpiAddress.
        /// </summary>
        private SweepType sweepType;

        public M81SourceSweepApi(ITimer sweepTimer, ILoggerFacade logger)
        {
            this.sweepTimer = sweepTimer;
            this.logger = logger;
        }

        #region IM81SourceSweepApi

        /// <summary>
        /// Unlike the other properties, this never talks to the instrument. It only chooses whether
        /// mode, start, stop and step commands go to the frequency path or the amplitude path.
        /// </summary>
        public SweepType SweepType
        {
            get
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return simulator.SweepType;
                }

                return sweepType;
            }
            set
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    simulator.SweepType = value;
                }

                // The field is also updated in simulated mode, so switching a driver out of
                // simulation keeps the last type chosen.
                sweepType = value;
            }
        }

        public FrequencySweepMode FrequencySweepMode
        {
            get
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return simulator.FrequencySweepMode;
                }

                // ModeScpi depends on SweepType, so this queries the frequency mode node only when
                // SweepType is Frequency; otherwise it queries the amplitude node.
                var getScpi = ModeScpi + "?";
                var response = Query(getScpi);
                try
                {
                    // The instrument may answer with a short form of the mode name, so the first
                    // enum value whose description starts with the reply is taken. First throws
                    // InvalidOperationException when nothing matches, and that is rethrown with
                    // the raw reply in the message.
                    return Enum.GetValues(typeof(FrequencySweepMode))
                        .Cast<FrequencySweepMode>()
                        .First(m => m.GetDescription().StartsWith(response));
                }
                catch (InvalidOperationException)
                {
                    throw new InvalidOperationException("Unrecognized sweep mode response from the instrument: " + response);
                }
            }
            set
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    simulator.FrequencySweepMode = value;
                }

                var fmt = ModeScpi + " {0}";
                // The enum's description text is sent as the mode keyword, the same text the
                // getter matches replies against.
                var setScpi = string.Format(fmt, value.GetDescription());
                Write(setScpi);
            }
        }

        public AmplitudeSweepMode AmplitudeSweepMode
        {
            get
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return simulator.AmplitudeSweepMode;
                }

                // Shares ModeScpi with FrequencySweepMode; which instrument node answers depends
                // on the current SweepType.
                var getScpi = ModeScpi + "?";
                var response = Query(getScpi);
                try
                {
                    return Enum.GetValues(typeof(AmplitudeSweepMode))
                        .Cast<AmplitudeSweepMode>()
                        .First(m => m.GetDescription().StartsWith(response));
                }
                catch (InvalidOperationException)
                {
                    throw new InvalidOperationException("Unrecognized sweep mode response from the instrument: " + response);
                }
            }
            set
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    simulator.AmplitudeSweepMode = value;
                }

                var fmt = ModeScpi + " {0}";
                var setScpi = string.Format(fmt, value.GetDescription());
                Write(setScpi);
            }
        }

        public double SweepStart
        {
            get
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return simulator.SweepStart;
                }

                // With SweepType Frequency this reads ModuleScpiAddress + ":FREQ:STAR?"; otherwise
                // it reads ModuleTypeScpiAddress + ":STAR?".
                var getScpi = StartScpi + "?";
                return Query<double>(getScpi);
            }
            set
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    simulator.SweepStart = value;
                }

                // The value is formatted with the invariant culture, so the command text always
                // uses a period as the decimal separator.
                var fmt = "{0} {1}";
                var setScpi = string.Format(CultureInfo.InvariantCulture, fmt, StartScpi, value);
                Write(setScpi);
            }
        }

        public double SweepEnd
        {
            get
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return simulator.SweepEnd;
                }

                var getScpi = EndScpi + "?";
                return Query<double>(getScpi);
            }
            set
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    simulator.SweepEnd = value;
                }

                var fmt = "{0} {1}";
                // Same invariant-culture formatting as SweepStart, so a value such as 2.5 is sent
                // as "2.5" on any machine locale.
                var setScpi = string.Format(CultureInfo.InvariantCulture, fmt, EndScpi, value);
                Write(setScpi);
            }
        }

        public double SweepStep
        {
            get
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return simulator.SweepStep;
                }

                var getScpi = StepScpi + "?";
                return Query<double>(getScpi);
            }
            set
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    simulator.SweepStep = value;
                }

                var fmt = "{0} {1}";
                var setScpi = string.Format(CultureInfo.InvariantCulture, fmt, StepScpi, value);
                Write(setScpi);
            }
        }

        public SourceSweepSpacing SweepSpacing
        {
            get
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return simulator.SweepSpacing;
                }

                var getScpi = SpacingScpi + "?";
                var response = Query(getScpi);
                // Only a reply starting with "LIN" maps to Linear; any other reply, including an
                // unexpected one, is read as Logarithmic.
                return response.StartsWith("LIN") ? SourceSweepSpacing.Linear : SourceSweepSpacing.Logarithmic;
            }
            set
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                // Checked before the simulator is touched, so an InverseParameter request changes
                // neither the simulator nor the instrument.
                if (value == SourceSweepSpacing.InverseParameter)
                {
                    throw new NotSupportedException("InverseParameter is not supported for SweepSpacing");
                }

                if (IsSimulated)
                {
                    simulator.SweepSpacing = value;
                }

                var fmt = SpacingScpi + " {0}";
                // Any value that is not Linear is sent as "LOG"; InverseParameter has already been
                // rejected above.
                var spaceString = value == SourceSweepSpacing.Linear ? "LIN" : "LOG";
                var setScpi = string.Format(fmt, spaceString);
                Write(setScpi);
            }
        }


        public double SweepDwell
        {
            get
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return simulator.SweepDwell;
                }

                var getScpi = DwellScpi + "?";
                return Query<double>(getScpi);
            }
            set
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    simulator.SweepDwell = value;
                }

                // The dwell set here is also the tick interval, in seconds, that
                // StartSimulatedSweep uses between points.
                var fmt = "{0} {1}";
                var setScpi = string.Format(CultureInfo.InvariantCulture, fmt, DwellScpi, value);
                Write(setScpi);
            }
        }

        public double SweepTime
        {
            get
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return simulator.SweepTime;
                }

                var getScpi = TimeScpi + "?";
                return Query<double>(getScpi);
            }
            set
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    simulator.SweepTime = value;
                }

                var fmt = "{0} {1}";
                var setScpi = string.Format(CultureInfo.InvariantCulture, fmt, TimeScpi, value);
                Write(setScpi);
            }
        }

        public int SweepPoints
        {
            get
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return simulator.SweepPoints;
                }

                var getScpi = PointsScpi + "?";
                return Query<int>(getScpi);
            }
            set
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    simulator.SweepPoints = value;
                }

                var fmt = "{0} {1}";
                // Formatted with the invariant culture like the other numeric setters, so the
                // point count is written as plain digits.
                var setScpi = string.Format(CultureInfo.InvariantCulture, fmt, PointsScpi, value);
                Write(setScpi);
            }
        }

        /// <summary>
        /// Read-only: the sweep becomes active through the instrument or, in simulation, through
        /// StartSimulatedSweep and its finish step.
        /// </summary>
        public bool SweepActive
        {
            get
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return simulator.SweepActive;
                }

                // SweepActiveScpi already ends in "?", so no suffix is added here.
                var getScpi = SweepActiveScpi ?? "";
                return ScpiUtilities.FromScpi(Query(getScpi));
            }
        }

        public bool SweepRoundTrip
        {
            get
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return simulator.SweepRoundTrip;
                }

                var getScpi = RoundTripScpi + "?";
                return ScpiUtilities.FromScpi(Query(getScpi));
            }
            set
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    simulator.SweepRoundTrip = value;
                }

                var fmt = RoundTripScpi + " {0}";
                var setScpi = string.Format(fmt, value.ToScpi());
                Write(setScpi);
            }
        }

        public bool SweepDown
        {
            get
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return simulator.SweepDown;
                }

                var getScpi = DirectionScpi + "?";
                // A reply starting with "DOWN" means downward; every other reply is read as
                // upward.
                return Query(getScpi).StartsWith("DOWN");
            }
            set
            {
                ThrowIfFwVersionLess(SweepBaseFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    simulator.SweepDown = value;
                }

                // The flag maps to the direction keyword: true gives "DOWN" and false gives "UP".
                var scpiVal = value ? "DOWN" : "UP";
                var fmt = DirectionScpi + " {0}";
                var setScpi = string.Format(fmt, scpiVal);
                Write(setScpi);
            }
        }

        public double UserBlankingDelay
        {
            get
            {
                // Needs the newer blanking and delay build, so a device at
                // SweepBaseFirmwareVersion that has the other sweep properties still throws here.
                ThrowIfFwVersionLess(BlankingAndInitialDelayFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return simulator.UserBlankingDelay;
                }

                var getScpi = UserBlankingDelayScpi + "?";
                return Query<double>(getScpi);
            }
            set
            {
                ThrowIfFwVersionLess(BlankingAndInitialDelayFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    simulator.UserBlankingDelay = value;
                }

                var fmt = "{0} {1}";
                var setScpi = string.Format(CultureInfo.InvariantCulture, fmt, UserBlankingDelayScpi, value);
                Write(setScpi);
            }
        }

        public double InitialDelay
        {
            get
            {
                // Same newer firmware gate as UserBlankingDelay.
                ThrowIfFwVersionLess(BlankingAndInitialDelayFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    return simulator.InitialDelay;
                }

                var getScpi = InitialDelayScpi + "?";
                return Query<double>(getScpi);
            }
            set
            {
                ThrowIfFwVersionLess(BlankingAndInitialDelayFirmwareVersion);
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    simulator.InitialDelay = value;
                }

                var fmt = "{0} {1}";
                var setScpi = string.Format(CultureInfo.InvariantCulture, fmt, InitialDelayScpi, value);
                Write(setScpi);
            }
        }

        #endregion

        #region Private methods

        //native scpi interface expect SOUR[#]:FREQ for frequency, but SOUR[#] for amplitude sweep
        private string ModeScpi => SweepTypeScpiAddress + ":MODE";
        /// <summary>
        /// These three also go through SweepTypeScpiAddress, so they follow the current SweepType
        /// the same way ModeScpi does.
        /// </summary>
        private string StartScpi => SweepTypeScpiAddress + ":STAR";
        private string EndScpi => SweepTypeScpiAddress + ":STOP";
        private string StepScpi => SweepTypeScpiAddress + ":STEP";

        //all other scpi commands for sweep only use SOUR[#] regardless of sweep type
        private string SpacingScpi => ModuleScpiAddress + ":SWE:SPAC";
        private string DwellScpi => ModuleScpiAddress + ":SWE:DWEL";
        private string TimeScpi => ModuleScpiAddress + ":SWE:TIME";
        private string PointsScpi => ModuleScpiAddress + ":SWE:POIN";
        private string SweepActiveScpi => ModuleScpiAddress + ":SWE?";
        private string RoundTripScpi => ModuleScpiAddress + ":SWE:DIR:RTR";
        private string DirectionScpi => ModuleScpiAddress + ":SWE:DIR";
        private string UserBlankingDelayScpi => ModuleScpiAddress + ":SWE:BLAN";
        private string InitialDelayScpi => ModuleScpiAddress + ":SWE:INIT";

        /// <summary>
        /// Addresses are read from the driver on each use rather than cached, so they always
        /// reflect the driver passed to Initialize.
        /// </summary>
        private string ModuleScpiAddress => source.ModuleScpiAddress;
        /// <summary>
        /// Frequency sweeps append ":FREQ" to the module address, and amplitude sweeps use the
        /// module-type address instead.
        /// </summary>
        private string SweepTypeScpiAddress => SweepType == SweepType.Frequency ? source.ModuleScpiAddress + ":FREQ" : source.ModuleTypeScpiAddress;
        private bool IsSimulated => source.IsSimulated;

        #endregion Private methods

        #region Public Methods

        /// <summary>
        /// Must be called before any other member; it may be called again to point this object at a
        /// different driver and simulator.
        /// </summary>
        public void Initialize(IM81SourceDriverBase driver, IM81SourceSimulatorBase sim)
        {
            source = driver;
            simulator = sim;
        }

        /// <summary>
        /// Returns once the first point is applied; the remaining points are applied later by timer
        /// ticks, so the caller should poll SweepActive or cancel through the token.
        /// </summary>
        public void StartSimulatedSweep(DataAcquisitionApi api, System.Threading.CancellationToken cancellationToken)
        {
            // Logs the message under the source's name, then throws, so the code after a failed
            // check never runs.
            void fail(string msg)
            {
                logger.Log(source.Name + " simulated sweep error: " + msg);
                throw new InvalidOperationException(msg);
            }

            if (!IsSimulated)
            {
                fail("Must be in simulated mode to start a simulated sweep");
            }

            if (simulator.Shape != SourceShape.Dc)
            {
                fail("Only DC supported for sweeps");
            }

            // The list is built once here from the current settings, so later changes to start,
            // end, points or spacing do not affect a running sweep.
            var points = calculateSweepPoints();
            // The setter is chosen once here, so changing SweepType mid-sweep does not switch what
            // the remaining points are written to.
            var setFrequencyOrAmplitude = getSetter();
            simulator.SweepActive = true;
            // The first point is applied right away instead of waiting one dwell for the first
            // tick.
            setFrequencyOrAmplitude(points[0]);
            // Captured by tick, so each tick advances the same counter. With three points, tick
            // one applies index 1 and tick two applies index 2, and that reaches the count and
            // finishes.
            var pointIndex = 1;
            // A single-point sweep ends here without ever starting the timer.
            if (pointIndex == points.Count)
            {
                finish();
                return;
            }

            // now set the timer up and run it in the background
            sweepTimer.Tick += tick;
            // SweepDwell is re-read through the public getter, which again checks firmware and
            // connection before giving the simulator's dwell.
            sweepTimer.Interval = TimeSpan.FromSeconds(SweepDwell);
            sweepTimer.Start();

            // helper methods
            List<double> calculateSweepPoints()
            {
                // For a downward sweep the end and start are swapped, so the points run from
                // SweepEnd toward SweepStart.
                var start = SweepDown ? SweepEnd : SweepStart;
                var end = SweepDown ? SweepStart : SweepEnd;
                var travel = SweepRoundTrip ? LoopTravel.RoundTrip : LoopTravel.OneWay;
                // Linear spacing uses LoopByPoints and any other spacing uses LoopLogSpacing, each
                // given the point count and whether to travel one way or round trip.
                return (SweepSpacing == SourceSweepSpacing.Linear ? api.LoopByPoints(start, end, SweepPoints, travel) : api.LoopLogSpacing(start, end, SweepPoints, travel))
                    .ToList();
            }

            Action<double> getSetter()
            {
                // The cast on the second lambda gives the conditional expression a delegate type,
                // since two bare lambdas have none.
                return SweepType == SweepType.Frequency ? (val => simulator.Frequency = val) : (Action<double>)(val => simulator.Amplitude = val);
            }

            void tick(object sender, EventArgs e)
            {
                // Cancellation is checked only when a tick arrives, so a cancelled sweep stops at
                // the next tick without applying another point.
                if (cancellationToken.IsCancellationRequested)
                {
                    finish();
                    return;
                }
                
                setFrequencyOrAmplitude(points[pointIndex++]);
                if (pointIndex == points.Count)
                {
                    finish();
                }
            }

            // Detaches the handler before stopping, so a reused timer does not run this sweep's
            // tick during a later sweep; SweepActive is cleared last.
            void finish()
            {
                sweepTimer.Tick -= tick;
                sweepTimer.Stop();
                simulator.SweepActive = false;
            }
        }

        public void ResetSimulatedSweep()
        {
            // Delegates to the simulator only; nothing is sent to the instrument.
            simulator.SweepReset();
        }

        #endregion Public Methods

        #region Private Methods

        private void Write(string command) => source.Write(command);
        private string Query(string command) => source.Query(command);
        /// <summary>
        /// The property getters pass a complete command here and no arguments.
        /// </summary>
        private T Query<T>(string fmt, params object[] args) => source.Query<T>(fmt, args);

        private void ThrowIfNotConnected()
        {
            if (!source.Connected)
            {
                throw new InvalidOperationException("The device " + source.Name + " (" + source.DriverName +
                                                    ") must be connected before this operation can be performed");
            }
        }

        /// <summary>
        /// CallerMemberName fills in the property name of the accessor that called it, such as
        /// "UserBlankingDelay", and "Operation" is used if no name arrives. Simulated devices skip
        /// the check. For example, firmware 2023031000 passes the base check but fails against
        /// 2024031001.
        /// </summary>
        private void ThrowIfFwVersionLess(int targetFwVersion, [CallerMemberName] string callerName = null)
        {
            if (IsSimulated || source.FirmwareVersion >= targetFwVersion)
            {
                return;
            }

            var name = callerName ?? "Operation";
            throw new InvalidOperationException(
                $"{name} on \"{source.Name}\" requires firmware build {targetFwVersion}.  You have {source.FirmwareVersion} installed.");
        }

        #endregion Private Methods
    }
}
