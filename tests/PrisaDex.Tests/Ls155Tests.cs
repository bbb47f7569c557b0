using System;
using System.IO;
using System.Linq;
using System.Threading;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using PrisaDex.MCSPlatform.Host;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementSteps;
using PrisaDex.MLInfrastructure;
using Xunit;

namespace PrisaDex.Tests
{
    public class Ls155Tests
    {
        /// <summary>
        /// Creates the driver under the instrument name Source1, which the finish operation and the
        /// generated script both use. The optional callback edits the settings before Connected is
        /// set, so those settings are the ones applied at connect. The driver comes back already
        /// connected.
        /// </summary>
        private static Ls155Driver AddLs155(StandInHost host, Action<Ls155Settings> configure = null)
        {
            var driver = (Ls155Driver)host.Drivers.CreateWithDefaultSettings("Ls155", "Source1");
            configure?.Invoke((Ls155Settings)driver.Settings);
            driver.Connected = true;
            return driver;
        }

        /// <summary>
        /// Loads only Ls155Module into a bare StandInHost. The test expects exactly one driver,
        /// named Ls155, and a simulator factory that can be resolved from the container. It also
        /// expects the configuration node among the known serializer types of both ProfileSequence
        /// and NodeList, so that saved sequences holding the step can be read back.
        /// </summary>
        [Fact]
        public void ModuleStartRegistersDriverSimulatorFactoryAndKnownTypes()
        {
            var host = new StandInHost();
            host.LoadModules(typeof(Ls155Module));

            Assert.Equal(new[] { "Ls155" }, host.Drivers.Drivers.Select(d => d.DriverName));
            var simulatorFactory = host.Container.Resolve<Func<Ls155Settings, Ls155Simulator>>();
            Assert.NotNull(simulatorFactory(new Ls155Settings()));
            Assert.Contains(typeof(Ls155ConfigurationNode), SerializerKnownTypes.GetKnownTypes(typeof(ProfileSequence)));
            Assert.Contains(typeof(Ls155ConfigurationNode), SerializerKnownTypes.GetKnownTypes(typeof(NodeList)));
        }

        [Fact]
        public void AddedLs155IsSimulatedAppliesItsSettingsOnConnectAndDropsTheSimulator()
        {
            var host = TestHost.Start();
            var driver = AddLs155(host, s =>
            {
                s.ApplyMode = true;
                s.Mode = SourceMode.Current;
                s.ApplyCurrent = true;
                s.Current = 0.02;
                s.ApplySourceEnable = true;
                s.SourceEnable = true;
            });

            // A newly added driver is expected to use the simulator interface, and the settings
            // given in the callback are expected to be in force right after connect.
            Assert.Equal("Simulator", driver.Settings.CurrentInterface);
            Assert.True(driver.IsSimulated);
            Assert.NotNull(driver.Simulator);
            Assert.Equal(SourceMode.Current, driver.SourceMode);
            Assert.Equal(0.02, driver.CurrentAmplitude, 9);
            Assert.True(driver.OutputEnabled);

            // Disconnecting drops the simulator, so reading a value afterwards must throw instead
            // of returning a stale number.
            driver.Connected = false;
            Assert.Null(driver.Simulator);
            Assert.Throws<InstrumentCommunicationException>(() => driver.CurrentAmplitude);

            // A setting that a unit without AC can't take fails the connect and leaves the driver disconnected, so it connects again.
            var dcOnly = (Ls155Driver)host.Drivers.CreateWithDefaultSettings("Ls155", "Source2");
            // Before this second driver connects, its simulator's reply to the *IDN? identity
            // query is replaced; that reply is what makes it the unit without AC.
            var settings = (Ls155Settings)dcOnly.Settings;
            ((MCSPlatformCommon.Settings.SimulatorSettings)settings.SupportedInterfaces[0]).SimulatedCommands["*IDN?"] = "LSCI,155";
            settings.ApplyOutputShape = true;
            settings.OutputShape = SourceShape.Sine;
            Assert.Throws<InvalidOperationException>(() => dcOnly.Connected = true);
            Assert.False(dcOnly.Connected);
            settings.ApplyOutputShape = false;
            dcOnly.Connected = true;
            // Once the shape setting is no longer applied, the connect succeeds and the unit keeps
            // its DC shape.
            Assert.Equal(SourceShape.Dc, dcOnly.Shape);
        }

        [Fact]
        public void RealInterfaceFailsToConnect()
        {
            var host = TestHost.Start();
            var driver = (Ls155Driver)host.Drivers.CreateWithDefaultSettings("Ls155");
            // Index 0 is the simulator interface, as the cast for Source2 in the test above shows.
            // Index 1 selects a real interface, on which the connect is expected to throw and
            // leave Connected false.
            driver.Settings.CurrentInterface = driver.Settings.SupportedInterfaces[1].Name;

            Assert.Throws<InstrumentCommunicationException>(() => driver.Connected = true);
            Assert.False(driver.Connected);
        }

        [Fact]
        public void SourcesInSimulation()
        {
            var driver = AddLs155(TestHost.Start());

            driver.Voltage(-12.5);
            Assert.Equal((SourceMode.Voltage, SourceShape.Dc, -12.5, true), (driver.SourceMode, driver.Shape, driver.VoltageAmplitude, driver.OutputEnabled));
            // The expected range for 12.5 V is 100. The value is above 10, and 10 is the range
            // SimulatorClampsRangesAndOffsets gets for 5 V.
            Assert.Equal(100, driver.VoltageRange);

            driver.AcValueMode = AcValueMode.Rms;
            driver.Current(0.005, 250, 0.001, 45);
            Assert.Equal((SourceMode.Current, SourceShape.Sine), (driver.SourceMode, driver.Shape));
            Assert.Equal(0.005, driver.CurrentAmplitude, 9);
            // In RMS mode the driver reports the RMS value of 0.005 A, while the simulator holds
            // the peak 0.005 × √2 ≈ 0.00707 A. The expected range of 0.01 covers that peak.
            Assert.Equal(0.005 * Math.Sqrt(2), driver.Simulator.CurrentAmplitude, 9);
            Assert.Equal((250.0, 0.001, 45.0), (driver.Frequency, driver.CurrentDcOffset, driver.Phase));
            Assert.Equal(0.01, driver.CurrentRange);

            // Setting a range by hand turns auto-range off. Turning auto-range back on restores
            // the 0.01 range chosen for the present amplitude.
            driver.CurrentRange = 0.1;
            Assert.False(driver.AutoRangeEnabled);
            driver.AutoRangeEnabled = true;
            Assert.Equal(0.01, driver.CurrentRange);

            // A current limit of 0.004 A is below the 0.00707 A peak, so the simulator's amplitude
            // is expected to be clipped to the limit.
            driver.CurrentLimit = 0.004;
            Assert.Equal(0.004, driver.Simulator.CurrentAmplitude, 9);
            driver.VoltageCompliance = 20;
            driver.CurrentCompliance = 0.05;
            driver.AcHighVoltageComplianceEnabled = true;
            driver.ActiveTerminals = TerminalPosition.Front;
            Assert.Equal((20.0, 0.05, true, TerminalPosition.Front), (driver.VoltageCompliance, driver.CurrentCompliance, driver.AcHighVoltageComplianceEnabled, driver.ActiveTerminals));

            driver.OutputEnabled = false;
            Assert.False(driver.OutputEnabled);
            // With the output off and nothing out of range, no flag is expected in the
            // questionable register.
            Assert.Equal(Ls155Driver.QuestionableRegisterFlags.None, driver.QuestionableRegister);
        }

        [Fact]
        public void DcAmplitudeIsNotConvertedInRmsMode()
        {
            var driver = AddLs155(TestHost.Start());
            driver.AcValueMode = AcValueMode.Rms;

            // DC values are not scaled in RMS mode. Scaled by √2, 80 V would become about 113.1 V
            // and exceed the 100 V limit, yet both the driver and the simulator are expected to
            // hold 80.
            driver.Voltage(80);

            Assert.Equal(80, driver.VoltageAmplitude, 9);
            Assert.Equal(80, driver.Simulator.VoltageAmplitude, 9);
        }

        [Fact]
        public void FinishOperationSetsOutputCurrentAndVoltageAsTheSettingsSay()
        {
            var driver = AddLs155(TestHost.Start(), s =>
            {
                s.ApplyOutputEnabledAtFinish = true;
                s.OutputEnabledAtFinish = false;
                s.ApplyVoltageAtFinish = true;
                s.VoltageAtFinish = 1.25;
            });
            driver.Voltage(5);

            // The finish operation is taken after Voltage(5), then run. Its description lists the
            // disable step before the voltage step, it names Source1, and afterwards the output is
            // off at 1.25 V.
            var finish = driver.GetFinishOperation();
            finish.Execute(CancellationToken.None);

            Assert.Equal("Disable output, Set voltage to 1.25V", finish.Description);
            Assert.Equal("Source1", finish.InstrumentName);
            Assert.False(driver.OutputEnabled);
            Assert.Equal(1.25, driver.VoltageAmplitude, 9);
        }

        [Fact]
        public void SettingsValidateCopyAndSaveAndLoad()
        {
            var settings = new Ls155Settings { ApplyFrequency = true, Frequency = 250000, SimulateAC = true, ApplyVoltage = true, Voltage = 42 };
            settings.ValidateModel();
            // 250000 Hz is above the 100 kHz top of the allowed frequency range, so validation
            // must report it. 250 Hz passes on the next check.
            Assert.Contains(settings.Errors, e => e.ErrorMessage == "Frequency must be between 100 mHz and 100 kHz");

            settings.Frequency = 250;
            settings.ValidateModel();
            Assert.False(settings.HasErrors);

            // The copy must equal the original and keep SimulateAC. Changing one voltage makes the
            // two unequal, so equality compares the settings' values.
            var copy = (Ls155Settings)settings.Copy();
            Assert.Equal(settings, copy);
            Assert.True(copy.SimulateAC);
            copy.Voltage = 43;
            Assert.NotEqual(settings, copy);

            // The settings are serialized as the base DeviceSettings type, with Ls155Settings
            // passed as a known type. They must load back equal, with the simulator interface
            // still selected.
            var loaded = TestHost.RoundTrip<MCSPlatformCommon.Settings.DeviceSettings>(settings, typeof(Ls155Settings));
            Assert.Equal(settings, loaded);
            Assert.Equal("Simulator", loaded.CurrentInterface);
        }

        [Theory]
        [InlineData("Voltage", 150.0, "Voltage must be between -100 V and 100 V when the output shape is set to DC")]
        [InlineData("AcVoltageRms", 75.0, "Peak Voltage must be between 0 V and 100 V when the output shape is set to AC")]
        [InlineData("Swing", 60.0, "Combined Peak Voltage and Voltage DC Offset cannot exceed Voltage limit")]
        [InlineData("MaxVoltage", 120.0, "Voltage limit must be between 0 V and 100 V")]
        [InlineData("Phase", 200.0, "Phase must be between -180 and 180 degrees")]
        public void ValidatorRejectsValuesOutsideItsRules(string rule, double value, string message)
        {
            // Voltage mode is set for every case so that the voltage rules apply. Each case then
            // sets just enough to break one rule.
            var settings = new Ls155Settings { Mode = SourceMode.Voltage };
            switch (rule)
            {
                case "Voltage":
                    settings.ApplyVoltage = true;
                    settings.Voltage = value;
                    break;
                // 75 V RMS is about 106.1 V at the peak (75 × √2), above 100 V, so the
                // peak-voltage message is expected instead of the DC one.
                case "AcVoltageRms":
                    settings.OutputShape = SourceShape.Sine;
                    settings.AcValueMode = AcValueMode.Rms;
                    settings.ApplyVoltage = true;
                    settings.Voltage = value;
                    break;
                // A 60 V peak plus a DC offset of magnitude 30 gives a 90 V swing, which is above
                // the 89 V limit.
                case "Swing":
                    settings.OutputShape = SourceShape.Sine;
                    settings.ApplyMaxVoltage = true;
                    settings.MaxVoltage = 89;
                    settings.Voltage = value;
                    settings.VoltageDCOffset = -30;
                    break;
                case "MaxVoltage":
                    settings.ApplyMaxVoltage = true;
                    settings.MaxVoltage = value;
                    break;
                case "Phase":
                    settings.ApplyPhase = true;
                    settings.Phase = value;
                    break;
            }

            // The validator is called directly, and the test only asks that the expected message
            // is among the errors. Other failures may appear alongside it.
            var result = new Ls155SettingsValidator().Validate(settings);
            Assert.Contains(result.Errors, e => e.ErrorMessage == message);
        }

        [Fact]
        public void SimulatorClampsRangesAndOffsets()
        {
            var simulator = new Ls155Simulator(new Ls155Settings());

            // -150 V is clipped to -100 V with its sign kept. Then 5 V in magnitude is expected to
            // select the 10 V range.
            simulator.VoltageAmplitude = -150;
            Assert.Equal(-100, simulator.VoltageAmplitude);
            simulator.VoltageAmplitude = -5;
            Assert.Equal(10, simulator.VoltageRange);
            simulator.MaxVoltage = 200;
            Assert.Equal(100, simulator.MaxVoltage);
            // Lowering the limit to 2 V pulls the -5 V amplitude to -2 V, again keeping the sign.
            simulator.MaxVoltage = 2;
            Assert.Equal(-2, simulator.VoltageAmplitude);

            // In DC shape an offset is not taken and stays 0. Switching to sine resets the
            // amplitude to 0, and after that an offset of 1 is kept.
            simulator.VoltageOffset = 1;
            Assert.Equal(0, simulator.VoltageOffset);
            simulator.Shape = SourceShape.Sine;
            Assert.Equal(0, simulator.VoltageAmplitude);
            simulator.VoltageOffset = 1;
            Assert.Equal(1, simulator.VoltageOffset);

            // A hand-set range turns auto-range off and is raised to the next range: 2e-5 becomes
            // 1e-4. A range of 5 is limited to the largest, 0.1.
            simulator.CurrentRange = 2e-5;
            Assert.False(simulator.AutoRange);
            Assert.Equal(1e-4, simulator.CurrentRange);
            simulator.CurrentRange = 5;
            Assert.Equal(0.1, simulator.CurrentRange);
        }

        [Fact]
        public void ConfigurationStepWritesItsSubroutineAndValidates()
        {
            var driver = AddLs155(TestHost.Start());
            var node = new Ls155ConfigurationNode();
            node.ValidateModel();
            Assert.Contains(node.Errors, e => e.ErrorMessage == "No instrument is selected.");

            node.SelectedInstrument = new DeviceInfo(driver);
            node.Settings.ApplyOutputShape = true;
            node.Settings.OutputShape = SourceShape.Sine;
            node.Settings.ApplyCurrentRange = true;
            node.Settings.CurrentRange = 0.001;
            node.Settings.ApplyMaxVoltage = true;
            node.Settings.MaxVoltage = 50;
            Assert.False(node.HasErrors);

            var builder = new ScriptBuilder();
            // The address 2.1 gives the subroutine its suffix _2_1, which shows up both in the
            // Call line and in the Sub name.
            node.CurrentAddress = "2.1";
            node.BuildScript(builder);

            Assert.Contains("Call ConfigureLs155_2_1()", builder.NodeCode.ToString());
            string[] lines = builder.Subroutines.ToString().Split(Environment.NewLine).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            // Only the three applied settings are written, and MaxVoltage is written as
            // VoltageLimit. They come out in the node's own order, not the order the test set them
            // in.
            Assert.Equal(new[] { "Sub ConfigureLs155_2_1()", "Source1.Shape = SourceShape.Sine", "Source1.VoltageLimit = 50", "Source1.CurrentRange = 0.001", "End Sub" }, lines);
            // Building the script again under a culture that writes decimals with a comma must
            // give the same text, so 0.001 is never written as 0,001.
            Assert.Equal(new ScriptBuilder().Build(node), TestHost.InCommaCulture(() => new ScriptBuilder().Build(node)));

            var copy = node.Copy();
            Assert.True(node.Equals(copy));
            // Changing the copy's MaxVoltage leaves the original at 50 and makes the two unequal,
            // so the copy does not share the original's settings object.
            copy.Settings.MaxVoltage = 60;
            Assert.False(node.Equals(copy));

            // Saved and loaded, the step keeps its settings; loaded where the instrument is missing, it refuses it.
            var sequence = new ProfileSequence();
            sequence.Nodes.Add(node);
            var loaded = TestHost.SaveAndLoad(sequence).Nodes.Single();
            Assert.True(node.Equals(loaded));
            Assert.Equal(new ScriptBuilder().Build(node), new ScriptBuilder().Build(loaded));
            // Starting a new host before loading again leaves Source1 absent, which is the
            // missing-instrument case the second load checks.
            TestHost.Start();
            loaded = TestHost.SaveAndLoad(sequence).Nodes.Single();
            loaded.ValidateModel();
            Assert.Contains(loaded.Errors, e => e.ErrorMessage == "The selected instrument is not present.");
        }
    }
}
