/*
 * Controls one M81 source-measure module, either by sending SCPI text through the base class's
 * Query and Write or by reading and writing a simulator object, chosen per call by IsSimulated.
 * Setting Connected to true builds a new simulator when simulated, connects the measure side,
 * creates the data channels if none exist and then pushes every enabled setting through
 * ApplySettings. Measurement members forward to the injected measure driver, and sweep members
 * forward to a lazily created sweep API. The last known source mode is stored in LastSourceMode
 * and selects the SCPI quantity keyword, the units, the periodic queries that get registered and
 * the default data channel. Whether the measure channel is enabled is read from the settings at
 * each call, not cached, so every forwarding step follows the settings object current at that
 * moment.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using Prism.Events;
using PrisaDex.Measures;
using System.Runtime.CompilerServices;
using PrisaDex.MLInfrastructure.Types;
using MCSPlatformCommon.DataFeed;
using System.Threading;
using PrisaDex.Sources.Views;
using System.Windows.Controls;
using System.Collections.Generic;
using MCSPlatformCommon.Interfaces;
using Prism.Ioc;
using PrisaDex.Sources.ViewModels;
using MCSPlatformCommon;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;

namespace PrisaDex.Sources
{
    /// <summary>
    /// Hardware-backed members here follow one pattern: check the connection, take the simulator
    /// branch when simulated, and otherwise build a SCPI command from ModuleScpiAddress, using
    /// FormattableString.Invariant whenever a number is written. Measure members forward to
    /// MeasureDriver, some of them behind ThrowIfMeasureDisabled, and sweep members forward to
    /// SweepApi.
    /// </summary>
    [Scriptable]
    public sealed class M81SourceMeasureUnitDriver : M81SourceDriverBase, IM81Source, IM81MeasureDriverBase
    {
        /// <summary>
        /// These names are the keys under which InstantiateDataChannels adds each source channel to
        /// DataChannels, and SetDefaultDataChannel looks up the two amplitude channels by them, so
        /// renaming one here changes both places together.
        /// </summary>
        public const string VoltageSourceRangeDataChannelName = "VoltageSourceRange";
        public const string VoltageAmplitudeDataChannelName = "VoltageAmplitude";
        public const string VoltageDcOffsetDataChannelName = "VoltageOffset";
        public const string CurrentAmplitudeDataChannelName = "CurrentAmplitude";
        public const string CurrentDcOffsetDataChannelName = "CurrentOffset";
        public const string CurrentSourceRangeDataChannelName = "CurrentSourceRange";
        /// <summary>
        /// These bounds are returned unchanged by MinFrequency and MaxFrequency, which report the
        /// AC frequency range to callers as plain constants without contacting the module.
        /// </summary>
        public const double MinimumFrequency = 0.0001;
        public const double MaximumFrequency = 100000;
        /// <summary>
        /// MaxCurrent and MaxVoltage report these values as constants, in the same units that the
        /// Current and Voltage methods take as arguments.
        /// </summary>
        public const double MaximumCurrent = 0.1;
        public const double MaximumVoltage = 10;
        /// <summary>
        /// VoltageSense writes one of these two tokens. When reading, any reply that starts with
        /// the remote token maps to Remote and every other reply maps to Local.
        /// </summary>
        public const string VoltageSenseModeRemoteScpi = "REM";
        public const string VoltageSenseModeLocalScpi = "LOC";

        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// The simulator factory is kept here as well as passed to the base because each transition
        /// to connected in simulation calls it again for a fresh simulator built from the current
        /// settings.
        /// </summary>
        private readonly Func<M81SourceSettingsBase, M81SourceMeasureUnitSimulator> simulatorFactory;
        /// <summary>
        /// This factory is called at most once, on the first access to SweepApi, and its result is
        /// then reused for the life of the driver.
        /// </summary>
        private readonly Func<IM81SourceSweepApiProvider> sweepApiProviderFactory;
        /// <summary>
        /// This holds the last auto-range state that was read back. It is refreshed by the
        /// SourceAutoRangeEnabled getter and by the periodic auto-range query handler, and never by
        /// the setter.
        /// </summary>
        private bool lastSourceAutoRangeEnabled;
        private IM81SourceSweepApiProvider sweepApi;
        /// <summary>
        /// This is the backing flag for Connected. It becomes true only after the measure driver
        /// has been connected, and Disconnect clears it.
        /// </summary>
        private bool connected;
        /// <summary>
        /// This stores the last source mode that was set, polled or simulated. The SCPI keyword
        /// properties, SourceUnits, the dynamic query registration, DcOffsetPeriodicUpdate and
        /// SetDefaultDataChannel all read this cached value instead of querying the module.
        /// </summary>
        private SourceMode lastSourceMode;

        /// <summary>
        /// The measure driver receives lambdas rather than values, so each call it makes reads this
        /// driver's Settings and Simulator as they are at that moment. It therefore sees settings
        /// assigned after construction and the new simulator created on every connect.
        /// </summary>
        public M81SourceMeasureUnitDriver(
            Func<M81SourceMeasureUnitSettings> settingsFactory,
            Func<M81SourceSettingsBase, M81SourceMeasureUnitSimulator> simulatorFactory,
            Func<IM81SourceSweepApiProvider> sweepApiProviderFactory,
            IM81SmuMeasureDriverFactory measureDriverFactory,
            IDataFeedEngine dataFeedEngine,
            ILoggerFacade platformLogger) :
            base(settingsFactory, simulatorFactory, dataFeedEngine, platformLogger)
        {
            this.simulatorFactory = simulatorFactory;
            this.sweepApiProviderFactory = sweepApiProviderFactory;
            DriverName = "M81Smu";
            Description = "PrisaDex M81 Source Measure Unit module";
            // The version reported is that of the assembly that holds the runtime type of this
            // instance.
            Version = System.Reflection.Assembly.GetAssembly(this.GetType()).GetName().Version.ToString();
            cancellationTokenSource = null;
            // This flag is set once and never changed by this class, so the AC overloads of
            // Current and Voltage pass their ThrowIfAcNotSupported check on this driver.
            IsAcSupported = true;

            // MeasureDriver is created unless the settings present at construction disable the
            // measure channel. The module's factory assigns Settings only after construction (and
            // the registry's template driver has none), so it is usually created; every use is
            // gated by MeasureChannelEnabled. If it stays null, every member that forwards to it
            // without ThrowIfMeasureDisabled will throw a NullReferenceException.
            if (M81SourceMeasureUnitSettings?.MeasureChannelEnabled != false)
            {
                MeasureDriver = measureDriverFactory.Create(
                    () => M81SourceMeasureUnitSettings,
                    (s) => Simulator,
                    dataFeedEngine,
                    platformLogger);
            }
        }

        /// <summary>
        /// The measure driver is fixed at construction and is never replaced. Members that reach it
        /// without a settings check depend on it having been created.
        /// </summary>
        public IM81SmuMeasureDriver MeasureDriver { get; }

        /// <summary>
        /// A new simulator is assigned on each simulated connect and cleared to null on disconnect.
        /// Simulated branches dereference it directly, so they depend on ThrowIfNotConnected
        /// running first.
        /// </summary>
        public M81SourceMeasureUnitSimulator Simulator { get; private set; }

        /// <summary>
        /// A change is pushed to the measure driver before the base class, so both halves of the
        /// module are suspended or resumed by one assignment. The null check covers a driver built
        /// without a measure channel.
        /// </summary>
        public override bool IsMonitorPaneSuspended
        {
            get => base.IsMonitorPaneSuspended;

            set
            {
                if (MeasureDriver != null)
                {
                    MeasureDriver.IsMonitorPaneSuspended = value;
                }

                base.IsMonitorPaneSuspended = value;
            }
        }

        [Scriptable]
        public override SourceMode SourceMode
        {
            // Reads the mode from the module. In simulation the value is also stored in
            // LastSourceMode. On hardware only the parsed reply is returned, and the cached value
            // is left for the periodic query handler to refresh.
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return LastSourceMode = Simulator.SourceMode;
                }

                var response = Query<string>($"{SourceModeScpi}?");

                return ParseSourceModeResponse(response);
            }

            // The mode is written first, and only then are the cached mode and the default data
            // channel updated. If the write throws, LastSourceMode keeps its old value.
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.SourceMode = value;
                }
                else
                {
                    Write($"{SourceModeScpi} {value.GetDescription().ToUpperInvariant()}");
                }

                RaisePropertyChanged("SourceMode");
                LastSourceMode = value;
                // This must come after LastSourceMode is assigned, because SetDefaultDataChannel
                // chooses the amplitude channel from the cached mode and not from the value just
                // written.
                SetDefaultDataChannel();
            }
        }

        /// <summary>
        /// Every assignment raises a change notification, even when the value is the same, so
        /// bindings refresh on each periodic poll.
        /// </summary>
        public SourceMode LastSourceMode
        {
            get => lastSourceMode;

            set
            {
                lastSourceMode = value;
                RaisePropertyChanged();
            }
        }

        public override bool Connected
        {
            get => connected;

            set
            {
                // Setting the current value again does nothing, so a repeated connect or
                // disconnect neither rebuilds the simulator nor sends the settings a second time.
                if (this.Connected == value)
                {
                    return;
                }

                if (value)
                {
                    // When a host driver exists and is not yet connected, this call only connects
                    // the host and then returns. This module's own flag stays false and none of
                    // the steps below run in this call.
                    if (HostDriver != null && !HostDriver.Connected)
                    {
                        HostDriver.Connected = true;

                        return;
                    }

                    if (IsSimulated)
                    {
                        // The simulator must exist before the measure driver connects, because the
                        // lambda given to the measure driver returns Simulator, which would
                        // otherwise still be null from the last disconnect.
                        Simulator = this.simulatorFactory(M81SourceMeasureUnitSettings);
                        SimulatorBase = Simulator;
                    }

                    // The decision is taken from the settings flag, not from a null check on
                    // MeasureDriver.
                    if (M81SourceMeasureUnitSettings.MeasureChannelEnabled)
                    {
                        MeasureDriver.Connected = true;
                    }

                    // The flag is set before ApplySettings because every setter that it calls
                    // begins with ThrowIfNotConnected.
                    connected = true;
                    RaisePropertyChanged();
                    Log("Connected", Category.Info);
                    // The monitor pane makes the data channels; a device connected without one gets them here.
                    if (DataChannels.Count == 0) InstantiateDataChannels();
                    // Data channels exist by this point, which matters because setters such as
                    // VoltageAmplitude update their channel right after writing. On failure,
                    // assigning false runs the whole disconnect branch below, including measure
                    // driver disconnect, callbacks, Disconnect and clearing the simulator, and
                    // then the original exception is rethrown.
                    try
                    {
                        ApplySettings();
                    }
                    catch
                    {
                        // A setting that fails leaves the module disconnected again.
                        Connected = false;
                        throw;
                    }

                    // This is reached only when every setting applied without error.
                    OnConnectedComplete();
                }
                else
                {
                    // The measure side is disconnected first. The disconnect callbacks then run
                    // while the base state is still connected, and only after that does Disconnect
                    // clear the flag and the simulator get released.
                    if (M81SourceMeasureUnitSettings.MeasureChannelEnabled)
                    {
                        MeasureDriver.Connected = false;
                    }

                    ExecuteDisconnectCallbacks();
                    Disconnect();
                    RaisePropertyChanged();
                    Log("Disconnected", Category.Info);
                    // The data channels are kept but marked inactive, so a later connect finds
                    // DataChannels not empty and does not create them again.
                    SetDataChannelsInactive();
                    Simulator = null;
                }
            }
        }
        /// <summary>
        /// This is assigned once in the constructor and has no setter.
        /// </summary>
        public override string DriverName { get; }

        public override string FriendlyName => "M81 Source Measure Unit";

        /// <summary>
        /// This is an alias for SourceAutoRangeEnabled. It raises its own change notification after
        /// the wrapped setter has raised one for SourceAutoRangeEnabled.
        /// </summary>
        public bool AutoRangeEnabled
        {
            get => SourceAutoRangeEnabled;

            set
            {
                SourceAutoRangeEnabled = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// In simulation this reads and writes the simulator's current high protection limit. On
        /// hardware it uses the :CURR:PROT command, without the HIGH node or the firmware check
        /// that CurrentProtectionLimitHigh uses.
        /// </summary>
        [Obsolete]
        [Scriptable]
        public double CurrentCompliance
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.CurrentProtectionLimitHigh;
                }

                return Query<double>($"{ModuleScpiAddress}:CURR:PROT?");
            }
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.CurrentProtectionLimitHigh = value;
                    return;
                }

                // Invariant formatting keeps the decimal point as a dot whatever the UI culture
                // is. For example, 0.05 is sent as "0.05" and never as "0,05".
                Write(FormattableString.Invariant($"{ModuleScpiAddress}:CURR:PROT {value}"));
            }
        }

        /// <summary>
        /// Sets both <see cref="ProtectionLimitHigh"/> with <paramref name="value"/> and
        /// <see cref="ProtectionLimitLow"/> with -<paramref name="value"/>.
        /// </summary>
        [Scriptable]
        public double ComplianceLimit
        {
            get
            {
                // Only the high limit is returned, so a value set through ComplianceLimit reads
                // back as the positive magnitude.
                return ProtectionLimitHigh;
            }
            set
            {
                // The sign of the input is dropped, so both -0.05 and 0.05 set the high limit to
                // 0.05 and the low limit to -0.05. A value of zero sets both limits to zero.
                var limit = Math.Abs(value);
                ProtectionLimitHigh = limit;
                ProtectionLimitLow = -limit;
            }
        }

        /// <summary>
        /// TRUE if any limits have been exceeded
        /// </summary>
        [Scriptable]
        public bool InCompliance
        {
            get
            {
                // This is true when any one of the three base status flags is set, and each flag
                // is read separately on every call.
                return ProtectionLimitTripped 
                    || VoltageLimit
                    || CurrentLimit;
            }
        }

        /// <summary>
        /// Peak amplitude for when the source mode is voltage.
        /// </summary>
        [Scriptable]
        public double VoltageAmplitude
        {
            // The RMS or peak suffix is chosen from Shape at the moment of the call, so the same
            // amplitude property addresses a different SCPI node when the waveform shape changes.
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.VoltageAmplitude;
                }

                var suffix = GetRmsOrPeakScpi(Shape);
                var scpi = $"{ModuleScpiAddress}:VOLT:LEV:AMPL:{ suffix }";

                return Query<double>(scpi + "?");
            }

            // In both branches the amplitude channel is updated only after the value has been
            // written. A failed Write therefore throws before the channel can show a value that
            // the module never accepted.
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.VoltageAmplitude = value;
                    VoltageAmplitudeDataChannel.UpdateCurrentValue(value);
                    return;
                }

                var suffix = GetRmsOrPeakScpi(Shape);
                var scpi = $"{ModuleScpiAddress}:VOLT:LEV:AMPL:{ suffix }";

                Write(FormattableString.Invariant($"{scpi} {value}"));
                VoltageAmplitudeDataChannel.UpdateCurrentValue(value);
            }
        }

        /// <summary>
        /// DC offset for when the source mode is voltage.
        /// </summary>

        [Scriptable]
        public double VoltageDcOffset
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.VoltageDcOffset;
                }

                return Query<double>(VoltageDcOffsetScpi + "?");
            }

            // On hardware the offset is written first and then mirrored into the voltage offset
            // channel. DcOffsetPeriodicUpdate also feeds that channel from LastDcOffset.
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.VoltageDcOffset = value;
                    return;
                }

                Write(FormattableString.Invariant($"{VoltageDcOffsetScpi} {value}"));
                VoltageDcOffsetDataChannel.UpdateCurrentValue(value);
            }
        }

        /// <summary>
        /// Gets or sets a current limit / fault is asserted when any limit is reached. If exceeded, immediately goes to a safe output disconnected configuration.
        /// </summary>
        [Scriptable]
        public double VoltageProtectionLimitHigh
        {
            // The firmware check comes after the simulation branch, so simulated instances have no
            // firmware requirement. On hardware it throws before any command is sent when the
            // module firmware is older than the version given.
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.VoltageProtectionLimitHigh;
                }

                ThrowIfVersionLess(2022_02_17_01, nameof(VoltageProtectionLimitHigh));

                return Query<double>($"{ModuleScpiAddress}:VOLT:PROT:HIGH?");
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.VoltageProtectionLimitHigh = value;
                    return;
                }

                ThrowIfVersionLess(2022_02_17_01, nameof(VoltageProtectionLimitHigh));

                Write(FormattableString.Invariant($"{ModuleScpiAddress}:VOLT:PROT:HIGH {value}"));
            }
        }

        /// <summary>
        /// Gets or sets a current limit / fault is asserted when any limit is reached. If exceeded, immediately goes to a safe output disconnected configuration.
        /// </summary>
        [Scriptable]
        public double VoltageProtectionLimitLow
        {
            // This follows the same order as the high limit. ApplySettings writes it only when the
            // settings select current mode.
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.VoltageProtectionLimitLow;
                }

                ThrowIfVersionLess(2022_02_17_01, nameof(VoltageProtectionLimitLow));

                return Query<double>($"{ModuleScpiAddress}:VOLT:PROT:LOW?");
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.VoltageProtectionLimitLow = value;
                    return;
                }

                ThrowIfVersionLess(2022_02_17_01, nameof(VoltageProtectionLimitLow));

                Write(FormattableString.Invariant($"{ModuleScpiAddress}:VOLT:PROT:LOW {value}"));
            }
        }

        /// <summary>
        /// Deprecated. Use <see cref="ProtectionLimitTripped"/> instead.
        /// </summary>
        [Scriptable]
        [Obsolete("Use ProtectionLimitTripped instead")]
        public bool CurrentComplianceStatus
        {
            // This forwards directly to ProtectionLimitTripped, so both return the same state.
            get
            {
                return ProtectionLimitTripped;
            }
        }

        [Scriptable]
        public bool SourceAutoRangeEnabled
        {
            // Both branches store the result in LastSourceAutoRangeEnabled. A plain read therefore
            // also refreshes the cached value that bindings show.
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return LastSourceAutoRangeEnabled = Simulator.SourceAutoRangeEnabled;
                }

                var state = Query($"{AutoRangeScpi}?");
                return LastSourceAutoRangeEnabled = ScpiUtilities.FromScpi(state);
            }

            // The cached LastSourceAutoRangeEnabled is not changed here. It catches up on the next
            // read or on the next periodic auto-range query.
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.SourceAutoRangeEnabled = value;
                    RaisePropertyChanged();
                    return;
                }

                // The boolean is converted by ScpiUtilities before being appended to the
                // auto-range command.
                var scpi = ScpiUtilities.ToScpi(value);
                Write($"{AutoRangeScpi} {scpi}");

                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// The private setter is used only by the getter above and by the periodic query handler.
        /// </summary>
        public bool LastSourceAutoRangeEnabled
        {
            get { return lastSourceAutoRangeEnabled; }
            private set { this.SetProperty(ref lastSourceAutoRangeEnabled, value); }
        }

        [Scriptable]
        public double VoltageSourceRange
        {
            // Reads the voltage range node directly. The setter mirrors the written value into
            // VoltageSourceRangeDataChannel in both the simulated and the hardware path.
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.VoltageSourceRange;
                }

                return Query<double>(VoltageSourceRangeScpi + "?");
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.VoltageSourceRange = value;
                    VoltageSourceRangeDataChannel.UpdateCurrentValue(value);
                    return;
                }

                Write(FormattableString.Invariant($"{VoltageSourceRangeScpi} {value}"));
                VoltageSourceRangeDataChannel.UpdateCurrentValue(value);
            }
        }

        /// <summary>
        /// These channel properties stay null until InstantiateDataChannels runs, and the setters
        /// that update them would throw before then.
        /// </summary>
        public DataChannel VoltageAmplitudeDataChannel { get; private set; }

        public DataChannel VoltageDcOffsetDataChannel { get; private set; }

        public DataChannel VoltageSourceRangeDataChannel { get; private set; }

        /// <summary>
        /// Peak amplitude for when the source mode is current.
        /// </summary>
        [Scriptable]
        public double CurrentAmplitude
        {
            // This uses the same RMS-or-peak suffix rule as VoltageAmplitude, under the CURR node,
            // and updates CurrentAmplitudeDataChannel after each write.
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.CurrentAmplitude;
                }

                var suffix = GetRmsOrPeakScpi(Shape);
                var scpi = $"{ModuleScpiAddress}:CURR:LEV:AMPL:{ suffix }";

                return Query<double>(scpi + "?");
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.CurrentAmplitude = value;
                    CurrentAmplitudeDataChannel.UpdateCurrentValue(value);
                    return;
                }

                var suffix = GetRmsOrPeakScpi(Shape);
                var scpi = $"{ModuleScpiAddress}:CURR:LEV:AMPL:{ suffix }";

                Write(FormattableString.Invariant($"{scpi} {value}"));
                CurrentAmplitudeDataChannel.UpdateCurrentValue(value);
            }
        }

        /// <summary>
        /// DC offset for when the source mode is current.
        /// </summary>

        [Scriptable]
        public double CurrentDcOffset
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.CurrentDcOffset;
                }

                return Query<double>(CurrentDcOffsetScpi + "?");
            }

            // On hardware the written offset is mirrored into CurrentDcOffsetDataChannel after the
            // write succeeds.
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.CurrentDcOffset = value;
                    return;
                }

                Write(FormattableString.Invariant($"{CurrentDcOffsetScpi} {value}"));
                CurrentDcOffsetDataChannel.UpdateCurrentValue(value);
            }
        }

        /// <summary>
        /// Gets or sets a current limit / fault is asserted when any limit is reached. If exceeded, immediately goes to a safe output disconnected configuration.
        /// </summary>
        [Scriptable]
        public double CurrentProtectionLimitHigh
        {
            // In voltage mode, ApplySettings writes the settings' ProtectionLimitHigh here. The
            // limit on the opposite quantity is what gets set in each mode.
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.CurrentProtectionLimitHigh;
                }

                ThrowIfVersionLess(2022_02_17_01, nameof(CurrentProtectionLimitHigh));

                return Query<double>($"{ModuleScpiAddress}:CURR:PROT:HIGH?");
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.CurrentProtectionLimitHigh = value;
                    return;
                }

                ThrowIfVersionLess(2022_02_17_01, nameof(CurrentProtectionLimitHigh));

                Write(FormattableString.Invariant($"{ModuleScpiAddress}:CURR:PROT:HIGH {value}"));
            }
        }

        /// <summary>
        /// Gets or sets a current limit / fault is asserted when any limit is reached. If exceeded, immediately goes to a safe output disconnected configuration.
        /// </summary>
        [Scriptable]
        public double CurrentProtectionLimitLow
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.CurrentProtectionLimitLow;
                }

                ThrowIfVersionLess(2022_02_17_01, nameof(CurrentProtectionLimitLow));

                return Query<double>($"{ModuleScpiAddress}:CURR:PROT:LOW?");
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.CurrentProtectionLimitLow = value;
                    return;
                }

                ThrowIfVersionLess(2022_02_17_01, nameof(CurrentProtectionLimitLow));

                Write(FormattableString.Invariant($"{ModuleScpiAddress}:CURR:PROT:LOW {value}"));
            }
        }

        /// <summary>
        /// The setter updates CurrentRangeDataChannel, which is keyed by
        /// CurrentSourceRangeDataChannelName, in both branches.
        /// </summary>
        [Scriptable]
        public double CurrentSourceRange
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.CurrentSourceRange;
                }

                return Query<double>(CurrentSourceRangeScpi + "?");
            }

            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.CurrentSourceRange = value;
                    CurrentRangeDataChannel.UpdateCurrentValue(value);
                    return;
                }

                Write(FormattableString.Invariant($"{CurrentSourceRangeScpi} {value}"));
                CurrentRangeDataChannel.UpdateCurrentValue(value);
            }
        }

        /// <summary>
        /// Gets or sets the state of the output disable on compliance feature.
        /// </summary>
        [Scriptable]
        public bool DisableOnCompliance
        {
            // ApplySettings writes this only when the settings select current mode.
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.DisableOnCompliance;
                }

                return ScpiUtilities.FromScpi(Query($"{ModuleScpiAddress}:DOC?"));
            }
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.DisableOnCompliance = value;
                    return;
                }
                
                var scpi = ScpiUtilities.ToScpi(value);
                Write($"{ModuleScpiAddress}:DOC {scpi}");
            }
        }

        /// <summary>
        /// Gets the minimum frequency for the AC signal.
        /// </summary>
        [Scriptable]
        public double MinFrequency
        {
            // This is a constant, so it can be read without a connection.
            get => MinimumFrequency;
        }

        /// <summary>
        /// Gets the maximum frequency for the AC signal.
        /// </summary>
        [Scriptable]
        public double MaxFrequency
        {
            get => MaximumFrequency;
        }

        /// <summary>
        /// Gets the source mode coupling auto state.
        /// </summary>
        [Scriptable]
        public bool SourceCouplingAuto
        {
            // Unlike the protection limits, the firmware check here runs before the simulation
            // branch, so it is reached in simulation as well as on hardware.
            get
            {
                ThrowIfNotConnected();

                ThrowIfVersionLess(2021_02_21_12, nameof(SourceCouplingAuto));

                if (IsSimulated)
                {
                    return Simulator.SourceCouplingAuto;
                }

                return ScpiUtilities.FromScpi(Query($"{ModuleScpiAddress}:COUP:AUTO?"));
            }
            set
            {
                ThrowIfNotConnected();

                ThrowIfVersionLess(2021_02_21_12, nameof(SourceCouplingAuto));

                if (IsSimulated)
                {
                    Simulator.SourceCouplingAuto = value;
                    return;
                }

                var scpi = ScpiUtilities.ToScpi(value);
                Write($"{ModuleScpiAddress}:COUP:AUTO {scpi}");
            }
        }

        /// <summary>
        /// Gets the state of the source coupling.
        /// </summary>
        [Scriptable]
        public CouplingType SourceCoupling
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.SourceCoupling;
                }

                // The reply is read as a string and converted to the enum by
                // ScpiUtilities.FromScpi.
                return ScpiUtilities.FromScpi<CouplingType>(Query<string>($"{ModuleScpiAddress}:COUP?"));
            }
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.SourceCoupling = value;
                    return;
                }

                var scpi = ScpiUtilities.ToScpi(value);
                Write($"{ModuleScpiAddress}:COUP {scpi}");
            }
        }

        /// <summary>
        /// Gets or sets the states of the guard signal active or inactive.
        /// </summary>
        [Scriptable]
        public bool GuardsEnabled
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    // The simulator keeps this state under the name GuardState.
                    return Simulator.GuardState;
                }

                return ScpiUtilities.FromScpi(Query($"{ModuleScpiAddress}:GUAR?"));
            }
            set
            {
                ThrowIfNotConnected();
                if (IsSimulated)
                {
                    Simulator.GuardState = value;
                    return;
                }

                var scpi = ScpiUtilities.ToScpi(value);
                Write($"{ModuleScpiAddress}:GUAR {scpi}");
            }
        }

        /// <summary>
        /// Gets or sets the sweep type to standard or list.
        /// </summary>
        [Scriptable]
        public SweepType SweepType
        {
            // Every get and set goes through SweepApi, which calls Initialize with the current
            // Simulator on each access. That holds for every sweep property below.
            get => SweepApi.SweepType;

            set => SweepApi.SweepType = value;
        }

        /// <summary>
        /// Gets or sets the amplitude sweep to linear or log.
        /// </summary>
        [Scriptable]
        public AmplitudeSweepMode AmplitudeSweepMode
        {
            get => SweepApi.AmplitudeSweepMode;

            set => SweepApi.AmplitudeSweepMode = value;
        }

        /// <summary>
        /// Gets or sets the frequency sweep to linear or log.
        /// </summary>
        [Scriptable]
        public FrequencySweepMode FrequencySweepMode
        {
            get => SweepApi.FrequencySweepMode;

            set => SweepApi.FrequencySweepMode = value;
        }

        /// <summary>
        /// Gets or sets the standard sweep signal base amplitude or frequency.
        /// </summary>
        [Scriptable]
        public double SweepStart
        {
            get => SweepApi.SweepStart;

            set => SweepApi.SweepStart = value;
        }

        /// <summary>
        /// Gets or sets the standard sweep signal end amplitude or frequency.
        /// </summary>
        [Scriptable]
        public double SweepEnd
        {
            get => SweepApi.SweepEnd;

            set => SweepApi.SweepEnd = value;
        }

        /// <summary>
        /// Gets or sets the standard sweep signal amplitude or frequency step.
        /// </summary>
        [Scriptable]
        public double SweepStep
        {
            get => SweepApi.SweepStep;

            set => SweepApi.SweepStep = value;
        }

        /// <summary>
        /// Gets or sets the list sweep to linear or log.
        /// </summary>
        [Scriptable]
        public SourceSweepSpacing SweepSpacing
        {
            get => SweepApi.SweepSpacing;

            set => SweepApi.SweepSpacing = value;
        }

        /// <summary>
        /// Gets or sets the standard sweep dwell time in seconds.
        /// </summary>
        [Scriptable]
        public double SweepDwell
        {
            get => SweepApi.SweepDwell;

            set => SweepApi.SweepDwell = value;
        }

        /// <summary>
        /// Gets or sets the standard sweep total time in seconds.
        /// </summary>
        [Scriptable]
        public double SweepTime
        {
            get => SweepApi.SweepTime;

            set => SweepApi.SweepTime = value;
        }

        /// <summary>
        /// Gets or sets the standard sweep number of points.
        /// </summary>
        [Scriptable]
        public int SweepPoints
        {
            get => SweepApi.SweepPoints;

            set => SweepApi.SweepPoints = value;
        }

        /// <summary>
        /// Gets the state of sweep output.
        /// </summary>
        [Scriptable]
        public bool SweepActive
        {
            // This is read-only. Sweeps are started through StartSimulatedSweep in simulation, and
            // Initiate takes no action.
            get => SweepApi.SweepActive;
        }

        /// <summary>
        /// Gets or sets the state of standard sweep round-trip capability.
        /// </summary>
        [Scriptable]
        public bool SweepRoundTrip
        {
            get => SweepApi.SweepRoundTrip;

            set => SweepApi.SweepRoundTrip = value;
        }

        /// <summary>
        /// Gets or sets whether the standard sweep runs downward.
        /// </summary>
        [Scriptable]
        public bool SweepDown
        {
            get => SweepApi.SweepDown;

            set => SweepApi.SweepDown = value;
        }

        /// <summary>
        /// Gets or sets the user blanking delay for the sweep.
        /// </summary>
        [Scriptable]
        public double UserBlankingDelay
        {
            get => SweepApi.UserBlankingDelay;

            set => SweepApi.UserBlankingDelay = value;
        }

        /// <summary>
        /// Gets or sets the initial delay for the sweep.
        /// </summary>
        [Scriptable]
        public double InitialDelay
        {
            get => SweepApi.InitialDelay;

            set => SweepApi.InitialDelay = value;
        }

        /// <summary>
        /// Gets whether the instrument can source current.
        /// </summary>
        [Scriptable]
        public bool IsCurrentSource => true;

        /// <summary>
        /// Gets whether the instrument can source voltage.
        /// </summary>
        [Scriptable]
        public bool IsVoltageSource => true;

        /// <summary>
        /// Gets he maximum voltage allowed.
        /// </summary>
        [Scriptable]
        public double MaxVoltage => MaximumVoltage;

        /// <summary>
        /// Gets he maximum current allowed.
        /// </summary>
        [Scriptable]
        public double MaxCurrent => MaximumCurrent;

        /// <summary>
        /// Gets or sets the voltage output sensing mode.
        /// </summary>
        [Scriptable]
        public VoltageSenseMode VoltageSense
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.VoltageSense;
                }

                // The reply is matched by prefix, so "REMOTE" and "REM" both give Remote, while
                // "LOCAL" or any unexpected reply gives Local.
                return Query($"{VoltageSenseScpi}?").StartsWith(VoltageSenseModeRemoteScpi)
                    ? VoltageSenseMode.Remote
                    : VoltageSenseMode.Local;
            }
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.VoltageSense = value;
                    return;
                }

                // Every value other than Remote writes the local token.
                var scpi = value == VoltageSenseMode.Remote
                    ? VoltageSenseModeRemoteScpi
                    : VoltageSenseModeLocalScpi;

                Write($"{VoltageSenseScpi} {scpi}");
            }
        }

        /// <summary>
        /// Gets or sets the actual source readback's averaging time in seconds.
        /// </summary>
        [Scriptable]
        public double ReadbackAveragingTime
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.ReadbackAveragingTime;
                }

                ThrowIfVersionLess(2023_07_28_09, nameof(ReadbackAveragingTime));

                // The read goes to the ACT node under the averaging command.
                return Query<double>($"{ReadbackAveragingScpi}:ACT?");
            }
            // The firmware check applies only on hardware, because simulation returns before it.
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.ReadbackAveragingTime = value;
                    return;
                }

                ThrowIfVersionLess(2023_07_28_09, nameof(ReadbackAveragingTime));

                // WORKAROUND: This is to work around a bug in the firmware.
                // It introduces a blocking behavior so the platform should
                // be careful to use this driver in an async-manner.
                var response = Query(FormattableString.Invariant($":{ReadbackAveragingScpi} {value};*OPC?"));
            }
        }

        /// <summary>
        /// Gets the average source readback's DC value.
        /// </summary>
        [Scriptable]
        public double ReadbackDcValue
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.ReadbackDcValue;
                }

                ThrowIfVersionLess(2023_07_28_09, nameof(ReadbackDcValue));

                // Readback values use the FETC form with the module address, not the module's own
                // command node.
                return Query<double>($"FETC:{ModuleScpiAddress}:READ:DC?");
            }
        }

        /// <summary>
        /// Gets the average source readback's RMS value.
        /// </summary>
        [Scriptable]
        public double ReadbackRmsValue
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.ReadbackRmsValue;
                }

                ThrowIfVersionLess(2023_07_28_09, nameof(ReadbackRmsValue));

                return Query<double>($"FETC:{ModuleScpiAddress}:READ:RMS?");
            }
        }

        public DataChannel CurrentAmplitudeDataChannel { get; private set; }

        public DataChannel CurrentDcOffsetDataChannel { get; private set; }

        public DataChannel CurrentRangeDataChannel { get; private set; }

        /// <summary>
        /// These three strings follow the cached mode. Current gives "CURR", "VOLT" and "A", and
        /// every other mode gives "VOLT", "CURR" and "V".
        /// </summary>
        protected override string SourceTypeScpiParameter => LastSourceMode == SourceMode.Current ? "CURR" : "VOLT";

        protected override string OppositeSourceTypeScpiParameter => LastSourceMode == SourceMode.Current ? "VOLT" : "CURR";

        protected override string SourceUnits => LastSourceMode == SourceMode.Current ? "A" : "V";

        /// <summary>
        /// These flags tell the base class that this module has protection limits but no output
        /// limit.
        /// </summary>
        protected override bool ModuleSupportsOutputLimit => false;

        protected override bool ModuleSupportsProtectionLimit => true;

        #region Measure functionality

        #region Properties

        /// <summary>
        /// This reaches MeasureDriver.Range without ThrowIfMeasureDisabled, while
        /// VoltageMeasureRange reaches the same property with the check and a change notification.
        /// </summary>
        [Scriptable]
        public double Range
        {
            get => MeasureDriver.Range;

            set => MeasureDriver.Range = value;
         }

        /// <summary>
        /// Guarded measure properties check the settings flag on both get and set, forward to the
        /// measure driver, and raise a change notification on this wrapper after each set.
        /// </summary>
        [Scriptable]
        public bool MeasureAutoRangeEnabled
        {
            get
            {
                ThrowIfMeasureDisabled();

                return MeasureDriver.MeasureAutoRangeEnabled;
            }
            set
            {
                ThrowIfMeasureDisabled();

                MeasureDriver.MeasureAutoRangeEnabled = value;
                RaisePropertyChanged();
            }
        }

        [Scriptable]
        public double VoltageMeasureRange
        {
            get
            {
                ThrowIfMeasureDisabled();

                return MeasureDriver.Range;
            }
            set
            {
                ThrowIfMeasureDisabled();

                MeasureDriver.Range = value;
                RaisePropertyChanged();
            }
        }

        [Scriptable]
        public double CurrentMeasureRange
        {
            get
            {
                ThrowIfMeasureDisabled();

                return MeasureDriver.CurrentMeasureRange;
            }
            set
            {
                ThrowIfMeasureDisabled();

                MeasureDriver.CurrentMeasureRange = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// These status reads forward without the measure check, so they depend only on
        /// MeasureDriver being non-null.
        /// </summary>
        [Scriptable]
        public bool IsSettling => MeasureDriver.IsSettling;

        public bool IsSettlingCached => MeasureDriver.IsSettlingCached;

        [Scriptable]
        public bool Overload => MeasureDriver.Overload;

        [Scriptable]
        public bool Unlocked => MeasureDriver.Unlocked;

        /// <summary>
        /// This is implemented explicitly, so the operation status can be read only through
        /// IM81MeasureDriverBase.
        /// </summary>
        M81MeasureOperationStatus IM81MeasureDriverBase.OperationStatus => MeasureDriver.OperationStatus;

        [Scriptable]
        public double Resolution
        {
            get => MeasureDriver.Resolution;
            set => MeasureDriver.Resolution = value;
        }

        [Scriptable]
        public double AcFrequencyMax
        {
            get => MeasureDriver.AcFrequencyMax;
            set => MeasureDriver.AcFrequencyMax = value;
        }

        [Scriptable]
        public double AcFrequencyMin
        {
            get => MeasureDriver.AcFrequencyMin;
            set => MeasureDriver.AcFrequencyMin = value;
        }

        [Scriptable]
        public double FrequencyVoltageRange
        {
            get => MeasureDriver.FrequencyVoltageRange;
            set => MeasureDriver.FrequencyVoltageRange = value;
        }

        [Scriptable]
        public double ApertureTime
        {
            get => MeasureDriver.ApertureTime;
            set => MeasureDriver.ApertureTime = value;
        }

        [Scriptable]
        public double AveragingTime
        {
            get
            {
                ThrowIfMeasureDisabled();

                return MeasureDriver.AveragingTime;
            }
            set
            {
                ThrowIfMeasureDisabled();

                MeasureDriver.AveragingTime = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// This cached value is forwarded without a settings check.
        /// </summary>
        public double LastAveragingTime => MeasureDriver.LastAveragingTime;

        [Scriptable]
        public MeasureMode MeasureMode
        {
            get
            {
                ThrowIfMeasureDisabled();

                return MeasureDriver.MeasureMode;
            }
            set
            {
                ThrowIfMeasureDisabled();

                MeasureDriver.MeasureMode = value;
                RaisePropertyChanged();
            }
        }

        [Scriptable]
        public bool SupportsVoltageMeasurements => true;

        [Scriptable]
        public bool SupportsCurrentMeasurements => true;

        [Scriptable]
        public bool SupportsResistanceMeasurements => true;

        [Scriptable]
        public MeasureFunction MeasureFunction
        {
            // This is unguarded, unlike MeasureMode, but the setter still raises a change
            // notification here.
            get
            {
                return MeasureDriver.MeasureFunction;
            }
            set
            {
                MeasureDriver.MeasureFunction = value;
                RaisePropertyChanged();
            }
        }

        public MeasureFunction LastMeasureFunction => MeasureDriver.LastMeasureFunction;

        [Scriptable]
        public bool FilterEnabled
        {
            // The getter reports false and the setter throws, so scripts can read the filter state
            // but cannot set it.
            get { return false; }
            set { throw new NotSupportedException("This method is not supported on the M81-SMU"); }
        }

        [Scriptable]
        public bool TraditionalLowpassFilterEnabled
        {
            get { return false; }
            set { throw new NotSupportedException("This method is not supported on the M81-SMU"); }
        }

        [Scriptable]
        public FilterCornerFrequency LowpassCornerFrequency
        {
            // Both accessors throw for this and for the next four filter properties.
            get { throw new NotSupportedException("This method is not supported on the M81-SMU"); }
            set { throw new NotSupportedException("This method is not supported on the M81-SMU"); }
        }

        [Scriptable]
        public FilterRolloff LowpassRolloff
        {
            get { throw new NotSupportedException("This method is not supported on the M81-SMU"); }
            set { throw new NotSupportedException("This method is not supported on the M81-SMU"); }
        }

        [Scriptable]
        public FilterCornerFrequency HighpassCornerFrequency
        {
            get { throw new NotSupportedException("This method is not supported on the M81-SMU"); }
            set { throw new NotSupportedException("This method is not supported on the M81-SMU"); }
        }

        [Scriptable]
        public FilterRolloff HighpassRolloff
        {
            get { throw new NotSupportedException("This method is not supported on the M81-SMU"); }
            set { throw new NotSupportedException("This method is not supported on the M81-SMU"); }
        }

        [Scriptable]
        public FilterOptimization FilterOptimization
        {
            get { throw new NotSupportedException("This method is not supported on the M81-SMU"); }
            set { throw new NotSupportedException("This method is not supported on the M81-SMU"); }
        }

        [Scriptable]
        public SourceChannel ReferenceSource
        {
            get
            {
                ThrowIfMeasureDisabled();

                return MeasureDriver.ReferenceSource;
            }
            set
            {
                ThrowIfMeasureDisabled();

                MeasureDriver.ReferenceSource = value;
                RaisePropertyChanged();
            }
        }

        [Scriptable]
        public int ReferenceHarmonic
        {
            get
            {
                ThrowIfMeasureDisabled();

                return MeasureDriver.ReferenceHarmonic;
            }
            set
            {
                ThrowIfMeasureDisabled();

                MeasureDriver.ReferenceHarmonic = value;
                RaisePropertyChanged();
            }
        }

        [Scriptable]
        public double ReferencePhaseShift
        {
            get
            {
                ThrowIfMeasureDisabled();

                return MeasureDriver.ReferencePhaseShift;
            }
            set
            {
                ThrowIfMeasureDisabled();

                MeasureDriver.ReferencePhaseShift = value;
                RaisePropertyChanged();
            }
        }

        [Scriptable]
        public double LockInTimeConstant
        {
            get
            {
                ThrowIfMeasureDisabled();

                return MeasureDriver.LockInTimeConstant;
            }
            set
            {
                ThrowIfMeasureDisabled();

                MeasureDriver.LockInTimeConstant = value;
                RaisePropertyChanged();
            }
        }

        [Scriptable]
        public LockInFilterRolloff LockInRolloff
        {
            get
            {
                ThrowIfMeasureDisabled();

                return MeasureDriver.LockInRolloff;
            }
            set
            {
                ThrowIfMeasureDisabled();

                MeasureDriver.LockInRolloff = value;
                RaisePropertyChanged();
            }
        }

        [Scriptable]
        public bool LockInHighpassDigitalFilterEnabled
        {
            get
            {
                ThrowIfMeasureDisabled();

                return MeasureDriver.LockInHighpassDigitalFilterEnabled;
            }
            set
            {
                ThrowIfMeasureDisabled();

                MeasureDriver.LockInHighpassDigitalFilterEnabled = value;
                RaisePropertyChanged();
            }
        }

        [Scriptable]
        [Obsolete("Use LockInAveragingFilterEnabled instead.")]
        public bool LockInFirEnabled
        {
            // This obsolete alias goes through LockInAveragingFilterEnabled, so it gets that
            // property's measure check and change notification.
            get => LockInAveragingFilterEnabled;
            set => LockInAveragingFilterEnabled = value;
        }

        [Scriptable]
        public bool LockInAveragingFilterEnabled
        {
            get
            {
                ThrowIfMeasureDisabled();

                return MeasureDriver.LockInAveragingFilterEnabled;
            }
            set
            {
                ThrowIfMeasureDisabled();

                MeasureDriver.LockInAveragingFilterEnabled = value;
                RaisePropertyChanged();
            }
        }

        [Scriptable]
        [Obsolete("Use ReferenceCycles instead")]
        public int FirCycles
        {
            // This obsolete alias forwards to ReferenceCycles and inherits its check and
            // notification.
            get => ReferenceCycles;
            set => ReferenceCycles = value;
        }

        [Scriptable]
        public int ReferenceCycles
        {
            get
            {
                ThrowIfMeasureDisabled();

                return MeasureDriver.ReferenceCycles;
            }
            set
            {
                ThrowIfMeasureDisabled();

                MeasureDriver.ReferenceCycles = value;
                RaisePropertyChanged();
            }
        }

        [Scriptable]
        [Obsolete("Use LockInLowPassFilterEnabled instead.")]
        public bool LockInIirEnabled
        {
            // This obsolete alias forwards to LockInLowPassFilterEnabled and inherits its check
            // and notification.
            get => LockInLowPassFilterEnabled;
            set => LockInLowPassFilterEnabled = value;
        }

        [Scriptable]
        public bool LockInLowPassFilterEnabled
        {
            get
            {
                ThrowIfMeasureDisabled();

                return MeasureDriver.LockInLowPassFilterEnabled;
            }
            set
            {
                ThrowIfMeasureDisabled();

                MeasureDriver.LockInLowPassFilterEnabled = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// The measurement results from here to the lock-in reads forward to the measure driver
        /// without the measure check.
        /// </summary>
        [Scriptable]
        public double Dc => MeasureDriver.Dc;

        [Scriptable]
        public double DcImmediate => MeasureDriver.DcImmediate;

        [Scriptable]
        public double Rms => MeasureDriver.Rms;

        [Scriptable]
        public double RmsImmediate => MeasureDriver.RmsImmediate;

        [Scriptable]
        public double PeakToPeak => MeasureDriver.PeakToPeak;

        [Scriptable]
        public double PeakToPeakImmediate => MeasureDriver.PeakToPeakImmediate;

        [Scriptable]
        public double PositivePeak => MeasureDriver.PositivePeak;

        [Scriptable]
        public double PositivePeakImmediate => MeasureDriver.PositivePeakImmediate;

        [Scriptable]
        public double NegativePeak => MeasureDriver.NegativePeak;

        [Scriptable]
        public double NegativePeakImmediate => MeasureDriver.NegativePeakImmediate;

        [Scriptable]
        public double LockInX => MeasureDriver.LockInX;

        [Scriptable]
        public double LockInXImmediate => MeasureDriver.LockInXImmediate;

        [Scriptable]
        public double LockInY => MeasureDriver.LockInY;

        [Scriptable]
        public double LockInYImmediate => MeasureDriver.LockInYImmediate;

        [Scriptable]
        public double LockInMagnitude => MeasureDriver.LockInMagnitude;

        [Scriptable]
        public double LockInMagnitudeImmediate => MeasureDriver.LockInMagnitudeImmediate;

        [Scriptable]
        public double LockInAngle => MeasureDriver.LockInAngle;

        [Scriptable]
        public double LockInAngleImmediate => MeasureDriver.LockInAngleImmediate;

        [Scriptable]
        public double LockInFrequency => MeasureDriver.LockInFrequency;

        [Scriptable]
        public LockInResult LockInMeasurement => MeasureDriver.LockInMeasurement;

        [Scriptable]
        public bool PllLockStatus => MeasureDriver.PllLockStatus;

        [Scriptable]
        public ResistanceMode ResistanceMode
        {
            get => MeasureDriver.ResistanceMode;

            set
            {
                MeasureDriver.ResistanceMode = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// This obsolete member reads and writes the same measure driver property as
        /// ResistanceSource.
        /// </summary>
        [Scriptable]
        [Obsolete]
        public SourceChannel ResistanceReferenceSource
        {
            get => MeasureDriver.ResistanceSource;
            set => MeasureDriver.ResistanceSource = value;
        }

        [Scriptable]
        public SourceChannel ResistanceSource
        {
            get => MeasureDriver.ResistanceSource;
            set => MeasureDriver.ResistanceSource = value;
        }

        [Scriptable]
        public double Resistance => MeasureDriver.Resistance;

        [Scriptable]
        public double ResistanceImmediate => MeasureDriver.ResistanceImmediate;

        [Scriptable]
        public double DcResistance => MeasureDriver.DcResistance;

        [Scriptable]
        public double RelativeDcResistance => MeasureDriver.RelativeDcResistance;

        [Scriptable]
        public double DcResistanceRelativeBaseline
        {
            get => MeasureDriver.DcResistanceRelativeBaseline;

            set => MeasureDriver.DcResistanceRelativeBaseline = value;
        }

        [Scriptable]
        public double CompensatedResistance => MeasureDriver.CompensatedResistance;

        [Scriptable]
        public double ResistanceCapacitance => MeasureDriver.ResistanceCapacitance;

        [Scriptable]
        public double ResistanceRange
        {
            get => MeasureDriver.ResistanceRange;

            set => MeasureDriver.ResistanceRange = value;
        }

        [Scriptable]
        public bool ResistanceAutoRangeEnabled
        {
            get => MeasureDriver.ResistanceAutoRangeEnabled;

            set => MeasureDriver.ResistanceAutoRangeEnabled = value;
        }

        [Scriptable]
        public double ResistanceMagnitude => MeasureDriver.ResistanceMagnitude;

        [Scriptable]
        public double ResistanceInPhase => MeasureDriver.ResistanceInPhase;

        [Scriptable]
        public double ResistanceQuadrature => MeasureDriver.ResistanceQuadrature;

        [Scriptable]
        public double ResistancePhase => MeasureDriver.ResistancePhase;

        [Scriptable]
        public ResistanceExcitationType ResistanceExcitationType
        {
            get => MeasureDriver.ResistanceExcitationType;

            set => MeasureDriver.ResistanceExcitationType = value;
        }

        [Scriptable]
        public bool OptimizeResistance
        {
            get => MeasureDriver.OptimizeResistance;

            set => MeasureDriver.OptimizeResistance = value;
        }

        [Scriptable]
        public double ActualResistanceObservationTime => MeasureDriver.ActualResistanceObservationTime;

        [Scriptable]
        public bool ResistanceObservationTimeState
        {
            get => MeasureDriver.ResistanceObservationTimeState;

            set => MeasureDriver.ResistanceObservationTimeState = value;
        }

        [Scriptable]
        public double RequestedResistanceObservationTime
        {
            get => MeasureDriver.RequestedResistanceObservationTime;

            set => MeasureDriver.RequestedResistanceObservationTime = value;
        }

        [Scriptable]
        public double ResistanceObservationTimeNoiseBandwidth => MeasureDriver.ResistanceObservationTimeNoiseBandwidth;

        [Scriptable]
        public M81MeasureDisplayMode DisplayMode
        {
            get => MeasureDriver.DisplayMode;

            set => MeasureDriver.DisplayMode = value;
        }

        [Scriptable]
        public bool ReadRunning => MeasureDriver.ReadRunning;

        [Scriptable]
        public double ReadTimeoutInSeconds
        {
            get => MeasureDriver.ReadTimeoutInSeconds;

            set => MeasureDriver.ReadTimeoutInSeconds = value;
        }

        public MeasureMode LastMeasureMode => MeasureDriver.LastMeasureMode;

        public M81MeasureDisplayMode LastDisplayMode
        {
            get => MeasureDriver.LastDisplayMode;

            set => MeasureDriver.LastDisplayMode = value;
        }

        /// <summary>
        /// These casts throw InvalidCastException when the measure driver does not also implement
        /// IM81VoltageMeasureDriver.
        /// </summary>
        public MeasurementInputConfiguration LastInputConfiguration => ((IM81VoltageMeasureDriver)MeasureDriver).LastInputConfiguration;
        public CouplingType LastCoupling => ((IM81VoltageMeasureDriver)MeasureDriver).LastCoupling;
        public bool LastAutoRangeEnabled => ((IM81VoltageMeasureDriver)MeasureDriver).LastAutoRangeEnabled;
        public DataChannel RangeDataChannel => ((IM81VoltageMeasureDriver)MeasureDriver).RangeDataChannel;

        /// <summary>
        /// This always reads 0 and ignores any value written to it.
        /// </summary>
        [Scriptable]
        public double SettleTimeout { get => 0; set { } }

        public MeasurementInputConfiguration InputConfiguration
        {
            // Both accessors throw, and so do both accessors of Coupling below.
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        [Scriptable]
        public CouplingType Coupling
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        [Scriptable]
        public VoltageSenseMode VoltageMeasureSenseMode
        {
            get
            {
                ThrowIfMeasureDisabled();

                // This is guarded like the other measure settings, but its setter raises no change
                // notification.
                return MeasureDriver.VoltageMeasureSenseMode;
            }
            set
            {
                ThrowIfMeasureDisabled();

                MeasureDriver.VoltageMeasureSenseMode = value;
            }
        }

        #endregion Properties

        #region Methods

        [Scriptable]
        public void AutoPhase()
        {
            MeasureDriver.AutoPhase();
        }

        /// <summary>
        /// The output is turned off, changed to DC, given the new amplitude and turned on again, so
        /// it ends enabled even if it was off before. If any step throws, the output stays off. The
        /// source mode is not changed, so the current amplitude is written in whatever mode the
        /// module is in.
        /// </summary>
        [Scriptable]
        public void Current(double currentInAmps)
        {
            OutputEnabled = false;
            Shape = SourceShape.Dc;
            CurrentAmplitude = currentInAmps;
            OutputEnabled = true;
        }

        [Scriptable]
        public void Current(double currentInAmps, double frequencyInHz, double dcOffsetInAmps, double phaseInDegrees)
        {
            // This throws before the output is touched when the base reports no AC support.
            ThrowIfAcNotSupported();

            OutputEnabled = false;
            // Only a DC shape is replaced with a sine. Any other AC shape already selected is
            // kept.
            if (Shape == SourceShape.Dc)
            {
                Shape = SourceShape.Sine;
            }
            CurrentAmplitude = currentInAmps;
            Frequency = frequencyInHz;
            // The offset is written after the amplitude and frequency, and phase is written last,
            // before the output is turned back on.
            CurrentDcOffset = dcOffsetInAmps;
            Phase = phaseInDegrees;
            OutputEnabled = true;
        }

        /// <summary>
        /// This is the voltage counterpart of Current(double) and uses the same sequence of output
        /// off, DC shape, amplitude, output on.
        /// </summary>
        [Scriptable]
        public void Voltage(double voltageInVolts)
        {
            OutputEnabled = false;
            Shape = SourceShape.Dc;
            VoltageAmplitude = voltageInVolts;
            OutputEnabled = true;
        }

        [Scriptable]
        public void Voltage(double voltageInVolts, double frequencyInHz, double dcOffsetInVolts, double phaseInDegrees)
        {
            // This follows the same steps as the AC Current overload, writing the voltage
            // amplitude and offset instead.
            ThrowIfAcNotSupported();

            OutputEnabled = false;
            if (Shape == SourceShape.Dc)
            {
                Shape = SourceShape.Sine;
            }
            VoltageAmplitude = voltageInVolts;
            Frequency = frequencyInHz;
            VoltageDcOffset = dcOffsetInVolts;
            Phase = phaseInDegrees;
            OutputEnabled = true;
        }

        /// <summary>
        /// An averaging time of 1 is used when none is given. The value is passed to the measure
        /// driver unchanged.
        /// </summary>
        [Scriptable]
        public void ConfigureDcMeasurement(double averagingTime = 1)
        {
            MeasureDriver.ConfigureDcMeasurement(averagingTime);
        }

        [Scriptable]
        public void ConfigureAcMeasurement(double averagingTime = 1)
        {
            MeasureDriver.ConfigureAcMeasurement(averagingTime);
        }

        [Scriptable]
        public void ConfigureLockInMeasurement(SourceChannel referenceSource, double lockInTimeConstant, LockInFilterRolloff lockInRolloff,
            double referencePhaseShirt, int referenceHarmonic = 1, bool lockInAveragingFilterEnabled = true,
            int referenceCycles = 1, bool lockInLowPassFilterEnabled = true)
        {
            // All arguments are passed through in the same order, defaults included.
            MeasureDriver.ConfigureLockInMeasurement(
                referenceSource,
                lockInTimeConstant,
                lockInRolloff,
                referencePhaseShirt,
                referenceHarmonic,
                lockInAveragingFilterEnabled,
                referenceCycles,
                lockInLowPassFilterEnabled);
        }

        [Scriptable]
        public void ConfigureInputLowpassFilter(FilterCornerFrequency frequency, FilterRolloff rolloff = FilterRolloff.R12)
        {
            // This one, and the highpass variant below, always throw whatever arguments are given.
            throw new NotSupportedException();
        }

        [Scriptable]
        public void ConfigureInputHighpassFilter(FilterCornerFrequency frequency, FilterRolloff rolloff = FilterRolloff.R12)
        {
            throw new NotSupportedException();
        }

        [Scriptable]
        public void Initiate()
        {
            // No special action needs to be taken to intiate the sweep
        }

        [Scriptable]
        public void OptimizeResistanceOnce()
        {
            MeasureDriver.OptimizeResistanceOnce();
        }

        [Scriptable]
        public void ClearBaselineValue()
        {
            MeasureDriver.ClearBaselineValue();
        }

        [Scriptable]
        public void ZeroResistance()
        {
            MeasureDriver.ZeroResistance();
        }

        /// <summary>
        /// The timeout is passed to the measure driver in milliseconds, as given.
        /// </summary>
        [Scriptable]
        public double Fetch(double timeoutInMs)
        {
            return MeasureDriver.Fetch(timeoutInMs);
        }

        [Scriptable]
        public double Read(double timeoutInMs)
        {
            return MeasureDriver.Read(timeoutInMs);
        }

        [Scriptable]
        public void ReadStart()
        {
            MeasureDriver.ReadStart();
        }

        [Scriptable]
        public void ReadAbort()
        {
            MeasureDriver.ReadAbort();
        }

        [Scriptable]
        public double ReadResult()
        {
            return MeasureDriver.ReadResult();
        }

        /// <summary>
        /// This cast throws InvalidCastException when the measure driver does not implement IMeter.
        /// </summary>
        [Scriptable]
        public void Configure(MeasureMode mode, double range, double resolution)
        {
            ((IMeter)MeasureDriver).Configure(mode, range, resolution);
        }

        [Scriptable]
        public void AcConfigureBandwidth(double minFreq, double maxFreq)
        {
            MeasureDriver.AcConfigureBandwidth(minFreq, maxFreq);
        }

        /// <summary>
        /// Only the settings flag is checked. This neither tests whether MeasureDriver is null nor
        /// checks the connection state.
        /// </summary>
        private void ThrowIfMeasureDisabled()
        {
            if (!M81SourceMeasureUnitSettings.MeasureChannelEnabled)
            {
                throw new InvalidOperationException("The M81-SMU's measure channel must be connected and enabled for this action to be performed");
            }
        }

        #endregion Methods

        #endregion Measure functionality

        public override void SetDataChannelsInactive()
        {
            // The base channels are deactivated first, then the measure driver's channels when the
            // measure channel is enabled.
            base.SetDataChannelsInactive();

            if (M81SourceMeasureUnitSettings.MeasureChannelEnabled)
            {
                MeasureDriver.SetDataChannelsInactive();
            }
        }

        /// <summary>
        /// The base Disconnect is not called here. Only the measure driver is disconnected and the
        /// local flag cleared.
        /// </summary>
        public override void Disconnect()
        {
            if (M81SourceMeasureUnitSettings.MeasureChannelEnabled)
            {
                MeasureDriver.Disconnect();
            }

            connected = false;
        }

        public void StartSimulatedSweep(
            PrisaDex.MCSPlatform.Scripting.Scripting.DataAcquisitionApi api,
            CancellationToken cancellationToken)
        {
            // The simulated sweep runs through SweepApi, which has just been initialized with the
            // current Simulator.
            SweepApi.StartSimulatedSweep(api, cancellationToken);
        }

        public void ResetSimulatedSweep()
        {
            SweepApi.ResetSimulatedSweep();
        }

        /// <summary>
        /// The same communicator is handed to the measure driver, so both halves send their
        /// commands over one host link.
        /// </summary>
        public override void SetHostCommunicator(IHostCommunicator hostCommunicator)
        {
            Communicator = hostCommunicator;

            if (M81SourceMeasureUnitSettings.MeasureChannelEnabled)
            {
                MeasureDriver.SetHostCommunicator(Communicator);
            }
        }

        public override void SetLastIdQueryResponse(string hostIdQueryResponse)
        {
            // The measure driver also receives the identity reply when the measure channel is
            // enabled.
            LastIdQueryResponse = hostIdQueryResponse;

            if (M81SourceMeasureUnitSettings.MeasureChannelEnabled)
            {
                MeasureDriver.SetLastIdQueryResponse(hostIdQueryResponse);
            }
        }

        /// <summary>
        /// The source mode is polled here, along with the base and measure queries. The response
        /// handler parses the reply into LastSourceMode. The second callback reads SourceMode and
        /// discards the value, relying only on the getter's side effects.
        /// </summary>
        public override void RegisterConstantPeriodicQueries(IScpiQueryBuilder constantQueryBuilder)
        {
            base.RegisterConstantPeriodicQueries(constantQueryBuilder);

            constantQueryBuilder.RegisterQuery(
                SourceModeScpi,
                s =>
                {
                    LastSourceMode = ParseSourceModeResponse(s);
                },
                () => { var _ = SourceMode; });

            if (M81SourceMeasureUnitSettings.MeasureChannelEnabled)
            {
                MeasureDriver.RegisterConstantPeriodicQueries(constantQueryBuilder);
            }
        }

        public override void RegisterDynamicPeriodicQueries(IScpiQueryBuilder dynamicQueryBuilder)
        {
            base.RegisterDynamicPeriodicQueries(dynamicQueryBuilder);

            // LastShape and LastSourceMode are read once, at registration time. If the mode or
            // shape later changes, different nodes are polled only after these queries are
            // registered again.
            var suffix = GetRmsOrPeakScpi(LastShape);

            // Voltage mode registers amplitude, auto-range and range queries. Any other mode
            // registers only the current amplitude and range, with no auto-range query.
            if (LastSourceMode == SourceMode.Voltage)
            {
                var scpi = $"{ModuleScpiAddress}:VOLT:LEV:AMPL:{ suffix }";

                // Each reply is converted with ScpiConvert<double> into the matching data channel.
                // The alternate callback reads the property and pushes its value into the same
                // channel.
                dynamicQueryBuilder.RegisterQuery(
                    scpi,
                    s => { VoltageAmplitudeDataChannel.UpdateCurrentValue(ScpiUtilities.ScpiConvert<double>(s)); },
                    () => VoltageAmplitudeDataChannel.UpdateCurrentValue(VoltageAmplitude));

                dynamicQueryBuilder.RegisterQuery(
                    AutoRangeScpi,
                    s =>
                    {
                        LastSourceAutoRangeEnabled = ScpiUtilities.FromScpi(s);
                    },
                    () => { var _ = SourceAutoRangeEnabled; });

                dynamicQueryBuilder.RegisterQuery(
                    VoltageSourceRangeScpi,
                    s => { VoltageSourceRangeDataChannel.UpdateCurrentValue(ScpiUtilities.ScpiConvert<double>(s)); },
                    () => VoltageSourceRangeDataChannel.UpdateCurrentValue(VoltageSourceRange));
            }
            else
            {
                var scpi = $"{ModuleScpiAddress}:CURR:LEV:AMPL:{ suffix }";

                dynamicQueryBuilder.RegisterQuery(
                    scpi,
                    s => { CurrentAmplitudeDataChannel.UpdateCurrentValue(ScpiUtilities.ScpiConvert<double>(s)); },
                    () => CurrentAmplitudeDataChannel.UpdateCurrentValue(CurrentAmplitude));

                dynamicQueryBuilder.RegisterQuery(
                    CurrentSourceRangeScpi,
                    s => { CurrentRangeDataChannel.UpdateCurrentValue(ScpiUtilities.ScpiConvert<double>(s)); },
                    () => CurrentRangeDataChannel.UpdateCurrentValue(CurrentSourceRange));
            }

            // Measure queries are added after the source queries, and only when the measure
            // channel is enabled.
            if (M81SourceMeasureUnitSettings.MeasureChannelEnabled)
            {
                MeasureDriver.RegisterDynamicPeriodicQueries(dynamicQueryBuilder);
            }
        }

        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            // The measure driver's pane entry is added before this module's own template.
            if (M81SourceMeasureUnitSettings.MeasureChannelEnabled)
            {
                MeasureDriver.AddToMonitorPane(templateService);
            }
            var id = templateService.AddTemplate(this);
            var template = templateService.GetTemplate(id);

            // The channels are created here on every call to this method. Connected creates them
            // only when DataChannels is empty.
            InstantiateDataChannels();

            var userPreferences = ContainerLocator.Container.Resolve<IUserPreferences>();
            // This builds the same kind of view that GetMonitorView returns, with the user
            // preferences resolved from the container.
            var monitorView = new M81SourceMeasureUnitDriverMonitor(
                new M81SourceMeasureUnitDriverMonitorViewModel(this, template, userPreferences));

            var settings = M81SourceMeasureUnitSettings;
            // The header is the signature followed by the name in quotes and parentheses. For
            // example, signature "M81" and name "Smu1" give M81 ("Smu1").
            template.Header = settings.InstrumentSignature + " (\"" + Name + "\")";
            template.EmbeddedView = monitorView;
            template.ValueVisible = true;
            template.StatusVisible = true;
            template.ConnectionSwitchEnabled = true;
        }

        /// <summary>
        /// This intentionally adds nothing.
        /// </summary>
        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
            // No access to utilities.
        }

        public override void CancelLongRunningProcesses()
        {
            cancellationTokenSource?.Cancel();

            // The measure driver's long-running work is canceled as well when the measure channel
            // is enabled.
            if (M81SourceMeasureUnitSettings.MeasureChannelEnabled)
            {
                MeasureDriver.CancelLongRunningProcesses();
            }
        }

        protected override void DoFinishOperations(CancellationToken cancellationToken)
        {
            // The mode is taken from the settings, not from the module, so the finish amplitude
            // goes to the node for the configured mode. The output state is applied after the
            // amplitude.
            if (M81SourceMeasureUnitSettings.ApplyAmplitudeAtFinish &&
                M81SourceMeasureUnitSettings.SourceMode == SourceMode.Voltage)
            {
                VoltageAmplitude = M81SourceMeasureUnitSettings.AmplitudeAtFinish;
            }
            else if (M81SourceMeasureUnitSettings.ApplyAmplitudeAtFinish &&
                M81SourceMeasureUnitSettings.SourceMode == SourceMode.Current)
            {
                CurrentAmplitude = M81SourceMeasureUnitSettings.CurrentAmplitudeAtFinish;
            }

            if (M81SourceMeasureUnitSettings.ApplyOutputEnabledAtFinish)
            {
                OutputEnabled = M81SourceMeasureUnitSettings.OutputEnabledAtFinish;
            }
        }

        protected override string GetFinishOperationDescription()
        {
            // Pieces are joined with a comma. For example, a voltage finish of 2.5 with output off
            // gives "Go to 2.5 V, Turn off output". When nothing applies, the text is "No changes
            // to instrument".
            var operationDesc = string.Empty;

            if (M81SourceMeasureUnitSettings.ApplyAmplitudeAtFinish &&
                M81SourceMeasureUnitSettings.SourceMode == SourceMode.Voltage)
            {
                operationDesc += $"Go to {M81SourceMeasureUnitSettings.AmplitudeAtFinish} V";
            }
            else if (M81SourceMeasureUnitSettings.ApplyAmplitudeAtFinish &&
                M81SourceMeasureUnitSettings.SourceMode == SourceMode.Current)
            {
                operationDesc += $"Go to {M81SourceMeasureUnitSettings.CurrentAmplitudeAtFinish} A";
            }

            if (M81SourceMeasureUnitSettings.ApplyOutputEnabledAtFinish)
            {
                if (!string.IsNullOrEmpty(operationDesc))
                {
                    operationDesc += ", ";
                }

                var outputText = M81SourceMeasureUnitSettings.OutputEnabledAtFinish ? "on" : "off";
                operationDesc += "Turn " + outputText + " output";
            }

            if (string.IsNullOrEmpty(operationDesc))
            {
                operationDesc = "No changes to instrument";
            }

            return operationDesc;
        }

        protected override void ApplySettings()
        {
            // The mode is written first, so LastSourceMode and the SCPI keyword properties are
            // correct before any other setting is sent.
            SourceMode = M81SourceMeasureUnitSettings.SourceMode;

            if (M81SourceMeasureUnitSettings.ApplyDuty)
            {
                Duty = M81SourceMeasureUnitSettings.Duty;
            }

            if (M81SourceMeasureUnitSettings.ApplyShape)
            {
                Shape = M81SourceMeasureUnitSettings.Shape;
            }

            if (M81SourceMeasureUnitSettings.ApplyAcValueMode)
            {
                AcValueMode = M81SourceMeasureUnitSettings.AcValueMode;
            }

            if (M81SourceMeasureUnitSettings.ApplyFrequency)
            {
                Frequency = M81SourceMeasureUnitSettings.Frequency;
            }

            if (M81SourceMeasureUnitSettings.ApplySyncEnabled)
            {
                SyncEnabled = M81SourceMeasureUnitSettings.SyncEnabled;
            }

            if (M81SourceMeasureUnitSettings.ApplySyncSource)
            {
                SyncSource = M81SourceMeasureUnitSettings.SyncSource;
            }

            if (M81SourceMeasureUnitSettings.ApplySyncPhaseShift)
            {
                SyncPhaseShift = M81SourceMeasureUnitSettings.SyncPhaseShift;
            }

            // This runs the blocking averaging write, so connecting waits for the module's
            // operation-complete reply when the setting is enabled.
            if (M81SourceMeasureUnitSettings.ApplyReadbackAveragingTime)
            {
                ReadbackAveragingTime = M81SourceMeasureUnitSettings.ReadbackAveragingTime;
            }

            // Only the settings block for the configured mode is sent. Settings for the other mode
            // are left untouched on the module.
            if (M81SourceMeasureUnitSettings.SourceMode == SourceMode.Voltage)
            {
                ApplyVoltageSourceSettings();
            }
            else
            {
                ApplyCurrentSourceSettings();
            }

            // These local functions are declared after their use, which C# allows, and they read
            // the same settings object directly.
            void ApplyVoltageSourceSettings()
            {
                if (M81SourceMeasureUnitSettings.ApplyAmplitude)
                {
                    VoltageAmplitude = M81SourceMeasureUnitSettings.Amplitude;
                }

                if (M81SourceMeasureUnitSettings.ApplyDcOffset)
                {
                    VoltageDcOffset = M81SourceMeasureUnitSettings.DcOffset;
                }

                // Auto range is only ever switched on here. When the settings flag is false, the
                // fixed range is written and SourceAutoRangeEnabled is never set to false.
                if (M81SourceMeasureUnitSettings.ApplyVoltageSourceRange)
                {
                    if (M81SourceMeasureUnitSettings.AutoRangeEnabled)
                    {
                        SourceAutoRangeEnabled = M81SourceMeasureUnitSettings.AutoRangeEnabled;
                    }
                    else
                    {
                        VoltageSourceRange = M81SourceMeasureUnitSettings.VoltageSourceRange;
                    }
                }

                // When sourcing voltage, the configured protection limits go to the current
                // limits.
                if (M81SourceMeasureUnitSettings.ApplyProtectionLimitHigh)
                {
                    CurrentProtectionLimitHigh = M81SourceMeasureUnitSettings.ProtectionLimitHigh;
                }

                if (M81SourceMeasureUnitSettings.ApplyProtectionLimitLow)
                {
                    CurrentProtectionLimitLow = M81SourceMeasureUnitSettings.ProtectionLimitLow;
                }

                if (M81SourceMeasureUnitSettings.ApplyVoltageSense)
                {
                    VoltageSense = M81SourceMeasureUnitSettings.VoltageSense;
                }
            }

            void ApplyCurrentSourceSettings()
            {
                // When sourcing current, the guard, disable-on-compliance and voltage protection
                // settings are written, along with the current amplitude, offset and range.
                if (M81SourceMeasureUnitSettings.ApplyGuardsEnabled)
                {
                    GuardsEnabled = M81SourceMeasureUnitSettings.GuardsEnabled;
                }

                if (M81SourceMeasureUnitSettings.ApplyDisableOnCompliance)
                {
                    DisableOnCompliance = M81SourceMeasureUnitSettings.DisableOnCompliance;
                }

                if (M81SourceMeasureUnitSettings.ApplyAmplitude)
                {
                    CurrentAmplitude = M81SourceMeasureUnitSettings.CurrentSourceAmplitude;
                }

                if (M81SourceMeasureUnitSettings.ApplyDcOffset)
                {
                    CurrentDcOffset = M81SourceMeasureUnitSettings.CurrentSourceDcOffset;
                }

                if (M81SourceMeasureUnitSettings.ApplyVoltageProtectionLimitHigh)
                {
                    VoltageProtectionLimitHigh = M81SourceMeasureUnitSettings.VoltageProtectionLimitHigh;
                }

                if (M81SourceMeasureUnitSettings.ApplyVoltageProtectionLimitLow)
                {
                    VoltageProtectionLimitLow = M81SourceMeasureUnitSettings.VoltageProtectionLimitLow;
                }

                if (M81SourceMeasureUnitSettings.ApplyCurrentSourceRange)
                {
                    // As in voltage mode, a true flag enables auto range, and a false flag writes
                    // the fixed current range instead.
                    if (M81SourceMeasureUnitSettings.CurrentSourceAutoRangeEnabled)
                    {
                        SourceAutoRangeEnabled = M81SourceMeasureUnitSettings.CurrentSourceAutoRangeEnabled;
                    }
                    else
                    {
                        CurrentSourceRange = M81SourceMeasureUnitSettings.CurrentSourceRange;
                    }
                }
            }

            // The output state is applied last, after every waveform and limit setting has been
            // sent.
            if (M81SourceMeasureUnitSettings.ApplyOutputEnabled)
            {
                OutputEnabled = M81SourceMeasureUnitSettings.OutputEnabled;
            }
        }

        protected override void DcOffsetPeriodicUpdate()
        {
            // The base refresh runs first, and its LastDcOffset is then routed to the voltage or
            // current offset channel according to the cached mode.
            base.DcOffsetPeriodicUpdate();

            if (LastSourceMode == SourceMode.Voltage)
            {
                VoltageDcOffsetDataChannel.UpdateCurrentValue(LastDcOffset);
            }
            else
            {
                CurrentDcOffsetDataChannel.UpdateCurrentValue(LastDcOffset);
            }
        }

        protected override UserControl GetMonitorView(IMonitorPaneTemplate template)
        {
            var userPreferences = ContainerLocator.Container.Resolve<IUserPreferences>();
            var monitorView = new M81SourceMeasureUnitDriverMonitor(
                new M81SourceMeasureUnitDriverMonitorViewModel(this, template, userPreferences));

            return monitorView;
        }

        /// <summary>
        /// Only Voltage and Current are accepted, and every other SourceMode value is reported as
        /// unsupported.
        /// </summary>
        protected override bool InstrumentSupportsSourceMode(SourceMode mode)
        {
            return mode == SourceMode.Voltage || mode == SourceMode.Current;
        }

        /// <summary>
        /// The base channels are created first, then six source channels, each with an interval
        /// that evaluates to 1000. All channels, base ones included, are then added to the data
        /// feed engine.
        /// </summary>
        protected override void InstantiateDataChannels()
        {
            base.InstantiateDataChannels();

            // Setup source state data channels: Voltage or current
            VoltageAmplitudeDataChannel = new DataChannel(
                Name,
                VoltageAmplitudeDataChannelName,
                "Source: Voltage amplitude",
                DataType.Voltage,
                (int)(TimeSpan.FromMilliseconds(1000).TotalMilliseconds));

            // Channels are keyed by ChannelName, which is the name constant passed to the
            // constructor above.
            DataChannels.Add(VoltageAmplitudeDataChannel.ChannelName, VoltageAmplitudeDataChannel);

            VoltageDcOffsetDataChannel = new DataChannel(
                Name,
                VoltageDcOffsetDataChannelName,
                "Source: Voltage DC offset",
                DataType.Voltage,
                (int)(TimeSpan.FromMilliseconds(1000).TotalMilliseconds));
            DataChannels.Add(VoltageDcOffsetDataChannel.ChannelName, VoltageDcOffsetDataChannel);

            VoltageSourceRangeDataChannel = new DataChannel(
                Name,
                VoltageSourceRangeDataChannelName,
                "Source: Voltage range",
                DataType.Voltage,
                (int)(TimeSpan.FromMilliseconds(1000).TotalMilliseconds));
            DataChannels.Add(VoltageSourceRangeDataChannel.ChannelName, VoltageSourceRangeDataChannel);

            CurrentAmplitudeDataChannel = new DataChannel(
                Name,
                CurrentAmplitudeDataChannelName,
                "Source: Current amplitude",
                DataType.Current,
                (int)(TimeSpan.FromMilliseconds(1000).TotalMilliseconds));

            DataChannels.Add(CurrentAmplitudeDataChannel.ChannelName, CurrentAmplitudeDataChannel);

            CurrentDcOffsetDataChannel = new DataChannel(
                Name,
                CurrentDcOffsetDataChannelName,
                "Source: Current DC offset",
                DataType.Current,
                (int)(TimeSpan.FromMilliseconds(1000).TotalMilliseconds));
            DataChannels.Add(CurrentDcOffsetDataChannel.ChannelName, CurrentDcOffsetDataChannel);

            CurrentRangeDataChannel = new DataChannel(
                Name,
                CurrentSourceRangeDataChannelName,
                "Source: Current range",
                DataType.Current,
                (int)(TimeSpan.FromMilliseconds(1000).TotalMilliseconds));
            DataChannels.Add(CurrentRangeDataChannel.ChannelName, CurrentRangeDataChannel);

            // Add new data channels.
            DataFeedEngine.AddRange(DataChannels.Values);

            // Setup default data channels for the data feed engine.
            SetDefaultDataChannel();
        }

        /// <summary>
        /// These command roots are built from ModuleScpiAddress on each access. Getters append "?"
        /// and setters append a space and the value.
        /// </summary>
        private string CurrentSourceRangeScpi => $"{ModuleScpiAddress}:CURR:RANG";

        /// <summary>
        /// This cast throws InvalidCastException when Settings has another type. A null Settings
        /// passes through as null and throws at the first member access.
        /// </summary>
        private M81SourceMeasureUnitSettings M81SourceMeasureUnitSettings => (M81SourceMeasureUnitSettings)Settings;

        private string SourceModeScpi => $"{ModuleScpiAddress}:FUNC:MODE";

        private string VoltageSourceRangeScpi => $"{ModuleScpiAddress}:VOLT:RANG";

        private string VoltageDcOffsetScpi => $"{ModuleScpiAddress}:VOLT:LEV:OFFS";

        private string CurrentDcOffsetScpi => $"{ModuleScpiAddress}:CURR:LEV:OFFS";

        private string VoltageSenseScpi => $"{ModuleScpiAddress}:VOLT:SMOD";

        private string ReadbackAveragingScpi => $"{ModuleScpiAddress}:READ:NPLC";

        /// <summary>
        /// The sweep API is created once, on first use, and initialised on every access with the
        /// Simulator held at that moment, since each connect makes a new Simulator.
        /// </summary>
        private IM81SourceSweepApi SweepApi
        {
            // The provider is created on first use. Every later access calls Initialize again with
            // whatever Simulator is current, which is null after a disconnect.
            get
            {
                if (sweepApi == null)
                {
                    var sweepApiProvider = sweepApiProviderFactory();
                    this.sweepApi = sweepApiProvider;
                }

                sweepApi.Initialize(this, Simulator);
                return sweepApi;
            }
        }

        /// <summary>
        /// Defaults are reassigned only when the measure channel is disabled. Every source channel
        /// and measure channel is cleared first, and then the amplitude channel for the cached mode
        /// is marked as the default. When the measure channel is enabled, nothing changes here.
        /// </summary>
        private void SetDefaultDataChannel()
        {
            if (!M81SourceMeasureUnitSettings.MeasureChannelEnabled)
            {
                foreach (var channel in DataChannels.Values)
                {
                    channel.IsDefault = false;
                }

                if (MeasureDriver?.DataChannels != null)
                {
                    foreach (var channel in MeasureDriver.DataChannels.Values)
                    {
                        channel.IsDefault = false;
                    }
                }

                // Voltage marks the voltage amplitude channel and Current marks the current
                // amplitude channel. The indexer throws when the channels have not yet been
                // created.
                switch (LastSourceMode)
                {
                    case SourceMode.Voltage:
                        DataChannels[VoltageAmplitudeDataChannelName].IsDefault = true;
                        break;
                    case SourceMode.Current:
                        DataChannels[CurrentAmplitudeDataChannelName].IsDefault = true;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(SourceMode), SourceMode, null);
                }
            }
        }

        private SourceMode ParseSourceModeResponse(string response)
        {
            // Only a case-insensitive exact "VOLTAGE" gives Voltage. Any other reply, including
            // "VOLT" or an empty string, gives Current.
            return response.Equals("VOLTAGE", StringComparison.InvariantCultureIgnoreCase)
                    ? SourceMode.Voltage
                    : SourceMode.Current;
        }

        /// <summary>
        /// This implements the interface's generic query by forwarding the format and arguments
        /// unchanged to the base class's Query&lt;T&gt;.
        /// </summary>
        T IM81ModuleBase.Query<T>(string fmt, object[] args)
        {
            return base.Query<T>(fmt, args);
        }
    }
}
