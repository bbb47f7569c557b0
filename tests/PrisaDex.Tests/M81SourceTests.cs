/*
 * These tests drive simulated M81 source modules through the registered factories, the way the
 * host adds them. Start swaps the container's SCPI communicator for WriteLog, so every write the
 * drivers make lands in one shared list. Each test then checks that list is empty to show
 * simulated drivers send nothing. AddM81 and AddModule create the devices, and TestHost.OnChannel
 * points each module at an M81 name and channel before any extra configuration runs. The tests
 * connect the M81s to connect their modules, drive the modules and read values back, and
 * disconnect at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using PrisaDex.MCSPlatform.Host;
using PrisaDex.MLInfrastructure.Exceptions;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.Sources;
using Unity;
using Xunit;

namespace PrisaDex.Tests
{
    /// <summary>The simulated M81 with its source modules, added through the registered factories as the host adds them.</summary>
    public class M81SourceTests
    {
        private static (StandInHost Host, List<string> Writes) Start()
        {
            var host = TestHost.Start();
            var writes = new List<string>();
            // Any communicator the container builds from now on is a WriteLog over the same list,
            // so commands from every M81 in the test go to one list.
            host.Container.Instance.RegisterFactory<IScpiCommunicator>(_ => new WriteLog(writes));
            return (host, writes);
        }

        /// <summary>
        /// The first argument is the registered device name and the second is the instance name,
        /// which modules refer to as their host device.
        /// </summary>
        private static M81SourceMeasureSystemDriver AddM81(StandInHost host, string name = "M81") => host.AddDevice<M81SourceMeasureSystemDriver>("M81", name);

        private static T AddModule<T>(StandInHost host, string driverName, string channel, string m81 = "M81", Action<DeviceSettings> configure = null)
            where T : DriverBase
        {
            // The instance name is driverName + " on " + channel, so "M81Vs" on "Source 1" is
            // named "M81Vs on Source 1". OnChannel sets the host and channel before configure
            // runs, so configure can still change them.
            return host.AddDevice<T>(driverName, driverName + " on " + channel, TestHost.OnChannel(m81, channel, configure));
        }

        /// <summary>
        /// The cast throws InvalidCastException if the device's current interface is not an M81
        /// hosted interface.
        /// </summary>
        private static M81HostedSettings Hosted(DeviceSettings settings) => (M81HostedSettings)settings.CurrentInterfaceSettings;

        private static string[] Errors(ModelBase model)
        {
            // Errors is read only after ValidateModel has run, so it reflects the values as they
            // stand now.
            model.ValidateModel();
            return model.Errors.Select(e => e.ErrorMessage).ToArray();
        }

        /// <summary>
        /// The known types let the serializer read back the hosted interface, SMU hosted interface
        /// and GPIB settings that the saved settings may hold.
        /// </summary>
        private static DeviceSettings Load(DeviceSettings settings) =>
            TestHost.RoundTrip(settings, settings.GetType(), typeof(M81HostedSettings), typeof(M81SourceMeasureUnitHostedSettings), typeof(GpibSettings));

        [Fact]
        public void ConnectingTheM81ConnectsItsModulesBuildsTheStatusQueryAndPollsThem()
        {
            var (host, writes) = Start();
            var m81 = AddM81(host);
            var vs = AddModule<M81VoltageSourceDriver>(host, "M81Vs", "Source 1");
            var bcs = AddModule<M81BcsBalancedCurrentSourceDriver>(host, "M81Bcs", "Source 2");
            var smu = AddModule<M81SourceMeasureUnitDriver>(host, "M81Smu", "Source 3");
            // An M81 has three source channels, so the fourth source module sits in a second M81.
            var m81B = AddM81(host, "M81 B");
            var bnc = AddModule<M81BncAdapterVoltageSourceDriver>(host, "M81BncSource", "Source 1", "M81 B");
            DriverBase[] modules = { vs, bcs, smu, bnc };
            // Every module's channel settings must be valid before connecting, or connecting the
            // M81 would throw (see the duplicate and blank channel test).
            Assert.All(modules, module => Assert.Empty(Errors(Hosted(module.Settings))));

            // Connecting only the M81s is enough: the next assertion shows each module on them
            // connected and running simulated.
            m81.Connected = true;
            m81B.Connected = true;

            Assert.All(modules, module => Assert.True(module.Connected && module.IsSimulated));
            // The query has one SOUR condition per source channel in use (1 to 3) and SENS3,
            // because the SMU on Source 3 also takes measure channel 3. The BNC source on M81 B is
            // not part of this M81's query.
            Assert.Equal("TRAC:ACT?;:TRAC:DATA:OVER?;:STAT:OPER:SOUR1:COND?;:STAT:OPER:SOUR2:COND?;:STAT:OPER:SOUR3:COND?;:STAT:OPER:SENS3:COND?;*OPC?", m81.ModuleStatusQuery);

            // What the module reports changes (e.g. on its front panel); the M81's periodic queries pick it up.
            vs.Shape = SourceShape.Sine;
            // Changing the module's simulator stands in for a change made outside the driver. The
            // driver's last-read values only follow it after the status poll on the next line.
            vs.Simulator.OutputEnabled = true;
            vs.Simulator.AcValueMode = AcValueMode.Rms;
            m81.UpdateModuleStatus();
            Assert.True(vs.LastOutputEnabled);
            Assert.Equal(AcValueMode.Rms, vs.LastAcValueMode);

            // The simulated M81's own settings go to its simulator and write nothing.
            m81.DigitalOutput = 5;
            m81.SweepInitiateOnStream = true;
            // The simulated M81 keeps the values it is given and returns them on read.
            Assert.Equal((5, true), (m81.DigitalOutput, m81.SweepInitiateOnStream));
            Assert.Empty(writes);

            // Disconnecting the M81s disconnects every module on them, as the assertion after it
            // checks.
            m81.Connected = false;
            m81B.Connected = false;
            Assert.All(modules, module => Assert.False(module.Connected));
        }

        [Fact]
        public void VoltageSourceReadsBackWhatIsSetAndWritesNothingWhenSimulated()
        {
            var (host, writes) = Start();
            var m81 = AddM81(host);
            var vs = AddModule<M81VoltageSourceDriver>(host, "M81Vs", "Source 2");
            m81.Connected = true;

            // One argument gives a DC level: shape Dc, output on and auto range on.
            vs.Voltage(-2.5);
            Assert.Equal((SourceShape.Dc, -2.5, true, true), (vs.Shape, vs.VoltageAmplitude, vs.OutputEnabled, vs.AutoRangeEnabled));
            // With auto range on, a 2.5 V magnitude picks the 10 V range. The ranges seen in these
            // tests are 0.1, 1 and 10 V.
            Assert.Equal(10, vs.DcVoltageRange);

            vs.AcValueMode = AcValueMode.Rms;
            // Switching to RMS while the shape is DC leaves the amplitude at -2.5.
            Assert.Equal(-2.5, vs.VoltageAmplitude);
            // The arguments are amplitude, frequency, DC offset and phase, in that order, and the
            // call also switches the shape to Sine.
            vs.Voltage(1, 1000, 0.5, 30);
            Assert.Equal((SourceShape.Sine, 1.0, 1000.0, 0.5, 30.0), (vs.Shape, vs.VoltageAmplitude, vs.Frequency, vs.VoltageDcOffset, vs.Phase));
            vs.AcValueMode = AcValueMode.Peak;
            // 1 V RMS read in Peak mode is √2 ≈ 1.414 V, so the signal is kept and only the way it
            // is stated changes.
            Assert.Equal(Math.Sqrt(2), vs.VoltageAmplitude, 9);

            vs.AcVoltageRange = 0.5;
            vs.DcVoltageRange = 5;
            // Setting a range turns auto range off and rounds up to the next range: 0.5 becomes 1
            // V and 5 becomes 10 V.
            Assert.Equal((false, 1.0, 10.0), (vs.AutoRangeEnabled, vs.AcVoltageRange, vs.DcVoltageRange));
            vs.AutoRangeEnabled = true;
            // Turning auto range back on re-ranges for the 1.414 V peak, which is above 1 V, so
            // the AC range returns to 10 V.
            Assert.Equal(10, vs.AcVoltageRange);

            vs.ComplianceLimit = -0.05;
            vs.OutputLimitHigh = 8;
            vs.OutputLimitLow = -8;
            // A negative compliance limit of -0.05 becomes a symmetric protection pair of +0.05
            // and -0.05. The output limits are kept as given.
            Assert.Equal((0.05, -0.05, 8.0, -8.0), (vs.ProtectionLimitHigh, vs.ProtectionLimitLow, vs.OutputLimitHigh, vs.OutputLimitLow));
            vs.OutputEnabled = false;
            Assert.False(vs.OutputEnabled);
            Assert.Equal("VS-10", vs.Model);
            Assert.Empty(writes);
            m81.Connected = false;
        }

        [Fact]
        public void BalancedCurrentSourceReadsBackWhatIsSetAndWritesNothingWhenSimulated()
        {
            var (host, writes) = Start();
            var m81 = AddM81(host);
            var bcs = AddModule<M81BcsBalancedCurrentSourceDriver>(host, "M81Bcs", "Source 1");
            m81.Connected = true;

            bcs.Current(-0.002);
            // A -2 mA DC level with auto range picks the 10 mA range.
            Assert.Equal((SourceShape.Dc, -0.002, true, 0.01), (bcs.Shape, bcs.CurrentAmplitude, bcs.OutputEnabled, bcs.CurrentRange));

            // The arguments are amplitude, frequency, DC offset and phase, as for the voltage
            // source.
            bcs.Current(0.001, 100, 0.0005, 45);
            Assert.Equal((SourceShape.Sine, 0.001, 100.0, 0.0005, 45.0), (bcs.Shape, bcs.CurrentAmplitude, bcs.Frequency, bcs.CurrentDcOffset, bcs.Phase));
            bcs.CurrentRange = 2e-4;
            // A 0.2 mA range request rounds up to 1 mA and turns auto range off.
            Assert.Equal((false, 1e-3), (bcs.AutoRangeEnabled, bcs.CurrentRange));
            bcs.AutoRangeEnabled = true;
            // With auto range back on, the 1 mA amplitude keeps the 1 mA range.
            Assert.Equal(1e-3, bcs.CurrentRange);

            bcs.OutputLimitHigh = 0.05;
            bcs.OutputLimitLow = -0.05;
            bcs.ComplianceLimit = 5;
            bcs.DisableOnCompliance = true;
            // A compliance limit of 5 reads back as 20. The module is not in compliance in
            // simulation.
            Assert.Equal((0.05, -0.05, 20.0, true, false), (bcs.OutputLimitHigh, bcs.OutputLimitLow, bcs.ComplianceLimit, bcs.DisableOnCompliance, bcs.InCompliance));

            bcs.CouplingAuto = false;
            bcs.Coupling = CouplingType.Ac;
            bcs.GuardsEnabled = true;
            // ConfigureCmr sets the source and the enable together, and both are read back through
            // the CmfSource and CmfEnabled properties.
            bcs.ConfigureCmr(CmrSources.External, true);
            Assert.Equal((false, CouplingType.Ac, true, CmfSources.External, true), (bcs.CouplingAuto, bcs.Coupling, bcs.GuardsEnabled, bcs.CmfSource, bcs.CmfEnabled));
            Assert.Empty(writes);
            m81.Connected = false;
        }

        [Fact]
        public void BncAdapterSourcesDcAndAcOnItsFixedRange()
        {
            var (host, writes) = Start();
            var m81 = AddM81(host);
            var bnc = AddModule<M81BncAdapterVoltageSourceDriver>(host, "M81BncSource", "Source 3");
            m81.Connected = true;

            bnc.Voltage(-3);
            Assert.Equal((SourceShape.Dc, -3.0, true), (bnc.Shape, bnc.VoltageAmplitude, bnc.OutputEnabled));
            bnc.Voltage(2, 500, 1, 0);
            // Voltage(2, 500, 1, 0) gives a 2 V sine at 500 Hz with a 1 V offset.
            Assert.Equal((SourceShape.Sine, 2.0, 500.0, 1.0), (bnc.Shape, bnc.VoltageAmplitude, bnc.Frequency, bnc.VoltageDcOffset));

            bnc.AutoRangeEnabled = true;
            bnc.AcVoltageRange = 0.1;
            // The BNC adapter has one fixed range: turning auto range on has no effect, any range
            // set reads back 10 V, and the output limit is fixed at 10 V.
            Assert.Equal((false, 10.0, 10.0, 10.0), (bnc.AutoRangeEnabled, bnc.AcVoltageRange, bnc.DcVoltageRange, bnc.OutputLimitHigh));
            // The fixed output limit cannot be changed, and setting it throws rather than being
            // ignored.
            Assert.Throws<NotSupportedException>(() => bnc.OutputLimitHigh = 5);
            Assert.Equal("BNC Adapter", bnc.Model);
            Assert.Empty(writes);
            m81.Connected = false;
        }

        [Fact]
        public void SourceMeasureUnitSourcesVoltageAndCurrentAndWritesNothingWhenSimulated()
        {
            var (host, writes) = Start();
            var m81 = AddM81(host);
            var smu = AddModule<M81SourceMeasureUnitDriver>(host, "M81Smu", "Source 2");
            m81.Connected = true;

            smu.Voltage(-1.5);
            // Voltage(-1.5) puts the SMU in voltage mode, and 1.5 V is above the 1 V range, so
            // auto range picks 10 V.
            Assert.Equal((SourceMode.Voltage, -1.5, 10.0), (smu.SourceMode, smu.VoltageAmplitude, smu.VoltageSourceRange));
            smu.VoltageSourceRange = 0.5;
            smu.ComplianceLimit = 0.02;
            smu.VoltageSense = VoltageSenseMode.Remote;
            // In voltage mode the compliance limit sets the current protection to ±0.02. The 0.5 V
            // range request rounds up to 1 V and turns auto range off.
            Assert.Equal((false, 1.0, 0.02, -0.02, VoltageSenseMode.Remote), (smu.SourceAutoRangeEnabled, smu.VoltageSourceRange, smu.CurrentProtectionLimitHigh, smu.CurrentProtectionLimitLow, smu.VoltageSense));

            smu.SourceMode = SourceMode.Current;
            smu.SourceAutoRangeEnabled = true;
            smu.Current(0.003);
            smu.ComplianceLimit = 5;
            // In current mode the same compliance property sets the voltage protection to ±5
            // instead, and 3 mA picks the 10 mA range.
            Assert.Equal((SourceMode.Current, 0.003, 0.01, 5.0, -5.0), (smu.SourceMode, smu.CurrentAmplitude, smu.CurrentSourceRange, smu.VoltageProtectionLimitHigh, smu.VoltageProtectionLimitLow));
            // The voltage amplitude is kept apart from the current amplitude, so it still reads
            // -1.5 after the switch to current.
            Assert.Equal(-1.5, smu.VoltageAmplitude);

            // The readback follows what is sourced: a negative DC level, a sine with its offset in either AC value mode, nothing while off.
            smu.ReadbackAveragingTime = 10;
            // A DC level of -60 µA reads back as -6e-5 DC and 6e-5 RMS, since the RMS of a
            // constant is its magnitude.
            smu.Current(-6e-5);
            Assert.Equal((10.0, -6e-5, 6e-5), (smu.ReadbackAveragingTime, smu.ReadbackDcValue, smu.ReadbackRmsValue));
            smu.Current(3e-5, 1000, 1e-5, 0);
            // A 30 µA peak sine on a 10 µA offset gives an RMS of √(1e-5² + 3e-5²/2) = √(1e-10 +
            // 4.5e-10) = √5.5e-10.
            Assert.Equal((1e-5, Math.Sqrt(5.5e-10)), (smu.ReadbackDcValue, smu.ReadbackRmsValue));
            smu.AcValueMode = AcValueMode.Rms;
            // Switching to RMS keeps the signal, so the RMS readback does not change.
            Assert.Equal(Math.Sqrt(5.5e-10), smu.ReadbackRmsValue, 15);
            smu.OutputEnabled = false;
            // With the output off, both readbacks drop to zero.
            Assert.Equal((0.0, 0.0), (smu.ReadbackDcValue, smu.ReadbackRmsValue));
            Assert.Empty(writes);
            m81.Connected = false;
        }

        [Fact]
        public void SourceSettingsAreAppliedOnConnectCopiedSavedAndLoaded()
        {
            var (host, writes) = Start();
            var m81 = AddM81(host);
            // Each value is applied on connect only when its Apply flag is set, so every setting
            // here comes with its flag.
            var vs = AddModule<M81VoltageSourceDriver>(host, "M81Vs", "Source 1", configure: s =>
            {
                var settings = (M81VoltageSourceSettings)s;
                (settings.ApplyShape, settings.Shape, settings.ApplyAcValueMode, settings.AcValueMode) = (true, SourceShape.Sine, true, AcValueMode.Rms);
                (settings.ApplyAmplitude, settings.Amplitude, settings.ApplyDcOffset, settings.DcOffset) = (true, 2, true, 1);
                (settings.ApplyDcVoltageRange, settings.AutoRangeEnabled, settings.DcVoltageRange) = (true, false, 5);
                (settings.ApplyProtectionLimitHigh, settings.ProtectionLimitHigh, settings.ApplyOutputEnabled, settings.OutputEnabled) = (true, 0.05, true, true);
            });
            var bcs = AddModule<M81BcsBalancedCurrentSourceDriver>(host, "M81Bcs", "Source 2", configure: s =>
            {
                var settings = (M81BcsBalancedCurrentSourceSettings)s;
                (settings.ApplyAmplitude, settings.Amplitude, settings.ApplyCurrentRange, settings.AutoRangeEnabled, settings.CurrentRange) = (true, 0.002, true, false, 0.1);
                (settings.ApplyCoupling, settings.CouplingAuto, settings.Coupling, settings.ApplyGuardsEnabled, settings.GuardsEnabled) = (true, false, CouplingType.Ac, true, true);
                (settings.ApplyCmfSource, settings.CmfSource, settings.CmfState) = (true, CmfSources.External, false);
            });
            var smu = AddModule<M81SourceMeasureUnitDriver>(host, "M81Smu", "Source 3", configure: s =>
            {
                var settings = (M81SourceMeasureUnitSettings)s;
                (settings.SourceMode, settings.ApplyAmplitude, settings.CurrentSourceAmplitude) = (SourceMode.Current, true, 0.003);
                (settings.ApplyVoltageProtectionLimitHigh, settings.VoltageProtectionLimitHigh, settings.ApplyOutputEnabled, settings.OutputEnabled) = (true, 5, true, true);
            });
            var m81B = AddM81(host, "M81 B");
            var bnc = AddModule<M81BncAdapterVoltageSourceDriver>(host, "M81BncSource", "Source 1", "M81 B", s =>
            {
                var settings = (M81BncAdapterSourceSettings)s;
                (settings.ApplyShape, settings.ApplyAmplitude, settings.Amplitude, settings.ApplyDcOffset, settings.DcOffset) = (true, true, 3, true, 1);
                (settings.ApplyFrequency, settings.Frequency) = (true, 250);
            });
            DriverBase[] modules = { vs, bcs, smu, bnc };
            // Here the device settings themselves are validated, not their hosted interface, so
            // the amplitude and offset rules run for each module.
            Assert.All(modules, module => Assert.Empty(Errors(module.Settings)));

            m81.Connected = true;
            m81B.Connected = true;

            // The 5 V DC range in the settings reads back as 10 V, rounded up as when set on the
            // driver. Every other value is applied as given.
            Assert.Equal((SourceShape.Sine, AcValueMode.Rms, 2.0, 1.0, false, 10.0, 0.05, true), (vs.Shape, vs.AcValueMode, vs.VoltageAmplitude, vs.VoltageDcOffset, vs.AutoRangeEnabled, vs.DcVoltageRange, vs.ProtectionLimitHigh, vs.OutputEnabled));
            Assert.Equal((0.002, false, 0.1, false, CouplingType.Ac, true, CmfSources.External, false), (bcs.CurrentAmplitude, bcs.AutoRangeEnabled, bcs.CurrentRange, bcs.CouplingAuto, bcs.Coupling, bcs.GuardsEnabled, bcs.CmfSource, bcs.CmfEnabled));
            Assert.Equal((SourceMode.Current, 0.003, 5.0, true), (smu.SourceMode, smu.CurrentAmplitude, smu.VoltageProtectionLimitHigh, smu.OutputEnabled));
            Assert.Equal((SourceShape.Sine, 250.0, 3.0, 1.0), (bnc.Shape, bnc.Frequency, bnc.VoltageAmplitude, bnc.VoltageDcOffset));
            // Applying settings on connect to simulated modules writes nothing.
            Assert.Empty(writes);

            Assert.All(modules, module =>
            {
                // DcOffset is on the shared source settings base, so one cast serves all four
                // module types.
                var copy = (M81SourceSettingsBase)module.Settings.Copy();
                Assert.Equal(module.Settings, copy);
                copy.DcOffset += 1;
                // Changing the copy makes it differ from the original, so the copy does not share
                // its DcOffset with the driver's settings.
                Assert.NotEqual(module.Settings, copy);
                var loaded = Load(module.Settings);
                // Saving and loading keeps the settings equal, hosted channel included.
                Assert.Equal(module.Settings, loaded);
                // Only the loaded copy is changed, so the module's own settings keep their
                // channel.
                Hosted(loaded).SelectedChannelName = string.Empty;
                Assert.Contains(M81HostedSettingsValidator.EmptyChannelMessage, Errors(Hosted(loaded)));
            });
            m81.Connected = false;
            m81B.Connected = false;
        }

        [Fact]
        public void FinishOperationsLeaveTheOutputsAsTheSettingsSay()
        {
            var (host, writes) = Start();
            var m81 = AddM81(host);
            // Each module gets the same finish settings: go to the given amplitude and turn the
            // output off.
            Action<DeviceSettings> finish(double amplitude) => s =>
            {
                var settings = (M81SourceSettingsBase)s;
                (settings.ApplyAmplitudeAtFinish, settings.AmplitudeAtFinish, settings.ApplyOutputEnabledAtFinish, settings.OutputEnabledAtFinish) = (true, amplitude, true, false);
            };
            var vs = AddModule<M81VoltageSourceDriver>(host, "M81Vs", "Source 1", configure: finish(0.5));
            var bcs = AddModule<M81BcsBalancedCurrentSourceDriver>(host, "M81Bcs", "Source 2", configure: finish(1e-4));
            var smu = AddModule<M81SourceMeasureUnitDriver>(host, "M81Smu", "Source 3", configure: s =>
            {
                ((M81SourceMeasureUnitSettings)s).SourceMode = SourceMode.Current;
                ((M81SourceMeasureUnitSettings)s).CurrentAmplitudeAtFinish = 5e-4;
                // For the SMU in current mode, the end amplitude comes from
                // CurrentAmplitudeAtFinish (5e-4), not the 0.7 that finish writes into the shared
                // amplitude.
                finish(0.7)(s);
            });
            var m81B = AddM81(host, "M81 B");
            var bnc = AddModule<M81BncAdapterVoltageSourceDriver>(host, "M81BncSource", "Source 1", "M81 B", finish(0.25));
            m81.Connected = true;
            m81B.Connected = true;
            vs.Voltage(3);
            bcs.Current(0.01);
            smu.Current(0.02);
            bnc.Voltage(4);

            // The M81 is included so its own finish operation runs, which requests a sweep abort
            // and stops streaming, as the later assertions check.
            foreach (var device in new DriverBase[] { m81, vs, bcs, smu, bnc })
            {
                device.GetFinishOperation().Execute(CancellationToken.None);
            }

            // The description lists the steps in order, with the amplitude in volts.
            Assert.Equal("Go to 0.5 V, Turn off output", vs.GetFinishOperation().Description);
            // Each source ends at its finish amplitude, whatever it was set to just before.
            Assert.Equal((0.5, 1e-4, 5e-4, 0.25), (vs.VoltageAmplitude, bcs.CurrentAmplitude, smu.CurrentAmplitude, bnc.VoltageAmplitude));
            Assert.All(new IM81SourceDriverBase[] { vs, bcs, smu, bnc }, source => Assert.False(source.OutputEnabled));
            Assert.True(m81.Simulator.SweepAbortRequested);
            Assert.False(m81.IsStreaming);
            Assert.Empty(writes);
            m81.Connected = false;
            m81B.Connected = false;
        }

        [Fact]
        public void M81SettingsSaveAndLoadAndAFileWithoutAnInterfaceLoadsSimulated()
        {
            var (host, _) = Start();
            var settings = (M81SourceMeasureSystemSettings)AddM81(host).Settings;
            (settings.ResetStreamAtFinish, settings.ApplyMultipleReadTimeoutInSeconds, settings.MultipleReadTimeoutInSeconds) = (false, true, 30);
            // The M81's own settings, with the finish and read-timeout options changed, survive a
            // save and load unchanged.
            Assert.Equal(settings, Load(settings));

            settings.CurrentInterface = null;
            // Loading settings that have no current interface gives the simulator interface, and
            // the driver built from them connects as simulated.
            var m81 = (M81SourceMeasureSystemDriver)host.Drivers.Create("M81", Load(settings));

            Assert.Equal(DeviceSettings.SimulatorInterfaceName, m81.Settings.CurrentInterface);
            // Every serial interface on the M81 has changes to its serial settings turned off.
            Assert.All(m81.Settings.SupportedInterfaces.OfType<SerialSettings>(), serial => Assert.True(serial.DisableSerialSettingsChanges));
            m81.Connected = true;
            Assert.True(m81.IsSimulated);
            m81.Connected = false;
        }

        [Fact]
        public void TwoModulesOnOneChannelOrABlankChannelAreRejected()
        {
            var (host, _) = Start();
            var m81 = AddM81(host);
            var vs = AddModule<M81VoltageSourceDriver>(host, "M81Vs", "Source 1");
            var bcs = AddModule<M81BcsBalancedCurrentSourceDriver>(host, "M81Bcs", "Source 1");
            // Both modules on Source 1 report the duplicate, not just the one added second.
            Assert.Contains(M81HostedSettingsValidator.DuplicateChannelMessage, Errors(Hosted(vs.Settings)));
            Assert.Contains(M81HostedSettingsValidator.DuplicateChannelMessage, Errors(Hosted(bcs.Settings)));
            // A duplicate channel makes connecting the M81 throw InvalidOperationException, and
            // the modules stay disconnected.
            Assert.Throws<InvalidOperationException>(() => m81.Connected = true);
            Assert.False(vs.Connected);

            Hosted(bcs.Settings).SelectedChannelName = "Source 2";
            // Moving one module to another channel clears the duplicate error on the other, since
            // the check looks at the current channels of all modules on the M81.
            Assert.Empty(Errors(Hosted(vs.Settings)));

            // An SMU also takes the measure channel of its number, unless its measure side is off.
            var smu = AddModule<M81SourceMeasureUnitDriver>(host, "M81Smu", "Source 3");
            // The voltage measure module takes Measure 3, which the SMU on Source 3 also takes
            // while its measure side is on.
            var vm = AddModule<Measures.M81VoltageMeasureDriver>(host, "M81Vm", "Measure 3");
            Assert.Contains(M81SourceMeasureUnitHostedSettingsValidator.DuplicateMeasureChannelMessage, Errors(Hosted(smu.Settings)));
            Assert.Contains(M81HostedSettingsValidator.DuplicateChannelMessage, Errors(Hosted(vm.Settings)));
            ((M81SourceMeasureUnitHostedSettings)Hosted(smu.Settings)).MeasureChannelEnabled = false;
            Assert.Empty(Errors(Hosted(smu.Settings)));
            Assert.Empty(Errors(Hosted(vm.Settings)));

            Hosted(vs.Settings).SelectedChannelName = string.Empty;
            Assert.Contains(M81HostedSettingsValidator.EmptyChannelMessage, Errors(Hosted(vs.Settings)));
            // A blank channel fails the connect with OperationFailedException instead, and the M81
            // stays disconnected.
            Assert.Throws<OperationFailedException>(() => m81.Connected = true);
            Assert.False(m81.Connected);
        }

        [Fact]
        public void SourceValidatorsHoldAmplitudePlusOffsetWithinTheModuleLimit()
        {
            // The VS defaults to a sine in RMS: 6 V RMS is 8.49 V peak.
            var vs = new M81VoltageSourceSettings { ApplyAmplitude = true, Amplitude = 6, ApplyDcOffset = true, DcOffset = 1.5 };
            // 6 V RMS is about 8.49 V peak, and 8.49 + 1.5 = 9.99 V, which is within 10 V. With a
            // 2 V offset it is 10.49 V, over the limit.
            Assert.Empty(Errors(vs));
            vs.DcOffset = 2;
            Assert.Contains("Combined voltage amplitude and DC offset cannot exceed 10 V.", Errors(vs));
            (vs.AcValueMode, vs.Amplitude, vs.DcOffset) = (AcValueMode.Peak, -6, -4.5);
            // In Peak mode, -6 V with a -4.5 V offset reaches -10.5 V, below -10 V.
            Assert.Contains("Combined voltage amplitude and DC offset cannot be less than -10 V.", Errors(vs));
            (vs.DcOffset, vs.ApplyOutputLimitLow, vs.OutputLimitLow) = (0, true, -5);
            // With no offset the -6 V level lies below the -5 V low output limit, so a set low
            // limit is checked as well as the module's ±10 V.
            Assert.Contains("Combined voltage amplitude and DC offset cannot be less than the low voltage output limit", Errors(vs));

            var bcs = new M81BcsBalancedCurrentSourceSettings { ApplyAmplitude = true, Amplitude = 0.08, ApplyDcOffset = true, DcOffset = 0.01 };
            // Without a shape applied, 80 mA plus 10 mA is 90 mA and passes. With a sine applied,
            // the same numbers fail the 100 mA peak rule.
            Assert.Empty(Errors(bcs));
            (bcs.ApplyShape, bcs.Shape) = (true, SourceShape.Sine);
            Assert.Contains("Combined peak current amplitude and DC offset must be <= 100 mA", Errors(bcs));

            var bnc = new M81BncAdapterSourceSettings { ApplyAmplitude = true, Amplitude = 6, ApplyDcOffset = true, DcOffset = 4, AcValueMode = AcValueMode.Peak };
            // The sine's peak of 6 V on a 4 V offset reaches exactly 10 V, which is still allowed.
            Assert.Empty(Errors(bnc));
            bnc.DcOffset = -4.5;
            // On a -4.5 V offset the trough is -4.5 - 6 = -10.5 V, so the magnitude passes 10 V
            // even though amplitude plus offset is only 1.5 V.
            Assert.Contains("Combined voltage amplitude and voltage offset cannot exceed 10 V.", Errors(bnc));

            var smu = new M81SourceMeasureUnitSettings { ApplyAmplitude = true, Amplitude = 8, ApplyDcOffset = true, DcOffset = 2, AcValueMode = AcValueMode.Peak };
            // In voltage mode, 8 V peak plus a 2 V offset is exactly 10 V and passes.
            Assert.Empty(Errors(smu));
            (smu.SourceMode, smu.CurrentSourceAmplitude, smu.CurrentSourceDcOffset) = (SourceMode.Current, 0.08, -0.03);
            // In current mode, 80 mA with a -30 mA offset gives 80 + 30 = 110 mA, which is over
            // 100 mA.
            Assert.Contains("Combined peak current amplitude and DC offset must be <= 100 mA.", Errors(smu));
            // A sine given in RMS counts at its peak: 60 mA peak with 30 mA offset holds, 60 mA RMS does not.
            (smu.ApplyShape, smu.Shape, smu.CurrentSourceAmplitude, smu.ApplyAmplitudeAtFinish, smu.CurrentAmplitudeAtFinish) = (true, SourceShape.Sine, 0.06, true, 0.06);
            // 60 mA peak plus 30 mA is 90 mA, which passes, and the finish amplitude is checked by
            // the same rule.
            Assert.Empty(Errors(smu));
            smu.AcValueMode = AcValueMode.Rms;
            // 60 mA RMS is about 84.9 mA peak, and 84.9 + 30 = 114.9 mA, so both the running
            // amplitude and the finish amplitude fail.
            Assert.Contains("Combined peak current amplitude and DC offset must be <= 100 mA.", Errors(smu));
            Assert.Contains("Combined peak current amplitude at finish and DC offset must be <= 100 mA.", Errors(smu));
        }

        [Fact]
        public void SimulatorsKeepTheSignalAcrossPeakAndRmsAndRangeByTheAmplitudeSize()
        {
            // Setting the shape, mode and amplitude in the initializer makes the simulator hold a
            // 1 V RMS sine.
            var vs = new M81VoltageSourceSimulator(new M81VoltageSourceSettings()) { Shape = SourceShape.Sine, AcValueMode = AcValueMode.Rms, Amplitude = 1 };
            vs.AcValueMode = AcValueMode.Peak;
            Assert.Equal(Math.Sqrt(2), vs.Amplitude, 9);
            // Setting Peak a second time does not convert again, so going back to RMS returns
            // exactly 1 V.
            vs.AcValueMode = AcValueMode.Peak;
            vs.AcValueMode = AcValueMode.Rms;
            Assert.Equal(1, vs.Amplitude, 9);

            (vs.Shape, vs.Amplitude) = (SourceShape.Dc, -5);
            // With auto range on, a -5 V DC level picks 10 V for both the AC and DC ranges.
            Assert.Equal((10.0, 10.0), (vs.AcVoltageRange, vs.DcVoltageRange));
            vs.Amplitude = 0.05;
            // A 50 mV level picks the 0.1 V range.
            Assert.Equal(0.1, vs.DcVoltageRange);
            vs.DcVoltageRange = 0.2;
            vs.Amplitude = 5;
            // The 0.2 V range request rounds up to 1 V and turns auto range off, so the later 5 V
            // level does not re-range.
            Assert.Equal((false, 1.0), (vs.SourceAutoRangeEnabled, vs.DcVoltageRange));

            var bcs = new M81BcsBalancedCurrentSourceSimulator { Amplitude = -3e-6 };
            // 3 µA picks the 10 µA current range.
            Assert.Equal(1e-5, bcs.CurrentRange);

            var smu = new M81SourceMeasureUnitSimulator { Amplitude = -0.5 };
            // The SMU simulator defaults to voltage mode, where -0.5 V picks the 1 V range.
            Assert.Equal(1, smu.VoltageSourceRange);
            (smu.SourceMode, smu.Amplitude) = (SourceMode.Current, -3e-6);
            // In current mode, -3 µA picks the 10 µA range, as on the balanced current source.
            Assert.Equal(1e-5, smu.CurrentSourceRange);
        }

        /// <summary>The M81's communicator, keeping every command written through it.</summary>
        private sealed class WriteLog : IScpiCommunicator
        {
            /// <summary>
            /// Connecting, querying and reading all go to this inner communicator. Only writes are
            /// recorded, so queries never show up in the shared list.
            /// </summary>
            private readonly ScpiCommunicator communicator = new ScpiCommunicator();
            /// <summary>
            /// The list is shared with the test and with every other WriteLog the container builds
            /// in the same test.
            /// </summary>
            private readonly List<string> writes;

            public WriteLog(List<string> writes) => this.writes = writes;

            public bool IsConnected => this.communicator.IsConnected;

            public void Connect(string instrumentName, InterfaceSettings interfaceSettings) => this.communicator.Connect(instrumentName, interfaceSettings);

            public void Disconnect() => this.communicator.Disconnect();

            public string Query(string command) => this.communicator.Query(command);

            public string Query(string command, int timeoutOverrideInMilliseconds) => this.communicator.Query(command, timeoutOverrideInMilliseconds);

            public void Write(string command)
            {
                // The lock keeps writes from more than one thread from corrupting the list while
                // they are added.
                lock (this.writes)
                {
                    this.writes.Add(command);
                }

                // The command is recorded before it is forwarded, so it is in the list even if the
                // inner write throws.
                this.communicator.Write(command);
            }

            public string Read() => this.communicator.Read();
        }
    }
}
