/*
 * Tests the M81 source-measure system drivers against the simulator. Most tests build the nested
 * M81 helper, add channel drivers whose settings are configured through a callback, and then
 * connect, so that Apply-flagged settings take effect on connect. The tests then read values, run
 * streams, fetches and sweeps through the main driver, and check what lands in MeasurementResults
 * or in driver properties. The last few tests use only static lookups or settings objects and need
 * no host. Disposing the helper stops any stream a test left running before it disconnects.
 */
using System;
using System.Linq;
using System.Threading;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Newtonsoft.Json;
using PrisaDex.MCSPlatform.Host;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.Measures;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.Sources;
using Xunit;

namespace PrisaDex.Tests
{
    public class M81MeasureTests
    {
        /// <summary>A simulated M81 added as the host adds devices, with its modules; disposing disconnects it.</summary>
        private sealed class M81 : IDisposable
        {
            /// <summary>
            /// The results factory is set here, before any test calls CreateStream on this driver.
            /// </summary>
            public M81()
            {
                this.Host = TestHost.Start();
                this.Driver = this.Host.AddDevice<M81SourceMeasureSystemDriver>("M81", "M81");
                this.Driver.SetMeasurementResultsFactory(new MeasurementResultsFactory());
            }

            public StandInHost Host { get; }

            public M81SourceMeasureSystemDriver Driver { get; }

            /// <summary>
            /// The device name is the driver name plus the channel's last character: "M81Vm" on
            /// "Measure 1" becomes "M81Vm1". The configure callback gets the base DeviceSettings,
            /// which callers cast to the concrete settings type.
            /// </summary>
            public T Add<T>(string driverName, string channel, Action<DeviceSettings> configure = null)
                where T : DriverBase
            {
                return this.Host.AddDevice<T>(driverName, driverName + channel.Last(), TestHost.OnChannel(this.Driver.Name, channel, configure));
            }

            /// <summary>
            /// Returns the helper itself, so tests can write m81.Connect().Driver.
            /// </summary>
            public M81 Connect()
            {
                this.Driver.Connected = true;
                return this;
            }

            /// <summary>
            /// The stream is reset before disconnecting, and only when connected, so a test that
            /// fails mid-stream still leaves the driver idle.
            /// </summary>
            public void Dispose()
            {
                if (this.Driver.Connected)
                {
                    this.Driver.ResetStream();
                    this.Driver.Connected = false;
                }
            }
        }

        /// <summary>Polls until the condition holds, for at most five seconds.</summary>
        private static bool WaitFor(Func<bool> condition) => SpinWait.SpinUntil(() => { Thread.Sleep(10); return condition(); }, 5000);

        /// <summary>
        /// Auto writes a $type name wherever the runtime type differs from the declared one, so a
        /// concrete settings subclass survives being loaded as DeviceSettings. Replace makes loaded
        /// values overwrite nested objects and collections instead of merging into the defaults a
        /// constructor made.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, ObjectCreationHandling = ObjectCreationHandling.Replace };

        /// <summary>
        /// Passing DeviceSettings as the declared type makes the root object carry its concrete
        /// type name.
        /// </summary>
        private static string SaveAsJson(DeviceSettings settings) => JsonConvert.SerializeObject(settings, typeof(DeviceSettings), Json);

        private static DeviceSettings LoadFromJson(string json) => JsonConvert.DeserializeObject<DeviceSettings>(json, Json);

        /// <summary>
        /// ReadStream reports true while data is still coming, so this loop reads until the stream
        /// ends. Callers use it after StartStream with a row count, which lets the stream finish on
        /// its own.
        /// </summary>
        private static void ReadUntilStopped(M81SourceMeasureSystemDriver m81) => Assert.True(WaitFor(() => !m81.ReadStream()));

        [Fact]
        public void VoltageMeasureReadsEachModeFromTheSimulatorAndSettingsReadBack()
        {
            using var m81 = new M81();
            var vm = m81.Add<M81VoltageMeasureDriver>("M81Vm", "Measure 1");
            m81.Connect();

            Assert.True(vm.Connected && vm.IsSimulated);
            vm.MeasureMode = MeasureMode.Dc;
            Assert.Equal(MeasureMode.Dc, vm.MeasureMode);
            // In DC mode the RMS reading stays near zero while DC spans the ±10 V scale.
            Assert.InRange(vm.Rms, -0.01, 0.01);
            Assert.InRange(vm.Dc, -10.01, 10.01);

            vm.MeasureMode = MeasureMode.Ac;
            Assert.Equal(MeasureMode.Ac, vm.MeasureMode);
            Assert.InRange(vm.PeakToPeak, 0.99, 13.01);
            Assert.InRange(vm.Rms, 0.3, 10);
            // The RMS data channel holds the same value the Rms property just read.
            Assert.Equal(vm.Rms, (double)vm.DataChannels[M81MeasureDriverBase.RmsDataChannelName].Value);

            vm.MeasureMode = MeasureMode.Lia;
            LockInResult lockIn = vm.LockInMeasurement;
            // Magnitude and angle must match X and Y to 9 digits, with the angle in degrees.
            Assert.Equal(Math.Sqrt(lockIn.X * lockIn.X + lockIn.Y * lockIn.Y), lockIn.Magnitude, 9);
            Assert.Equal(Math.Atan2(lockIn.Y, lockIn.X) * 180 / Math.PI, lockIn.Angle, 9);
            Assert.InRange(vm.LockInX, -10, 10);
            // Twenty reads check that the magnitude never goes negative across random simulator
            // values.
            Assert.All(Enumerable.Range(0, 20), _ => Assert.InRange(vm.LockInMagnitude, 0, 10));
            Assert.True(vm.DataChannels[M81MeasureDriverBase.LockInMagnitudeDataChannelName].IsDefault);

            vm.Range = 0.5;
            // A requested range rounds up to the next supported one, 0.5 to 1.0, and setting a
            // range turns auto range off.
            Assert.Equal((1.0, false), (vm.Range, vm.AutoRangeEnabled));
            vm.AutoRangeEnabled = true;
            Assert.True(vm.AutoRangeEnabled);
            // Auto range follows the reading's size, a negative reading's too.
            Assert.True(WaitFor(() => { vm.MeasureMode = MeasureMode.Dc; return vm.Dc < -2; }));
            // A reading below -2 no longer fits the 1 V range set above, and auto range lands on
            // 10.
            Assert.Equal(10, vm.Range);
            vm.InputConfiguration = MeasurementInputConfiguration.Ground;
            vm.Coupling = CouplingType.Ac;
            vm.FilterEnabled = true;
            vm.LowpassCornerFrequency = FilterCornerFrequency.F300;
            vm.HighpassRolloff = FilterRolloff.R6;
            vm.FilterOptimization = FilterOptimization.Noise;
            vm.AveragingTime = 20;
            vm.ReferenceSource = SourceChannel.S2;
            vm.ReferenceHarmonic = 3;
            vm.LockInTimeConstant = 0.3;
            // Each setter above must read back exactly the value it was given.
            Assert.Equal(
                (MeasurementInputConfiguration.Ground, CouplingType.Ac, true, FilterCornerFrequency.F300, FilterRolloff.R6, FilterOptimization.Noise, 20.0, SourceChannel.S2, 3, 0.3),
                (vm.InputConfiguration, vm.Coupling, vm.FilterEnabled, vm.LowpassCornerFrequency, vm.HighpassRolloff, vm.FilterOptimization, vm.AveragingTime, vm.ReferenceSource, vm.ReferenceHarmonic, vm.LockInTimeConstant));
        }

        [Fact]
        public void CurrentMeasureReadsCurrentAndDrivesItsBias()
        {
            using var m81 = new M81();
            var cm = m81.Add<M81CurrentMeasureDriver>("M81Cm", "Measure 2");
            m81.Connect();

            cm.MeasureMode = MeasureMode.Ac;
            // The current module reads at current scale, so the AC RMS bounds are about a thousand
            // times smaller than the voltage module's.
            Assert.InRange(cm.Rms, 0.0003, 0.01);
            cm.MeasureMode = MeasureMode.Dc;
            Assert.InRange(cm.Dc, -0.01, 0.01);

            cm.Range = 3e-6;
            // Ranges round up here too: 3e-6 becomes 1e-5, with auto range off.
            Assert.Equal((1e-5, false), (cm.Range, cm.AutoRangeEnabled));
            cm.Voltage(2.5);
            // Voltage sets the bias amplitude and also turns the bias output on.
            Assert.Equal((2.5, true), (cm.VoltageAmplitude, cm.OutputEnabled));
            Assert.All(new[] { M81MeasureDriverBase.DcDataChannelName, M81CurrentMeasureDriver.RangeDataChannelName }, name => Assert.Equal(DataType.Current, cm.DataChannels[name].DataType));

            // New simulators read at their own scale before any mode is set: the VM in volts, the CM in milliamps.
            var fresh = Enumerable.Range(0, 3).Select(_ => (Vm: new M81VoltageMeasureSimulator().Dc, Cm: new M81CurrentMeasureSimulator().Dc)).ToList();
            // Three simulators are built so that the check passes as long as any one reading
            // clears the threshold.
            Assert.Contains(fresh, reading => Math.Abs(reading.Vm) > 0.01);
            Assert.Contains(fresh, reading => Math.Abs(reading.Cm) > 1e-5);
            Assert.All(fresh, reading => Assert.InRange(reading.Cm, -0.0101, 0.0101));
        }

        [Fact]
        public void BncAdapterMeasureReadsVoltageAndKeepsItsFixedRange()
        {
            using var m81 = new M81();
            var bnc = m81.Add<M81BncAdapterVoltageMeasureDriver>("M81BncMeasure", "Measure 3", s =>
            {
                var settings = (M81BncAdapterMeasureSettings)s;
                settings.ApplyMode = true;
                settings.Mode = MeasureMode.Ac;
                settings.ApplyAveragingTime = true;
                settings.AveragingTime = 5;
            });
            m81.Connect();

            // Mode and averaging time came from the settings callback and were applied on connect.
            Assert.Equal((MeasureMode.Ac, 5.0), (bnc.MeasureMode, bnc.AveragingTime));
            Assert.InRange(bnc.Rms, 0.3, 10);
            bnc.Range = 1;
            // Asking for 1 still leaves the range at 10, so this module's range ignores writes.
            Assert.Equal(10.0, bnc.Range);
        }

        [Fact]
        public void SmuMeasureSideReadsVoltageAndCurrentWhileTheSmuSources()
        {
            using var m81 = new M81();
            var smu = m81.Add<M81SourceMeasureUnitDriver>("M81Smu", "Source 1", s =>
            {
                var settings = (M81SourceMeasureUnitSettings)s;
                settings.GeneralMeasureSettings.ApplyAveragingTime = true;
                settings.GeneralMeasureSettings.AveragingTime = 7;
            });
            m81.Connect();
            smu.Voltage(2.0);
            // The SMU exposes its measure side as a separate driver that the SMU creates.
            var measure = (M81SmuMeasureDriver)smu.MeasureDriver;

            Assert.True(measure.Connected && measure.IsSimulated);
            // The averaging time set in GeneralMeasureSettings reaches the measure driver, while
            // sourcing goes through the SMU itself.
            Assert.Equal((2.0, true, 7.0), (smu.VoltageAmplitude, smu.OutputEnabled, measure.AveragingTime));
            Assert.Equal(MeasureFunction.Voltage, measure.MeasureFunction);
            Assert.InRange(measure.Dc, -10.01, 10.01);

            measure.MeasureFunction = MeasureFunction.Current;
            ((IM81MeasureDriverBase)measure).Range = 0.002;
            Assert.Equal((MeasureFunction.Current, 0.01), (measure.MeasureFunction, measure.CurrentMeasureRange));
            Assert.False(double.IsNaN(measure.Dc));
        }

        [Fact]
        public void MeasureSettingsAreAppliedOnConnectCopiedAndSavedAndLoaded()
        {
            using var m81 = new M81();
            var vm = m81.Add<M81VoltageMeasureDriver>("M81Vm", "Measure 1", s =>
            {
                var settings = (M81VoltageMeasureSettings)s;
                settings.ApplyMode = true;
                settings.Mode = MeasureMode.Lia;
                settings.ApplyRange = true;
                settings.AutoRangeEnabled = false;
                settings.Range = 0.1;
                settings.ApplyCoupling = true;
                settings.Coupling = CouplingType.Ac;
                settings.ApplyInputConfiguration = true;
                settings.InputConfiguration = MeasurementInputConfiguration.A;
                settings.ApplyLowpassCornerFrequency = true;
                settings.LowpassCornerFrequency = FilterCornerFrequency.F1000;
                settings.ApplyLockInTimeConstant = true;
                settings.LockInTimeConstant = 3;
                settings.ApplyPreferredDisplayMode = true;
                settings.PreferredDisplayMode = M81MeasureDisplayMode.Rectangular;
            });
            var cm = m81.Add<M81CurrentMeasureDriver>("M81Cm", "Measure 2", s =>
            {
                var settings = (M81CurrentMeasureSettings)s;
                settings.ApplyBiasVoltageAmplitude = true;
                settings.BiasVoltageAmplitude = -1.5;
                settings.ApplyBiasOutputEnabled = true;
                settings.BiasOutputEnabled = true;
            });
            m81.Connect();

            // PreferredDisplayMode was applied as Rectangular, yet DisplayMode still reads
            // Default, and the test asserts exactly that.
            Assert.Equal(
                (MeasureMode.Lia, 0.1, false, CouplingType.Ac, MeasurementInputConfiguration.A, FilterCornerFrequency.F1000, 3.0, M81MeasureDisplayMode.Default),
                (vm.MeasureMode, vm.Range, vm.AutoRangeEnabled, vm.Coupling, vm.InputConfiguration, vm.LowpassCornerFrequency, vm.LockInTimeConstant, vm.DisplayMode));
            Assert.Equal((-1.5, true), (cm.VoltageAmplitude, cm.OutputEnabled));

            // These two settings objects belong to no device and only take part in the copy and
            // JSON checks.
            var smuSettings = new M81SourceMeasureUnitSettings();
            smuSettings.GeneralMeasureSettings.ApplyLockInRolloff = true;
            smuSettings.GeneralMeasureSettings.LockInRolloff = LockInFilterRolloff.R24;
            var bncSettings = new M81BncAdapterMeasureSettings { LowpassCornerFrequency = FilterCornerFrequency.F3000, HighpassCornerFrequency = FilterCornerFrequency.F10 };
            foreach (DeviceSettings settings in new[] { vm.Settings, cm.Settings, bncSettings, smuSettings })
            {
                // A copy first compares equal by value; changing one field in the copy must then
                // make them differ, so the copy cannot share that state with the original.
                DeviceSettings copy = settings.Copy();
                Assert.Equal(settings, copy);
                (copy as M81MeasureSettingsBase ?? ((M81SourceMeasureUnitSettings)copy).GeneralMeasureSettings).ReferenceHarmonic = 2;
                Assert.NotEqual(settings, copy);

                string saved = SaveAsJson(settings);
                DeviceSettings loaded = LoadFromJson(saved);
                Assert.Equal(settings.GetType(), loaded.GetType());
                // Loading and saving again must give identical JSON, so no field is lost or
                // renamed on the way.
                Assert.Equal(saved, SaveAsJson(loaded));
            }

            // Enum values are written by name, not by number.
            Assert.Contains("\"LowpassCornerFrequency\":\"F3000\"", SaveAsJson(bncSettings));
            // The quotes in the search text make it match only the whole value "F10", not longer
            // names that start the same way.
            var legacy = (M81BncAdapterMeasureSettings)LoadFromJson(SaveAsJson(bncSettings).Replace("\"F10\"", "\"F30000\""));
            // A highpass stored as "F30000" loads as F10000, while the lowpass value is left as it
            // was.
            Assert.Equal((FilterCornerFrequency.F3000, FilterCornerFrequency.F10000), (legacy.LowpassCornerFrequency, legacy.HighpassCornerFrequency));
            // The nested lock-in rolloff survives the JSON round trip.
            Assert.Equal(LockInFilterRolloff.R24, ((M81SourceMeasureUnitSettings)LoadFromJson(SaveAsJson(smuSettings))).GeneralMeasureSettings.LockInRolloff);
        }

        [Fact]
        public void StreamRowsLandInTheResultsOneColumnPerItem()
        {
            using var m81 = new M81();
            m81.Add<M81VoltageMeasureDriver>("M81Vm", "Measure 1");
            var m = m81.Connect().Driver;

            Assert.Equal("M1 DC", m.AddMeasureItem(M81Measures.DC, 1));
            // Adding the same item twice gives the second column a " 2" suffix.
            Assert.Equal("M1 DC 2", m.AddMeasureItem(M81Measures.DC, 1));
            Assert.Equal("S2 Amplitude", m.AddSourceItem(M81Sources.Amplitude, 2));
            // A measure channel of 4 and a source channel of 0 are both rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => m.AddMeasureItem(M81Measures.X, 4));
            Assert.Throws<ArgumentOutOfRangeException>(() => m.AddSourceItem(M81Sources.Offset, 0));
            MeasurementResults results = m.CreateStream(50);
            // Columns follow the order of the added items, under the names the Add calls returned.
            Assert.Equal(new[] { "M1 DC", "M1 DC 2", "S2 Amplitude" }, results.Columns.Select(c => c.Name));
            m.StartStream(6);
            Assert.True(m.IsStreaming);
            ReadUntilStopped(m);
            // StartStream(6) yields exactly six rows once ReadUntilStopped has drained the stream.
            Assert.Equal(6, results.Rows.Count);
            Assert.All(results.Rows.SelectMany(r => r), value => Assert.IsType<double>(value));

            // An item string replaces the added items for this stream, and each column takes its
            // item's type, so overload becomes Boolean.
            results = m.CreateStream(50, "MOVerload,1,MX,1");
            Assert.Equal(new[] { DataType.Boolean, DataType.Double }, results.Columns.Select(c => c.DataType));
            m.StartStream();
            Assert.True(WaitFor(() => m.StreamDataCount >= 3));
            // With no row count the stream keeps running, so ReadStream still returns true here.
            Assert.True(m.ReadStream());
            Assert.InRange(results.Rows.Count, 3, 100);
            Assert.IsType<bool>(results.Rows[0][0]);
            m.ResetStream();
            // ResetStream both stops the stream and clears its data count.
            Assert.Equal((false, 0), (m.IsStreaming, m.StreamDataCount));

            var table = new MeasurementResults("Table");
            table.AddColumn("Step", DataType.Double);
            table.AddColumn("M1 DC", DataType.Double);
            m.ClearStreamItems();
            m.AddMeasureItem(M81Measures.DC, 1);
            // The table already has a leading Step column; the 7.0 passed here fills that column
            // in every row, as checked below.
            m.CreateStream(50, table, 7.0);
            m.StartStream(4);
            ReadUntilStopped(m);
            Assert.Equal(Enumerable.Repeat(7.0, 4), table.Rows.Select(r => (double)r[0]));

            // StreamData runs a whole stream in one call and returns its results, here 5 rows.
            Assert.Equal(5, m.StreamData(25, 5, "MRMS,1,SAMPlitude,2,MUNLock,1").Rows.Count);

            // A buffer of 3 doubles is 24 bytes, so an unlimited stream must overflow it;
            // ResetStream then clears the flag.
            m.Simulator.ForceBufferSize(3 * sizeof(double));
            m.CreateStream(50, "MDC,1");
            m.StartStream();
            Assert.True(WaitFor(() => m.StreamOverflowed));
            m.ResetStream();
            Assert.False(m.StreamOverflowed);
        }

        [Fact]
        public void FetchAndMultipleReadGiveOneValuePerItem()
        {
            using var m81 = new M81();
            m81.Add<M81VoltageMeasureDriver>("M81Vm", "Measure 1");
            var m = m81.Connect().Driver;

            object[] values = m.Fetch("MDC,1,MOVerload,1,SRANge,2");
            // Each value comes back as its item's type: double for DC, bool for overload, and
            // float for the source range.
            Assert.Equal(new[] { typeof(double), typeof(bool), typeof(float) }, values.Select(v => v.GetType()));
            // A hundred fetches must show overload both set and clear, so the simulator varies it.
            var overloads = Enumerable.Range(0, 100).Select(_ => (bool)m.MultipleFetch("MOVerload,1")[0]).ToList();
            Assert.Contains(true, overloads);
            Assert.Contains(false, overloads);
            m.ClearStreamItems();
            m.AddMeasureItem(M81Measures.RMS, 1);
            m.AddSourceItem(M81Sources.Frequency, 3);
            // With no argument, MultipleFetch uses the current stream items, giving one value per
            // item.
            Assert.Equal(2, m.MultipleFetch().Length);

            Assert.Equal(new[] { typeof(double), typeof(double), typeof(float) }, m.MultipleRead("MDC,1,MRMS,1,MRANge,1").Select(v => v.GetType()));
            // MultipleRead rejects the X item, which Fetch and streams accept.
            Assert.Throws<NotSupportedException>(() => m.MultipleRead("MDC,1,MX,1"));
            m.MultipleReadStart("MDC,1,MPTPeak,1");
            // In the simulator the read has already finished right after starting.
            Assert.False(m.MultipleReadRunning);
            Assert.Equal(2, m.MultipleReadResult().Length);
            m.MultipleReadAbort();
            // Abort discards the pending result, so asking for it afterwards throws.
            Assert.Throws<InvalidOperationException>(() => m.MultipleReadResult());

            ((M81SourceMeasureSystemSettings)m.Settings).MultipleReadTimeoutInSeconds = 12;
            // The timeout property reads straight from the settings object.
            Assert.Equal(12, m.MultipleReadTimeoutInSeconds);
        }

        [Fact]
        public void SourceSweepRunsInTheSimulatorThroughTheSweepApi()
        {
            using var m81 = new M81();
            var vs = m81.Add<M81VoltageSourceDriver>("M81Vs", "Source 1");
            // SweepActive throws before the main driver is connected.
            Assert.Throws<InvalidOperationException>(() => vs.SweepActive);
            var m = m81.Connect().Driver;
            vs.SweepType = SweepType.Amplitude;
            vs.AmplitudeSweepMode = AmplitudeSweepMode.Linear;
            vs.SweepSpacing = SourceSweepSpacing.Linear;
            vs.SweepStart = 0;
            vs.SweepEnd = 2;
            vs.SweepPoints = 5;
            vs.SweepDwell = 0.2;

            m.SweepInitiate();
            Assert.True(vs.SweepActive);
            Assert.True(WaitFor(() => !vs.SweepActive));
            // A linear sweep from 0 to 2 in 5 points steps 0, 0.5, 1, 1.5, 2 at 0.2 s each, about
            // 1 s in total, and ends on 2.0.
            Assert.Equal(2.0, vs.VoltageAmplitude);

            m.SweepInitiate();
            m.SweepAbort();
            Assert.True(WaitFor(() => !vs.SweepActive));
            // Aborting mid-sweep leaves the amplitude short of the end value.
            Assert.True(vs.VoltageAmplitude < 2.0);

            vs.SweepDwell = 0.02;
            // With this flag set, starting a stream also starts the sweep, so no SweepInitiate
            // call follows.
            m.SweepInitiateOnStream = true;
            Assert.True(m.SweepInitiateOnStream);
            m.CreateStream(20, "SAMPlitude,1,MDC,1");
            m.StartStream(4);
            ReadUntilStopped(m);
            Assert.True(WaitFor(() => !vs.SweepActive));
            Assert.Equal(2.0, vs.VoltageAmplitude);

            m.SweepReset();
            // SweepReset sets the point count back to zero and leaves no sweep active.
            Assert.Equal((0, false), (vs.SweepPoints, vs.SweepActive));

            // A reconnect makes a new simulator, and the sweep drives that one.
            m.Connected = false;
            m.Connected = true;
            (vs.AmplitudeSweepMode, vs.SweepStart, vs.SweepEnd, vs.SweepPoints, vs.SweepDwell) = (AmplitudeSweepMode.Linear, 1, 3, 3, 0.02);
            m.SweepInitiate();
            Assert.True(WaitFor(() => !vs.SweepActive));
            // From 1 to 3 in 3 points the sweep ends on 3.0, so it ran on the new simulator.
            Assert.Equal(3.0, vs.VoltageAmplitude);
        }

        [Fact]
        public void SequenceEndResetsTheStreamAndAbortsTheSweepAndAHaltStopsTheStream()
        {
            using var m81 = new M81();
            var vs = m81.Add<M81VoltageSourceDriver>("M81Vs", "Source 1");
            var m = m81.Connect().Driver;
            vs.AmplitudeSweepMode = AmplitudeSweepMode.Linear;
            vs.SweepEnd = 1;
            vs.SweepPoints = 3;
            vs.SweepDwell = 0.5;

            var finish = m.GetFinishOperation();
            // By default the finish operation lists both actions it will take.
            Assert.StartsWith("Stop data streaming, Abort source parameter sweep", finish.Description);
            m.CreateStream(20, "MDC,1");
            m.StartStream();
            m.SweepInitiate();
            finish.Execute(CancellationToken.None);
            // Executing the finish operation stops the stream and clears its count in one step.
            Assert.Equal((false, 0), (m.IsStreaming, m.StreamDataCount));
            Assert.True(WaitFor(() => !vs.SweepActive));

            var settings = (M81SourceMeasureSystemSettings)m.Settings;
            settings.ResetStreamAtFinish = false;
            settings.AbortSweepAtFinish = false;
            // With both flags off, the finish operation does nothing, and the running stream below
            // survives it.
            Assert.Equal("No changes to instrument", m.GetFinishOperation().Description);
            m.CreateStream(20, "MDC,1");
            m.StartStream();
            m.GetFinishOperation().Execute(CancellationToken.None);
            Assert.True(m.IsStreaming);

            // HaltMeasurement stops the stream even when the finish settings would leave it
            // running.
            m.HaltMeasurement();
            Assert.Equal((false, 0), (m.IsStreaming, m.StreamDataCount));

            // Firmware from before the sweep commands has no sweep to abort, and a halt still stops its stream.
            using var older = new M81();
            older.Driver.Settings.SupportedInterfaces.OfType<SimulatorSettings>().Single().SimulatedCommands["*IDN?"] = "LSCI,M81-SSM,1,1.0.2022091600";
            var o = older.Connect().Driver;
            o.CreateStream(20, "MDC,1");
            o.StartStream();
            o.HaltMeasurement();
            Assert.Equal((false, 0), (o.IsStreaming, o.StreamDataCount));
        }

        [Fact]
        public void StreamRowsCarryTheRelativeTimeAndTheTransformAndAnyRowCountBelowOneIsUnlimited()
        {
            using var m81 = new M81();
            var m = m81.Connect().Driver;
            m.AddMeasureItem(M81Measures.DC, 1);
            m.AddMeasureItem(M81Measures.Overload, 1);
            var table = new MeasurementResults("Table");
            table.AddColumn("Time", DataType.Double);
            table.AddColumn("M1 DC", DataType.Double);
            table.AddColumn("M1 Overload", DataType.Boolean);
            // The table's first column gets the time relative to the first row, stepping by 0.02;
            // the transform applies to the named column "M1 DC" only.
            m.CreateStream(table, 0.02, value => value + 100, "M1 DC");
            m.StartStream(5);
            ReadUntilStopped(m);

            // Rounding to 9 digits absorbs floating error in the sums, such as 0.02 added three
            // times against 0.06.
            Assert.Equal(new[] { 0, 0.02, 0.04, 0.06, 0.08 }, table.Rows.Select(r => Math.Round((double)r[0], 9)));
            // Each DC reading plus the 100 added by the transform must fall between 100 and 101.
            Assert.All(table.Rows, r => Assert.InRange((double)r[1], 100, 101));
            Assert.All(table.Rows, r => Assert.IsType<bool>(r[2]));

            m.CreateStream(50, "MDC,1");
            // A row count of -1 means unlimited, so the stream is still running after three rows.
            m.StartStream(-1);
            Assert.True(WaitFor(() => m.StreamDataCount >= 3));
            Assert.True(m.IsStreaming);

            var row = new StreamDataItem[] { new("MDC", 1), new("SRANge", 2), new("MUNLock", 1) };
            byte[] bytes = BitConverter.GetBytes(1.25).Concat(BitConverter.GetBytes(0.5f)).Concat(BitConverter.GetBytes(true)).ToArray();
            int offset = 0;
            // Each item decodes its own width and advances the shared offset: 8 bytes for the
            // double, 4 for the float and 1 for the bool.
            Assert.Equal(new object[] { 1.25, 0.5f, true }, row.Select(item => item.ToType(bytes, ref offset)));
            Assert.Equal(13, offset);
            // Text decoding turns "0" and "1" into bools and "2.5" into a double.
            Assert.Equal((false, true, 2.5), ((bool)row[2].ToType("0"), (bool)row[2].ToType("1"), (double)row[0].ToType("2.5")));
        }

        [Fact]
        public void EveryStreamItemHasATypeSizeAndAddStatement()
        {
            foreach (M81Measures measure in Enum.GetValues<M81Measures>())
            {
                var item = new StreamDataItem(measure.GetDescription(), 1);
                // Each measure item's byte size must agree with the size looked up from its data
                // type.
                Assert.Equal(M81DataItems.LookupSize(item.DataItemType), item.NumberOfBytes);
                Assert.Equal($"AddMeasureItem(M81Measures.{measure}, 1)", M81DataItems.BuildAddStatement(measure.GetDescription(), 1));
            }

            // RelativeTime is skipped because it has no add statement to check.
            foreach (M81Sources source in Enum.GetValues<M81Sources>().Where(s => s != M81Sources.RelativeTime))
            {
                Assert.Equal($"AddSourceItem(M81Sources.{source}, 2)", M81DataItems.BuildAddStatement(source.GetDescription(), 2));
            }

            // The short form "MOV" resolves to the same item as "MOverload", a 1-byte bool.
            Assert.Equal((typeof(bool), 1, DataType.Boolean), (M81DataItems.LookupType("MOVerload"), new StreamDataItem("MOVerload", 1).NumberOfBytes, new StreamDataItem("MOV", 1).DataItemDataType));
            // "OFF" decodes as false, the same as "0".
            Assert.Equal(new object[] { false, false, true }, new[] { "0", "OFF", "1" }.Select(text => new StreamDataItem("MOV", 1).ToType(text)));
            // Lookups ignore letter case: "sra" resolves to the float range item.
            Assert.Equal((typeof(float), 4), (M81DataItems.LookupType("sra"), M81DataItems.LookupSize(typeof(float))));
            // The column name is the channel prefix plus the item's display name, here the theta
            // symbol.
            Assert.Equal((typeof(double), "M3 ϴ"), (M81DataItems.LookupType("MTHeta"), new StreamDataItem("MTHeta", 3).ColumnName));
            Assert.Throws<ArgumentException>(() => M81DataItems.LookupType("MZZ"));
        }

        [Fact]
        public void DisplayModesMapToTheirScpiFormsAndBack()
        {
            foreach (M81MeasureDisplayMode mode in Enum.GetValues<M81MeasureDisplayMode>())
            {
                // Every display mode must survive the round trip to SCPI and back.
                Assert.Equal(mode, M81MeasureDisplayModeExtensions.FromScpi(mode.ToScpi()));
            }

            Assert.Equal(new[] { "DEF", "RDC", "TRMS", "RECT" }, new[] { M81MeasureDisplayMode.Default, M81MeasureDisplayMode.RelativeDC, M81MeasureDisplayMode.TotalRMS, M81MeasureDisplayMode.Rectangular }.Select(d => d.ToScpi()));
            // FromScpi ignores letter case.
            Assert.Equal(M81MeasureDisplayMode.DC, M81MeasureDisplayModeExtensions.FromScpi("dc"));
            // An unknown SCPI text throws NotImplementedException, not ArgumentException.
            Assert.Throws<NotImplementedException>(() => M81MeasureDisplayModeExtensions.FromScpi("XYZ"));
        }

        [Fact]
        public void MeasureValidatorsRejectBadValuesOnlyWhereTheyAreApplied()
        {
            // Runs validation first, because the Errors collection only reflects the last
            // ValidateModel call.
            static string[] Errors(DeviceSettings settings)
            {
                settings.ValidateModel();
                return settings.Errors.Select(e => e.ErrorMessage).ToArray();
            }

            var vm = new M81VoltageMeasureSettings { ApplyAveragingTime = true, AveragingTime = 6000, ApplyRange = true, AutoRangeEnabled = false, Range = 0.1, ApplyFilterOptimization = true, FilterOptimization = FilterOptimization.Noise };
            // 6000 is the upper bound of averaging time and still passes, and 0.1 is an allowed
            // range under Lowest Noise.
            Assert.Empty(Errors(vm));
            vm.Range = 1;
            // A 1 V range breaks the rule that ties range to the Lowest Noise optimization.
            Assert.Equal(new[] { "The range must be Auto, 10 mV, or 100 mV when the Filter Optimization is Lowest Noise." }, Errors(vm));
            vm.FilterOptimization = FilterOptimization.Reserve;
            vm.AveragingTime = 0.005;
            Assert.Equal(new[] { "Averaging Time must be between 0.01 and 6000 power line cycles" }, Errors(vm));
            vm.ApplyAveragingTime = false;
            // Once its Apply flag is cleared, the invalid averaging time raises no error.
            Assert.Empty(Errors(vm));

            var bnc = new M81BncAdapterMeasureSettings { ApplyReferenceHarmonic = true, ReferenceHarmonic = 0, ApplyLockInTimeConstant = true, LockInTimeConstant = 20000, ApplyReferenceCycles = true, ReferenceCycles = 0 };
            // A harmonic of 0, a time constant of 20000 and 0 reference cycles each add one error.
            Assert.Equal(3, Errors(bnc).Length);
            bnc.ReferenceHarmonic = 1;
            bnc.LockInTimeConstant = 0.0001;
            bnc.ReferenceCycles = 1000000;
            // 1, 0.0001 and 1000000 are all accepted.
            Assert.Empty(Errors(bnc));

            var cm = new M81CurrentMeasureSettings { ApplyBiasVoltageAmplitude = true, BiasVoltageAmplitude = -10 };
            // -10 V is at the bound and passes, while 10.5 V lies outside it.
            Assert.Empty(Errors(cm));
            cm.BiasVoltageAmplitude = 10.5;
            Assert.Equal(new[] { "The bias voltage amplitude must be between -10 V and 10 V" }, Errors(cm));

            var smu = new M81SourceMeasureUnitSettings { ApplyVoltageMeasureRange = true, VoltageMeasureAutoRangeEnabled = false, VoltageMeasureRange = 1 };
            smu.GeneralMeasureSettings.ApplyFilterOptimization = true;
            smu.GeneralMeasureSettings.FilterOptimization = FilterOptimization.Noise;
            smu.GeneralMeasureSettings.ApplyAveragingTime = true;
            smu.GeneralMeasureSettings.AveragingTime = 0;
            // The rules are checked through GeneralMeasureSettings; counting only these two
            // message prefixes keeps other errors from changing the count.
            Assert.Equal(2, Errors(smu).Count(e => e.StartsWith("The voltage measure range") || e.StartsWith("Averaging Time")));
        }
    }
}
