using System;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Sources
{
    /// <summary>
    /// Base class for Voltage Source drivers.
    /// </summary>
    [Scriptable]
    public abstract class M81VoltageSourceDriverBase : M81SourceDriverBase
    {
        public const string VoltageAmplitudeDataChannelName = "VoltageAmplitude";
        public const string VoltageDcOffsetDataChannelName = "VoltageOffset";

        private const double MinimumFrequency = 0.0001;
        private const double MaximumFrequency = 100000;

        protected M81VoltageSourceDriverBase(Func<M81SourceSettingsBase> settingsFactory,
            Func<M81SourceSettingsBase, M81SourceSimulatorBase> simulatorFactory,
            IDataFeedEngine dataFeedEngine, ILoggerFacade platformLogger)
            : base(settingsFactory, simulatorFactory, dataFeedEngine, platformLogger)
        {
            IsAcSupported = true;
            SourceMode = SourceMode.Voltage;
        }

        public new M81VoltageSourceSimulator Simulator => (M81VoltageSourceSimulator)base.Simulator;

        /// <summary>
        /// Indicates to third-party instruments that this is not a current source.
        /// </summary>
        [Scriptable]
        public bool IsCurrentSource => false;

        /// <summary>
        /// Indicates to third-party instruments that this is a voltage source.
        /// </summary>
        [Scriptable]
        public bool IsVoltageSource => true;

        /// <summary>
        /// Indicates to third-party instruments the minimum supported frequency in Hz.
        /// </summary>
        [Scriptable]
        public double MinFrequency => MinimumFrequency;

        /// <summary>
        /// Indicates to third-party instruments the maximum supported frequency in Hz.
        /// </summary>
        [Scriptable]
        public double MaxFrequency => MaximumFrequency;

        /// <summary>
        /// Gets/Sets the amplitude value of the wave shape in Volts.
        /// </summary>
        [Scriptable]
        public double VoltageAmplitude
        {
            // In simulation the amplitude is read from the simulator, not from the driver's cached
            // Amplitude, so both paths must be kept in step by the setter below.
            get => !IsSimulated ? Amplitude : Simulator.Amplitude;
            set
            {
                if (IsSimulated)
                {
                    Simulator.Amplitude = value;
                    // Both branches publish the requested value, not a value read back from the
                    // device, so the channel shows the setpoint until the next periodic query.
                    VoltageAmplitudeDataChannel.UpdateCurrentValue(value);
                }
                else
                {
                    Amplitude = value;
                    VoltageAmplitudeDataChannel.UpdateCurrentValue(value);
                }
            }
        }

        /// <summary>
        /// Gets/Sets the amplitude value of the wave shape in Amps.
        /// </summary>
        [Scriptable]
        public double CurrentAmplitude
        {
            get => throw NotSupportedException;
            set => throw NotSupportedException;
        }

        /// <summary>
        /// Gets/Sets the DC Offset value of the wave shape in Volts.
        /// </summary>
        [Scriptable]
        public double VoltageDcOffset
        {
            // Unlike VoltageAmplitude, this never branches on IsSimulated; simulation handling, if
            // any, rests with the base DcOffset.
            get => DcOffset;
            set
            {
                DcOffset = value;
                VoltageDcOffsetDataChannel.UpdateCurrentValue(value);
            }
        }

        /// <summary>
        /// Gets/Sets the DC Offset value of the wave shape in Amps.
        /// </summary>
        [Scriptable]
        public double CurrentDcOffset
        {
            get => throw NotSupportedException;
            set => throw NotSupportedException;
        }

        /// <summary>
        /// Each concrete driver supplies the exception thrown by every current-only member, so all
        /// of them fail in the same way.
        /// </summary>
        protected abstract NotSupportedException NotSupportedException { get; }

        public DataChannel VoltageAmplitudeDataChannel { get; private set; }

        public DataChannel VoltageDcOffsetDataChannel { get; private set; }

        /// <summary>
        /// This is the parameter that keeps the base class's SCPI commands on the voltage function.
        /// </summary>
        protected override string SourceTypeScpiParameter => "VOLT";

        /// <summary>
        /// Not supported in voltage source.
        /// </summary>
        [Scriptable]
        public void Current(double currentInAmps)
            => throw NotSupportedException;

        /// <summary>
        /// Not supported in voltage source.
        /// </summary>
        [Scriptable]
        public void Current(double currentInAmps, double frequencyInHz, double dcOffsetInAmps, double phaseInDegrees)
            => throw NotSupportedException;

        /// <summary>
        /// Applies a DC voltage from the driver to the device.
        /// </summary>
        [Scriptable]
        public void Voltage(double voltageInVolts)
        {
            // Output is switched off before the shape and level change, so the device never drives
            // a partly applied setting, and it is switched back on only after the amplitude is
            // written.
            OutputEnabled = false;
            Shape = SourceShape.Dc;
            VoltageAmplitude = voltageInVolts;
            OutputEnabled = true;
        }

        /// <summary>
        /// Sets voltage with frequency, offset and phase information.
        /// </summary>
        [Scriptable]
        public void Voltage(double voltageInVolts, double frequencyInHz, double dcOffsetInVolts, double phaseInDegrees)
        {
            // This check comes before anything touches the output, so a driver without AC support
            // throws with the output state and settings unchanged.
            ThrowIfAcNotSupported();
            OutputEnabled = false;

            // Only a DC shape is replaced with Sine, so a non-DC shape that is already selected is
            // kept and only its parameters are updated.
            if (Shape == SourceShape.Dc)
            {
                Shape = SourceShape.Sine;
            }

            // Setting this through VoltageAmplitude rather than Amplitude routes it to the
            // simulator when simulated and publishes the value on the amplitude data channel.
            VoltageAmplitude = voltageInVolts;
            Frequency = frequencyInHz;
            VoltageDcOffset = dcOffsetInVolts;
            Phase = phaseInDegrees;

            OutputEnabled = true;
        }

        public override void RegisterDynamicPeriodicQueries(IScpiQueryBuilder dynamicQueryBuilder)
        {
            base.RegisterDynamicPeriodicQueries(dynamicQueryBuilder);

            // Voltage amplitude.
            dynamicQueryBuilder.RegisterQuery(GetAmplitudeScpi(LastShape), s =>
            {
                // The device reply is parsed as a double; the second callback below republishes
                // VoltageAmplitude when no reply is used, which in simulation is the simulator
                // value.
                VoltageAmplitudeDataChannel.UpdateCurrentValue(ScpiUtilities.ScpiConvert<double>(s));
            }, () =>
            {
                VoltageAmplitudeDataChannel.UpdateCurrentValue(VoltageAmplitude);
            });
        }

        protected override void DcOffsetPeriodicUpdate()
        {
            // The base update runs first so that LastDcOffset holds the fresh reading before it is
            // published.
            base.DcOffsetPeriodicUpdate();

            VoltageDcOffsetDataChannel.UpdateCurrentValue(LastDcOffset);
        }

        protected override void InstantiateDataChannels()
        {
            // The base channels are created first; the two voltage channels are added afterwards
            // under their public names, so those names must not collide with base channel names.
            base.InstantiateDataChannels();

            // This is marked as the default channel of the driver; the offset channel is not.
            VoltageAmplitudeDataChannel = new DataChannel(Name, VoltageAmplitudeDataChannelName, "Voltage amplitude", DataType.Double, 1000)
            { IsDefault = true };
            DataChannels.Add(VoltageAmplitudeDataChannel.ChannelName, VoltageAmplitudeDataChannel);

            VoltageDcOffsetDataChannel = new DataChannel(Name, VoltageDcOffsetDataChannelName, "Voltage DC offset", DataType.Double, 1000);
            DataChannels.Add(VoltageDcOffsetDataChannel.ChannelName, VoltageDcOffsetDataChannel);
        }
    }
}
