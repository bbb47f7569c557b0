/*
 * Drives a current and voltage source over SCPI, or a simulator in its place. Its scriptable
 * properties each read or write one setting. Every property first checks the connection, then uses
 * the simulator when IsSimulated is set and otherwise sends a SCPI query or write through the base
 * class. Connecting builds the simulator if one is needed, pushes the stored settings in a fixed
 * order and starts a 500 ms refresh timer whose ticks read values back. Those getters publish to
 * data channels that exist only once the monitor pane has been built. Amplitudes can be handled as
 * RMS or peak, a mode kept only in the driver.
 */
namespace PrisaDex
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;
    using PrisaDex.MLInfrastructure;
    using PrisaDex.MLInfrastructure.Enums;
    using PrisaDex.MLInfrastructure.Interfaces;
    using PrisaDex.MLInfrastructure.Types;
    using MCSPlatformCommon;
    using MCSPlatformCommon.Communicators;
    using MCSPlatformCommon.DataFeed;
    using MCSPlatformCommon.Drivers;
    using static MCSPlatformCommon.Drivers.ScpiUtilities;
    using MCSPlatformCommon.Models;
    using MCSPlatformCommon.Settings;
    using ITimer = PrisaDex.MLInfrastructure.Interfaces.ITimer;

    [Scriptable]
    public sealed class Ls155Driver : InstrumentDriverBase, ISource
    {
        public const string HelpTarget = "Ls155DriverModule";
        /// <summary>
        /// These names double as keys in DataChannels, so each must differ from the others.
        /// </summary>
        private const string CurrentOutputDataChannelName = "Current";
        private const string VoltageOutputDataChannelName = "Voltage";
        private const string FrequencyDataChannelName = "Frequency";
        private const string PhaseDataChannelName = "Phase";
        private const string DCOffsetDataChannelName = "DCOffset";
        private const string RangeDataChannelName = "Range";

        /// <summary>
        /// Used both as the refresh timer interval and as the refresh period handed to each data
        /// channel.
        /// </summary>
        private const int RefreshTimeInMs = 500;
        /// <summary>
        /// ApplySettings looks for this substring in the identification reply. Its presence turns
        /// on AC support, which gates the Sine shape and the AC value mode.
        /// </summary>
        private const string ACSignature = "155-AC";
        private readonly Func<Ls155Settings> settingsFactory;
        /// <summary>
        /// Builds a simulator from the current settings each time a simulated connection opens.
        /// </summary>
        private readonly Func<Ls155Settings, Ls155Simulator> simulatorFactory;
        private readonly ILoggerFacade platformLogger;
        private readonly CancellationTokenSource cancellationTokenSource;
        private readonly IDataFeedEngine dataFeedEngine;
        private readonly ITimer refreshTimer;
        /// <summary>
        /// Set while a tick runs, so a tick that fires before the previous one finishes returns at
        /// once.
        /// </summary>
        private bool inTimerTick;
        /// <summary>
        /// Held only by the driver and never sent to the instrument. It starts at the enum's
        /// default value, is not reset on disconnect, and decides whether amplitudes are converted
        /// between RMS and peak.
        /// </summary>
        private AcValueMode acValueMode;

        private DataChannel currentOutputDataChannel;
        private DataChannel voltageOutputDataChannel;
        private DataChannel frequencyDataChannel;
        private DataChannel dcOffsetDataChannel;
        private DataChannel phaseDataChannel;
        private DataChannel rangeDataChannel;

        /// <summary>
        /// Bit meanings of the questionable condition register. A reply of 257 casts to
        /// VoltageSourceCurrentLimit | CalibrationError, and 3 sets both limit and compliance bits.
        /// Bits not listed here survive the cast as unnamed values.
        /// </summary>
        [Scriptable]
        [Flags]
        public enum QuestionableRegisterFlags
        {
            [System.ComponentModel.Description("No error")]
            None = 0,
            [System.ComponentModel.Description("Voltage source in current limit")]
            VoltageSourceCurrentLimit = (1 << 0),
            [System.ComponentModel.Description("Current source in voltage compliance")]
            CurrentSourceVoltageCompliance = (1 << 1),
            [System.ComponentModel.Description("Calibration error")]
            CalibrationError = (1 << 8),
            [System.ComponentModel.Description("Inter processor communication error")]
            ProcessorCommunicationError = (1 << 9),
        }

        /// <summary>
        /// Subscribes to the timer tick here but leaves the timer stopped until a connection
        /// succeeds. IsAcSupported starts true and stays so until ApplySettings reads the real
        /// answer from the identification reply.
        /// </summary>
        public Ls155Driver(IScpiCommunicator communicator, ITimer refreshTimer, Func<Ls155Settings> settingsFactory, Func<Ls155Settings, Ls155Simulator> simulatorFactory, IDataFeedEngine dataFeedEngine, ILoggerFacade platformLogger)
            : base(communicator)
        {
            this.refreshTimer = refreshTimer;
            this.refreshTimer.Interval = TimeSpan.FromMilliseconds(RefreshTimeInMs);
            this.refreshTimer.Tick += this.RefreshTimer_Tick;
            this.settingsFactory = settingsFactory;
            this.simulatorFactory = simulatorFactory;
            this.platformLogger = platformLogger;

            this.DriverName = "Ls155";
            this.Description = "PrisaDex 155 AC/DC current and voltage source";
            // The reported version is the assembly version of this driver, not of the instrument.
            this.Version = Assembly.GetAssembly(this.GetType()).GetName().Version.ToString();
            this.cancellationTokenSource = null;
            this.IsAcSupported = true;
            this.dataFeedEngine = dataFeedEngine;
        }

        public StatusRegister Status
        {
            get
            {
                this.ThrowIfNotConnected();
                // Casts the integer reply of the IEEE 488.2 status byte query to StatusRegister.
                return (StatusRegister)this.Query<int>("*STB?");
            }
        }

        /// <summary>
        /// Created on each connect when IsSimulated is set and set back to null on disconnect;
        /// every simulated branch reads or writes it.
        /// </summary>
        public Ls155Simulator Simulator { get; private set; }

        public override string DriverName { get; }

        public override string FriendlyName
        {
            get
            {
                return "PrisaDex 155";
            }
        }

        /// <summary>
        /// Data channel that publishes the current output by the instrument.
        /// </summary>
        public IDataChannel CurrentOutputDataChannel
        {
            get
            {
                return this.currentOutputDataChannel;
            }

            // The setters cast to DataChannel, so only that type can be assigned;
            // InstantiateDataChannels is the only caller.
            private set
            {
                this.currentOutputDataChannel = (DataChannel)value;
            }
        }

        /// <summary>
        /// Data channel that publishes the voltage output by the instrument.
        /// </summary>
        public IDataChannel VoltageOutputDataChannel
        {
            get
            {
                return this.voltageOutputDataChannel;
            }

            private set
            {
                this.voltageOutputDataChannel = (DataChannel)value;
            }
        }

        /// <summary>
        /// Data channel that publishes the output frequency of the instrument.
        /// </summary>
        public IDataChannel FrequencyDataChannel
        {
            get
            {
                return this.frequencyDataChannel;
            }

            private set
            {
                this.frequencyDataChannel = (DataChannel)value;
            }
        }

        /// <summary>
        /// Data channel that publishes the DC offset of the instrument.
        /// </summary>
        public IDataChannel DCOffsetDataChannel
        {
            get
            {
                return this.dcOffsetDataChannel;
            }

            private set
            {
                this.dcOffsetDataChannel = (DataChannel)value;
            }
        }

        /// <summary>
        /// Data channel that publishes the phase of the instrument.
        /// </summary>
        public IDataChannel PhaseDataChannel
        {
            get
            {
                return this.phaseDataChannel;
            }

            private set
            {
                this.phaseDataChannel = (DataChannel)value;
            }
        }

        /// <summary>
        /// Data channel that publishes the current/voltage range of the instrument.
        /// </summary>
        public IDataChannel RangeDataChannel
        {
            get
            {
                return this.rangeDataChannel;
            }

            private set
            {
                this.rangeDataChannel = (DataChannel)value;
            }
        }

        public override bool Connected
        {
            get
            {
                return base.Connected;
            }

            set
            {
                // Setting the state it already has does nothing, so a second connect neither
                // re-applies settings nor restarts the timer.
                if (this.Connected == value)
                {
                    return;
                }

                base.Connected = value;

                if (value)
                {
                    // The simulator must exist before ApplySettings runs, because each setter it
                    // calls routes to the simulator when IsSimulated is set.
                    if (this.IsSimulated)
                    {
                        this.Simulator = this.simulatorFactory(this.Ls155Settings);
                    }

                    this.Log("Connected", Category.Info);

                    // If ApplySettings throws, the driver is disconnected again and the exception
                    // is passed on, so the timer never starts and OnConnectedComplete is never called.
                    try
                    {
                        this.ApplySettings();
                    }
                    catch
                    {
                        this.Connected = false;
                        throw;
                    }

                    // The timer starts only after the settings are in place, so the first tick
                    // reads back the applied values.
                    this.refreshTimer.Start();
                    this.OnConnectedComplete();
                }
                else
                {
                    // The timer is stopped first, so any later tick sees IsEnabled false and
                    // returns before touching the instrument.
                    this.refreshTimer.Stop();
                    base.Connected = false;
                    // Each channel is marked inactive and cleared, so displays do not keep the
                    // last reading from the closed connection.
                    foreach (var dataChannel in this.DataChannels.Values)
                    {
                        dataChannel.SetInactiveAndClearValue();
                    }

                    this.Log("Disconnected", Category.Info);
                    this.Simulator = null;
                }
            }
        }

        /// <summary>
        /// Peak amplitude is stored on the instrument; the driver converts to and from RMS on its
        /// own side. The conversion applies only when the shape is Sinusoid and the mode is Rms.
        /// </summary>
        [Scriptable]
        public double VoltageAmplitude
        {
            get
            {
                this.ThrowIfNotConnected();
                double value;
                if (this.IsSimulated)
                {
                    // The simulated branch checks Simulator.Shape directly; the hardware branch
                    // below uses the Shape property, which is itself a query.
                    value = this.AcValueMode == AcValueMode.Rms && this.Simulator.Shape == SourceShape.Sine ? MathHelper.ToRms(this.Simulator.VoltageAmplitude) : this.Simulator.VoltageAmplitude;
                    // Reading also publishes the value. The null check skips publishing until
                    // AddToMonitorPane has created the channels.
                    this.voltageOutputDataChannel?.UpdateCurrentValue(value);
                    return value;
                }

                value = this.Query<double>("SOURce:VOLTage?");
                // Shape is tested before the mode, so on hardware every read sends a second query
                // for the shape, even in Peak mode.
                if (this.Shape == SourceShape.Sine && this.AcValueMode == AcValueMode.Rms)
                {
                    value = MathHelper.ToRms(value);
                }

                this.voltageOutputDataChannel?.UpdateCurrentValue(value);
                return value;
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    // The simulator holds the peak value: in Rms mode with a sine shape, FromRms
                    // turns the requested RMS value into that peak.
                    this.Simulator.VoltageAmplitude = this.AcValueMode == AcValueMode.Rms && this.Simulator.Shape == SourceShape.Sine ? MathHelper.FromRms(value) : value;
                    return;
                }

                if (this.Shape == SourceShape.Sine && this.AcValueMode == AcValueMode.Rms)
                {
                    value = MathHelper.FromRms(value);
                }

                // FormattableString.Invariant keeps a period as the decimal separator whatever the
                // current culture, so 1.5 is never sent as 1,5.
                this.Write(FormattableString.Invariant($"SOURce:VOLTage {value}"));
            }
        }

        /// <summary>
        /// Mirrors VoltageAmplitude for current: the same RMS conversion for a sine shape in Rms
        /// mode, and publishing to the current channel on every read.
        /// </summary>
        [Scriptable]
        public double CurrentAmplitude
        {
            get
            {
                this.ThrowIfNotConnected();
                double value;
                if (this.IsSimulated)
                {
                    value = this.AcValueMode == AcValueMode.Rms && this.Simulator.Shape == SourceShape.Sine ? MathHelper.ToRms(this.Simulator.CurrentAmplitude) : this.Simulator.CurrentAmplitude;
                    this.currentOutputDataChannel?.UpdateCurrentValue(value);
                    return value;
                }

                value = this.Query<double>("SOURce:CURRent?");
                if (this.Shape == SourceShape.Sine && this.AcValueMode == AcValueMode.Rms)
                {
                    value = MathHelper.ToRms(value);
                }

                this.currentOutputDataChannel?.UpdateCurrentValue(value);
                return value;
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.Simulator.CurrentAmplitude = this.AcValueMode == AcValueMode.Rms && this.Simulator.Shape == SourceShape.Sine ? MathHelper.FromRms(value) : value;
                    return;
                }

                if (this.Shape == SourceShape.Sine && this.AcValueMode == AcValueMode.Rms)
                {
                    value = MathHelper.FromRms(value);
                }

                this.Write(FormattableString.Invariant($"SOURce:CURRent {value}"));
            }
        }

        /// <summary>
        /// A read publishes to the frequency channel. A write sends the value unchanged, with no
        /// RMS handling.
        /// </summary>
        [Scriptable]
        public double Frequency
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.frequencyDataChannel?.UpdateCurrentValue(this.Simulator.Frequency);
                    return this.Simulator.Frequency;
                }

                var value = this.Query<double>("SOURce:FREQuency?");
                this.frequencyDataChannel?.UpdateCurrentValue(value);
                return value;
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.Simulator.Frequency = value;
                    return;
                }

                this.Write(FormattableString.Invariant($"SOURce:FREQuency {value}"));
            }
        }

        /// <summary>
        /// Taken in degrees, as the Current and Voltage overloads pass phaseInDegrees here. Reads
        /// publish to the phase channel.
        /// </summary>
        [Scriptable]
        public double Phase
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.phaseDataChannel?.UpdateCurrentValue(this.Simulator.Phase);
                    return this.Simulator.Phase;
                }

                var value = this.Query<double>("SOURce:PHASe?");
                this.phaseDataChannel?.UpdateCurrentValue(value);
                return value;
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.Simulator.Phase = value;
                    return;
                }

                this.Write(FormattableString.Invariant($"SOURce:PHASe {value}"));
            }
        }

        [Scriptable]
        public bool AutoRangeEnabled
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    return this.Simulator.AutoRange;
                }

                // The three queries go out in one line, separated by semicolons; the leading colon
                // returns each later command to the root of the SCPI tree. For a reply such as
                // CURRENT;1;0, the split gives three parts and parts[1], the current auto-range
                // flag, is used. Any other mode uses parts[2], the voltage flag.
                string[] parts = this.Query("SOURce:FUNCtion:MODE?;:SOURce:CURRent:RANGe:AUTO?;:SOURce:VOLTage:RANGe:AUTO?").ToUpper().Split(';');
                return ScpiUtilities.FromScpi(parts[0] == "CURRENT" ? parts[1] : parts[2]);
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.Simulator.AutoRange = value;
                    return;
                }

                var s = ScpiUtilities.ToScpi(value);
                // Writes the same state to both the current and the voltage auto range in one
                // line, so the choice holds whichever mode is active.
                this.Write($"SOURce:CURRent:RANGe:AUTO {s};:SOURce:VOLTage:RANGe:AUTO {s}");
            }
        }

        /// <summary>
        /// Current and voltage ranges share one range channel, so the channel shows whichever was
        /// read last; the refresh tick reads only the range for the active mode.
        /// </summary>
        [Scriptable]
        public double CurrentRange
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.rangeDataChannel?.UpdateCurrentValue(this.Simulator.CurrentRange);
                    return this.Simulator.CurrentRange;
                }

                var value = this.Query<double>("SOURce:CURRent:RANGe?");
                this.rangeDataChannel?.UpdateCurrentValue(value);
                return value;
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.Simulator.CurrentRange = value;
                    return;
                }

                this.Write(FormattableString.Invariant($"SOURce:CURRent:RANGe {value}"));
            }
        }

        [Scriptable]
        public double VoltageRange
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.rangeDataChannel?.UpdateCurrentValue(this.Simulator.VoltageRange);
                    return this.Simulator.VoltageRange;
                }

                double value = this.Query<double>("SOURce:VOLTage:RANGe?");
                this.rangeDataChannel?.UpdateCurrentValue(value);
                return value;
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.Simulator.VoltageRange = value;
                    return;
                }

                this.Write(FormattableString.Invariant($"SOURce:VOLTage:RANGe {value}"));
            }
        }

        /// <summary>
        /// Writes the instrument's current limit. In simulation it maps to Simulator.MaxCurrent,
        /// which is separate from this driver's constant MaxCurrent property.
        /// </summary>
        [Scriptable]
        public double CurrentLimit
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    return this.Simulator.MaxCurrent;
                }

                var value = this.Query<double>("SOURce:CURRent:LIMit?");
                return value;
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.Simulator.MaxCurrent = value;
                    return;
                }

                this.Write(FormattableString.Invariant($"SOURce:CURRent:LIMit {value}"));
            }
        }

        [Scriptable]
        public double VoltageLimit
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    return this.Simulator.MaxVoltage;
                }

                var value = this.Query<double>("SOURce:VOLTage:LIMit?");
                return value;
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.Simulator.MaxVoltage = value;
                    return;
                }

                this.Write(FormattableString.Invariant($"SOURce:VOLTage:LIMit {value}"));
            }
        }

        [Scriptable]
        public double CurrentCompliance
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    return this.Simulator.CurrentCompliance;
                }

                var value = this.Query<double>("SOURce:VOLTage:PROTection?");
                return value;
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.Simulator.CurrentCompliance = value;
                    return;
                }

                this.Write(FormattableString.Invariant($"SOURce:VOLTage:PROTection {value}"));
            }
        }

        [Scriptable]
        public double VoltageCompliance
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    return this.Simulator.VoltageCompliance;
                }

                var value = this.Query<double>("SOURce:CURRent:PROTection?");
                return value;
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.Simulator.VoltageCompliance = value;
                    return;
                }

                this.Write(FormattableString.Invariant($"SOURce:CURRent:PROTection {value}"));
            }
        }

        [Scriptable]
        public bool AcHighVoltageComplianceEnabled
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    return this.Simulator.AcHighVoltageComplianceEnabled;
                }

                // True only when the reply is exactly the text 100; any other reply, including 10,
                // reads as false.
                return this.Query("SOURce:CURRent:AC:VRANGE?") == "100";
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.Simulator.AcHighVoltageComplianceEnabled = value;
                    return;
                }

                // Only the two values 100 and 10 are ever written here.
                var s = value ? "100" : "10";
                this.Write($"SOURce:CURRent:AC:VRANGE {s}");
            }
        }

        /// <summary>
        /// Shares the DC offset channel with VoltageDcOffset, so the channel holds whichever offset
        /// was read last.
        /// </summary>
        [Scriptable]
        public double CurrentDcOffset
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.dcOffsetDataChannel?.UpdateCurrentValue(this.Simulator.CurrentOffset);
                    return this.Simulator.CurrentOffset;
                }

                var value = this.Query<double>("SOURce:CURRent:OFFSet?");
                this.dcOffsetDataChannel?.UpdateCurrentValue(value);
                return value;
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.Simulator.CurrentOffset = value;
                    return;
                }

                this.Write(FormattableString.Invariant($"SOURce:CURRent:OFFSet {value}"));
            }
        }

        [Scriptable]
        public double VoltageDcOffset
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.dcOffsetDataChannel?.UpdateCurrentValue(this.Simulator.VoltageOffset);
                    return this.Simulator.VoltageOffset;
                }

                var value = this.Query<double>("SOURce:VOLTage:OFFSet?");
                this.dcOffsetDataChannel?.UpdateCurrentValue(value);
                return value;
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.Simulator.VoltageOffset = value;
                    return;
                }

                this.Write(FormattableString.Invariant($"SOURce:VOLTage:OFFSet {value}"));
            }
        }

        /// <summary>
        /// ApplySettings sets this from the identification reply; ThrowIfNotAC checks it before any
        /// AC-only action.
        /// </summary>
        [Scriptable]
        public bool IsAcSupported { get; private set; }

        /// <summary>
        /// ScpiUtilities converts between bool and the SCPI text form in both directions.
        /// </summary>
        [Scriptable]
        public bool OutputEnabled
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    return this.Simulator.OutputEnabled;
                }

                return ScpiUtilities.FromScpi(this.Query("OUTPut:STATe?"));
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.Simulator.OutputEnabled = value;
                    return;
                }

                var s = ScpiUtilities.ToScpi(value);
                this.Write($"OUTPut:STATe {s}");
            }
        }

        /// <summary>
        /// On hardware this uses the same OUTPut:STATe command as OutputEnabled. ApplySettings
        /// applies the SourceEnable setting through OutputEnabled, not through this property.
        /// </summary>
        [Scriptable]
        public bool SourceEnable
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    return this.Simulator.SourceEnable;
                }

                return ScpiUtilities.FromScpi(this.Query("OUTPut:STATe?"));
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.Simulator.SourceEnable = value;
                    return;
                }

                var s = ScpiUtilities.ToScpi(value);
                this.Write($"OUTPut:STATe {s}");
            }
        }

        [Scriptable]
        public SourceShape Shape
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    return this.Simulator.Shape;
                }

                // Only DC and SINUSOID are recognised, compared without regard to case; any other
                // reply throws rather than guessing a shape.
                string value = this.Query<string>("SOURce:FUNCtion:SHAPE?");
                switch (value.ToUpper())
                {
                    case "DC":
                        return SourceShape.Dc;
                    case "SINUSOID":
                        return SourceShape.Sine;
                    default:
                        throw new InstrumentCommunicationException(this.Name, $"Unexpected mode {value} returned");
                }
            }

            set
            {
                this.ThrowIfNotConnected();
                // The current shape is read first, which is a query on hardware. Asking for the
                // shape already in effect therefore sends nothing and skips the AC check.
                if (this.Shape == value)
                {
                    return;
                }

                // Sine needs AC support. The next check then rejects every shape other than Sine
                // and Dc with InvalidOperationException.
                if (value == SourceShape.Sine)
                {
                    this.ThrowIfNotAC();
                }

                if (value != SourceShape.Sine && value != SourceShape.Dc)
                {
                    throw new InvalidOperationException($"This instrument does not support the {value.GetDescription()} shape");
                }

                if (this.IsSimulated)
                {
                    this.Simulator.Shape = value;
                    return;
                }

                // Any value that passed the checks is Dc or Sine, so the other branch always means
                // sinusoid.
                string mode = value == SourceShape.Dc ? "DC" : "SINusoid";
                this.Write($"SOURce:FUNCtion:SHAPE {mode}");
            }
        }

        /// <summary>
        /// Builds a new list on each call. Before the first connect, IsAcSupported is still true
        /// from the constructor, so both shapes are listed.
        /// </summary>
        public List<SourceShape> AvailableSourceShapes
        {
            get
            {
                if (!this.IsAcSupported)
                {
                    return new List<SourceShape> { SourceShape.Dc };
                }

                return new List<SourceShape> { SourceShape.Dc, SourceShape.Sine };
            }
        }

        [Scriptable]
        public AcValueMode AcValueMode
        {
            get
            {
                this.ThrowIfNotConnected();
                return this.acValueMode;
            }

            // Needs a connection and AC support but sends nothing; the mode only changes how later
            // amplitude reads and writes are converted.
            set
            {
                this.ThrowIfNotConnected();
                this.ThrowIfNotAC();
                this.acValueMode = value;
            }
        }

        /// <summary>
        /// Written once per refresh tick; it picks which range and offset that tick reads.
        /// </summary>
        public SourceMode LastSourceMode { get; private set; }

        [Scriptable]
        public SourceMode SourceMode
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    return this.Simulator.Mode;
                }

                string value = this.Query<string>("SOURce:FUNCtion:MODE?");
                switch (value.ToUpper())
                {
                    case "VOLTAGE":
                        return SourceMode.Voltage;
                    case "CURRENT":
                        return SourceMode.Current;
                    default:
                        throw new InstrumentCommunicationException(this.Name, $"Unexpected mode {value} returned");
                }
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.Simulator.Mode = value;
                    return;
                }

                // Any value other than Voltage is written as current.
                string mode = value == SourceMode.Voltage ? "VOLTage" : "CURRent";
                this.Write($"SOURce:FUNCtion:MODE {mode}");
            }
        }

        [Scriptable]
        public bool IsCurrentSource
        {
            get
            {
                return true;
            }
        }

        [Scriptable]
        public bool IsVoltageSource
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// This and the other fixed capability values are returned without a connection check, and
        /// none is sent to the instrument.
        /// </summary>
        [Scriptable]
        public double MaxCurrent
        {
            get
            {
                return 0.1;
            }
        }

        [Scriptable]
        public double MaxVoltage
        {
            get
            {
                return 100;
            }
        }

        [Scriptable]
        public double MinFrequency
        {
            get
            {
                return .1;
            }
        }

        [Scriptable]
        public double MaxFrequency
        {
            get
            {
                return 100000;
            }
        }

        [Scriptable]
        public TerminalPosition ActiveTerminals
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    return this.Simulator.ActiveTerminals;
                }

                string value = this.Query<string>("ROUTe:TERMinals?");
                switch (value.ToUpper())
                {
                    case "REAR":
                        return TerminalPosition.Rear;
                    case "FRONT":
                        return TerminalPosition.Front;
                    default:
                        throw new InstrumentCommunicationException(this.Name, $"Unexpected terminal position {value} returned");
                }
            }

            set
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    this.Simulator.ActiveTerminals = value;
                    return;
                }

                // Any value other than Front is written as REAR.
                string s = value == TerminalPosition.Front ? "FRONt" : "REAR";
                this.Write($"ROUTe:TERMinals {s}");
            }
        }

        [Scriptable]
        public QuestionableRegisterFlags QuestionableRegister
        {
            get
            {
                this.ThrowIfNotConnected();
                if (this.IsSimulated)
                {
                    // Simulation never reports a questionable condition.
                    return QuestionableRegisterFlags.None;
                }

                return (QuestionableRegisterFlags)this.Query<int>("STATus:QUEStionable:CONDition?");
            }
        }

        [Scriptable]
        public bool InCompliance
        {
            get
            {
                return false;
            }
        }

        [Scriptable]
        public double ComplianceLimit
        {
            get
            {
                return 0;
            }

            set
            {
                // No-op
            }
        }

        [Scriptable]
        public bool DisableOnCompliance
        {
            get
            {
                return false;
            }

            set
            {
                // No-op
            }
        }

        /// <summary>
        /// Casts the base Settings; a settings object of another type throws InvalidCastException
        /// on any use.
        /// </summary>
        private Ls155Settings Ls155Settings => (Ls155Settings)this.Settings;

        [Scriptable]
        public void Current(double currentInAmps)
        {
            // The output is turned off before shape, mode and amplitude are written and turned
            // back on last, so those settings change one by one while it is off. The shape becomes
            // Dc before the amplitude is written, so no RMS conversion applies.
            this.OutputEnabled = false;
            this.Shape = SourceShape.Dc;
            this.SourceMode = SourceMode.Current;
            this.CurrentAmplitude = currentInAmps;
            this.OutputEnabled = true;
        }

        [Scriptable]
        public void Current(double currentInAmps, double frequencyInHz, double dcOffsetInAmps, double phaseInDegrees)
        {
            // AC support is checked before the output is touched, so a DC-only unit throws without
            // being disabled. The amplitude setter still applies the current AcValueMode, so in
            // Rms mode currentInAmps is taken as RMS and written as peak.
            this.ThrowIfNotAC();
            this.OutputEnabled = false;
            this.Shape = SourceShape.Sine;
            this.SourceMode = SourceMode.Current;
            this.CurrentAmplitude = currentInAmps;
            this.Frequency = frequencyInHz;
            this.CurrentDcOffset = dcOffsetInAmps;
            this.Phase = phaseInDegrees;
            this.OutputEnabled = true;
        }

        [Scriptable]
        public void Voltage(double voltageInVolts)
        {
            // Same order as the DC current overload: output off, shape Dc so no RMS conversion
            // applies, then mode and amplitude, then output on.
            this.OutputEnabled = false;
            this.Shape = SourceShape.Dc;
            this.SourceMode = SourceMode.Voltage;
            this.VoltageAmplitude = voltageInVolts;
            this.OutputEnabled = true;
        }

        [Scriptable]
        public void Voltage(double voltageInVolts, double frequencyInHz, double dcOffsetInVolts, double phaseInDegrees)
        {
            this.ThrowIfNotAC();
            this.OutputEnabled = false;
            this.Shape = SourceShape.Sine;
            // Peak mode is forced before the amplitude is written, so voltageInVolts is sent
            // unchanged as a peak value; the mode stays Peak after this call.
            this.AcValueMode = AcValueMode.Peak;
            this.SourceMode = SourceMode.Voltage;
            this.VoltageAmplitude = voltageInVolts;
            this.Frequency = frequencyInHz;
            this.VoltageDcOffset = dcOffsetInVolts;
            this.Phase = phaseInDegrees;
            this.OutputEnabled = true;
        }

        public override void Initialize()
        {
        }

        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            string templateId = templateService.AddTemplate(this);
            IMonitorPaneTemplate template = templateService.GetTemplate(templateId);
            var driverMonitor = new Ls155DriverMonitor(new Ls155DriverMonitorViewModel(this, template));
            // The data channels are created here, not at connect, so getters publish nothing until
            // the pane exists.
            this.InstantiateDataChannels();

            // The header carries the instance name so several instances can be told apart; value
            // and status start as placeholders.
            template.Header = $"PrisaDex 155 Source (\"{this.Name}\")";
            template.EmbeddedView = driverMonitor;
            template.ValueVisible = true;
            template.StatusVisible = true;
            template.Status = "--";
            template.Value = "--";
            template.ConnectionSwitchEnabled = true;
        }

        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
        }

        public override void CancelLongRunningProcesses()
        {
            this.cancellationTokenSource?.Cancel();
        }

        public override DeviceSettings GetDefaultSettings()
        {
            return this.settingsFactory();
        }

        /// <summary>
        /// Gets the finish operation to perform for this instrument at the end of the run
        /// </summary>
        /// <returns>The finish operation and parameters required to execute the update.</returns>
        public override InstrumentFinishOperation GetFinishOperation()
        {
            // The description is built now from the settings, while DoFinishOperations reads the
            // settings again when it runs.
            return new InstrumentFinishOperation(this.GetFinishOperationDescription(), this.DoFinishOperations)
            {
                IsEnabled = true,
                InstrumentName = this.Name,
            };
        }

        private void DoFinishOperations(CancellationToken cancellationToken)
        {
            // The three optional end-of-run actions run in order: output state, then current, then
            // voltage. The amplitudes go through the normal setters, so the RMS conversion applies
            // for a sine shape in Rms mode.
            if (this.Ls155Settings.ApplyOutputEnabledAtFinish)
            {
                this.OutputEnabled = this.Ls155Settings.OutputEnabledAtFinish;
            }

            if (this.Ls155Settings.ApplyCurrentAtFinish)
            {
                this.CurrentAmplitude = this.Ls155Settings.CurrentAtFinish;
            }

            if (this.Ls155Settings.ApplyVoltageAtFinish)
            {
                this.VoltageAmplitude = this.Ls155Settings.VoltageAtFinish;
            }
        }

        private string GetFinishOperationDescription()
        {
            // Joins the enabled actions with commas. With the output action on,
            // OutputEnabledAtFinish false and current applied at 0, the result is Disable output,
            // Set current to 0A. With no action enabled, the result is No changes to instrument.
            string result = string.Empty;

            if (this.Ls155Settings.ApplyOutputEnabledAtFinish)
            {
                result += this.Ls155Settings.OutputEnabledAtFinish ? "Enable output" : "Disable output";
            }

            if (this.Ls155Settings.ApplyCurrentAtFinish)
            {
                if (!string.IsNullOrEmpty(result))
                {
                    result += ", ";
                }

                result += $"Set current to {this.Ls155Settings.CurrentAtFinish}A";
            }

            if (this.Ls155Settings.ApplyVoltageAtFinish)
            {
                if (!string.IsNullOrEmpty(result))
                {
                    result += ", ";
                }

                result += $"Set voltage to {this.Ls155Settings.VoltageAtFinish}V";
            }

            if (string.IsNullOrEmpty(result))
            {
                result = "No changes to instrument";
            }

            return result;
        }

        private void ApplySettings()
        {
            // This must come first: the Shape and AcValueMode setters below call ThrowIfNotAC,
            // which reads this flag.
            this.IsAcSupported = this.LastIdQueryResponse.Contains(ACSignature);
            // *ESE is the IEEE 488.2 command that sets the standard event status enable mask; only
            // the ExecutionError bit is enabled here.
            var enabledRegisters = (int)StandardEventStatusRegister.ExecutionError;
            this.Write("*ESE " + enabledRegisters.ToString());

            if (this.Ls155Settings.ApplyActiveTerminals)
            {
                this.ActiveTerminals = this.Ls155Settings.ActiveTerminals;
            }

            // Mode, shape and value mode are set before any amplitude, because the amplitude
            // setters choose the RMS conversion from the shape and value mode in effect at that
            // moment.
            if (this.Ls155Settings.ApplyMode)
            {
                this.SourceMode = this.Ls155Settings.Mode;
            }

            if (this.Ls155Settings.ApplyOutputShape)
            {
                this.Shape = this.Ls155Settings.OutputShape;
            }

            if (this.Ls155Settings.ApplyAcValueMode)
            {
                this.AcValueMode = this.Ls155Settings.AcValueMode;
            }

            if (this.Ls155Settings.ApplyCurrent)
            {
                this.CurrentAmplitude = this.Ls155Settings.Current;
            }

            if (this.Ls155Settings.ApplyVoltage)
            {
                this.VoltageAmplitude = this.Ls155Settings.Voltage;
            }

            if (this.Ls155Settings.ApplyFrequency)
            {
                this.Frequency = this.Ls155Settings.Frequency;
            }

            if (this.Ls155Settings.ApplyCurrentDCOffset)
            {
                this.CurrentDcOffset = this.Ls155Settings.CurrentDCOffset;
            }

            if (this.Ls155Settings.ApplyVoltageDCOffset)
            {
                this.VoltageDcOffset = this.Ls155Settings.VoltageDCOffset;
            }

            if (this.Ls155Settings.ApplyPhase)
            {
                this.Phase = this.Ls155Settings.Phase;
            }

            if (this.Ls155Settings.ApplyCurrentRange)
            {
                this.CurrentRange = this.Ls155Settings.CurrentRange;
            }

            if (this.Ls155Settings.ApplyVoltageRange)
            {
                this.VoltageRange = this.Ls155Settings.VoltageRange;
            }

            if (this.Ls155Settings.AutoRangeEnabled)
            {
                this.AutoRangeEnabled = this.Ls155Settings.AutoRangeEnabled;
            }

            if (this.Ls155Settings.ApplyMaxCurrent)
            {
                this.CurrentLimit = this.Ls155Settings.MaxCurrent;
            }

            if (this.Ls155Settings.ApplyMaxVoltage)
            {
                this.VoltageLimit = this.Ls155Settings.MaxVoltage;
            }

            if (this.Ls155Settings.ApplyCurrentCompliance)
            {
                this.CurrentCompliance = this.Ls155Settings.CurrentCompliance;
            }

            if (this.Ls155Settings.ApplyVoltageCompliance)
            {
                this.VoltageCompliance = this.Ls155Settings.VoltageCompliance;
            }

            if (this.Ls155Settings.ApplyAcHighVoltageComplianceEnabled)
            {
                this.AcHighVoltageComplianceEnabled = this.Ls155Settings.AcHighVoltageComplianceEnabled;
            }

            // The output state is applied last, after every value it will carry has been written.
            if (this.Ls155Settings.ApplySourceEnable)
            {
                this.OutputEnabled = this.Ls155Settings.SourceEnable;
            }
        }

        private void InstantiateDataChannels()
        {
            // Each channel is assigned through its property, which casts it to DataChannel. The
            // same objects are then registered in DataChannels under their channel names and
            // handed to the data feed engine in one AddRange.
            this.CurrentOutputDataChannel = new DataChannel(this.Name, CurrentOutputDataChannelName, "Current Output by the instrument", DataType.Current, RefreshTimeInMs);
            this.VoltageOutputDataChannel = new DataChannel(this.Name, VoltageOutputDataChannelName, "Voltage Output by the instrument", DataType.Voltage, RefreshTimeInMs);
            this.FrequencyDataChannel = new DataChannel(this.Name, FrequencyDataChannelName, "Frequency by the instrument", DataType.Frequency, RefreshTimeInMs);
            this.PhaseDataChannel = new DataChannel(this.Name, PhaseDataChannelName, "Phase by the instrument", DataType.Phase, RefreshTimeInMs);
            this.RangeDataChannel = new DataChannel(this.Name, RangeDataChannelName, "Range by the instrument", DataType.Frequency, RefreshTimeInMs);
            this.DCOffsetDataChannel = new DataChannel(this.Name, DCOffsetDataChannelName, "DC Offset by the instrument", DataType.Frequency, RefreshTimeInMs);
            this.DataChannels.Add(this.CurrentOutputDataChannel.ChannelName, this.currentOutputDataChannel);
            this.DataChannels.Add(this.VoltageOutputDataChannel.ChannelName, this.voltageOutputDataChannel);
            this.DataChannels.Add(this.FrequencyDataChannel.ChannelName, this.frequencyDataChannel);
            this.DataChannels.Add(this.PhaseDataChannel.ChannelName, this.phaseDataChannel);
            this.DataChannels.Add(this.RangeDataChannel.ChannelName, this.rangeDataChannel);
            this.DataChannels.Add(this.DCOffsetDataChannel.ChannelName, this.dcOffsetDataChannel);
            this.dataFeedEngine.AddRange(this.DataChannels.Values);
        }

        private void ThrowIfNotAC()
        {
            if (!this.IsAcSupported)
            {
                throw new InvalidOperationException("Instrument does not support AC operations");
            }
        }

        private void Log(string message, Category category)
        {
            // Prefixes the message with the driver and instance name, for example Ls155 (Source1):
            // Connected, with two spaces after the colon.
            this.platformLogger.Log($"{this.DriverName} ({this.Name}):  {message}", category, Priority.None);
        }

        private void RefreshTimer_Tick(object sender, EventArgs args)
        {
            // Skips the tick while another is still running or once the timer has been stopped.
            if (this.inTimerTick || !this.refreshTimer.IsEnabled)
            {
                return;
            }

            try
            {
                this.inTimerTick = true;

                // The mode is read once and reused, so the range and offset reads below match a
                // single mode even if it changes during the tick.
                this.LastSourceMode = this.SourceMode;
                // Each discarded read is there for its side effect of publishing to a data
                // channel.
                _ = this.CurrentAmplitude;
                _ = this.VoltageAmplitude;
                _ = this.Frequency;
                // Only the active mode's range and offset are read, because both modes share one
                // range channel and one offset channel.
                if (this.LastSourceMode == SourceMode.Current)
                {
                    _ = this.CurrentRange;
                    _ = this.CurrentDcOffset;
                }

                if (this.LastSourceMode == SourceMode.Voltage)
                {
                    _ = this.VoltageRange;
                    _ = this.VoltageDcOffset;
                }

                _ = this.Phase;
            }
            catch (InstrumentCommunicationException exception)
            {
                // Only communication errors are logged and swallowed, so the next tick can try
                // again; any other exception leaves the handler.
                this.Log($"Communications exception in LS155 refresh timer tick:  {exception.Message}", Category.Exception);
            }
            finally
            {
                // Cleared in finally, so a failed tick does not block later ones.
                this.inTimerTick = false;
            }
        }
    }
}
