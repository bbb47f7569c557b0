/*
 * Tests the electrical measurement steps against simulated instruments. Most tests put a simulated
 * LS155 and an M81 with three modules into the host returned by TestHost.Start, then build steps
 * in code or load them from a saved sequence. They check the validation messages each step reports
 * and the script lines a ScriptBuilder writes for it. Lines and AssertInOrder compare scripts line
 * by line, ignoring indentation. Errors revalidates a model before reading its messages, so each
 * asserted message order is the order the validator reports them in. Each build uses a new
 * ScriptBuilder, and its MeasurementResultsMetadata gives the columns of the tables the script
 * fills.
 */
using System;
using System.IO;
using System.Linq;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using PrisaDex.Enums;
using PrisaDex.MCSPlatform.Host;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementSteps;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.Models;
using Xunit;

namespace PrisaDex.Tests
{
    public class ElectricalTests
    {
        // A sequence as the host saved it: a DC measurement step (its constructor casts its icon to a WPF type, so here it
        // is loaded, not created) and a source loop from a file written before loops had a name.
        private const string SavedSequence = @"<ProfileSequence xmlns:i=""http://www.w3.org/2001/XMLSchema-instance""><Nodes>
<Node i:type=""DCElectricalMeasurementNode""><DeviceMetadata><DeviceInfo><DriverName>M81Vm</DriverName><Name>VM1</Name></DeviceInfo></DeviceMetadata>
<MeterValueChoice>Voltage</MeterValueChoice><SettleTimeout>2.5</SettleTimeout><ShouldCreateTable>true</ShouldCreateTable></Node>
<Node i:type=""DiscreteElectricalSourceLoopNode""><DeviceMetadata><DeviceInfo><DriverName>Ls155</DriverName><Name>Source1</Name></DeviceInfo></DeviceMetadata>
<LoopNumberOfPoints>5</LoopNumberOfPoints></Node></Nodes></ProfileSequence>";

        /// <summary>
        /// Holds the four drivers AddInstruments creates, so a test can pick the source, the meter,
        /// or a module that does both.
        /// </summary>
        private sealed record Bench(Ls155Driver Ls155, DriverBase Vs, DriverBase Vm, DriverBase Cm);

        /// <summary>The simulated LS155 and an M81 with a voltage source (VS1), a voltage measure (VM1) and a current measure (CM1).</summary>
        private static Bench AddInstruments()
        {
            // Each test calls this, so devices are added to the host that TestHost.Start returns
            // for that test; the steps find them there by name.
            var host = TestHost.Start();
            var ls155 = host.AddDevice<Ls155Driver>("Ls155", "Source1");
            // The M81 mainframe is added before its modules, which are placed on its channels
            // through TestHost.OnChannel("M81", ...).
            host.AddDevice<DriverBase>("M81", "M81");
            // A local function, so the three modules share the host and the mainframe name without
            // repeating them.
            DriverBase Module(string driverName, string name, string channel) => host.AddDevice<DriverBase>(driverName, name, TestHost.OnChannel("M81", channel));
            return new Bench(ls155, Module("M81Vs", "VS1", "Source 1"), Module("M81Vm", "VM1", "Measure 1"), Module("M81Cm", "CM1", "Measure 2"));
        }

        /// <summary>
        /// The XML is turned into UTF-8 bytes and read through ProfileSequence.Load, just as a
        /// saved file would be.
        /// </summary>
        private static ProfileSequence LoadSavedSequence()
            => ProfileSequence.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(SavedSequence)));

        private static DCElectricalMeasurementNode LoadDcStep(DriverBase meter)
        {
            // Nodes[0] is the DC measurement node in SavedSequence; if the node order in that XML
            // changes, this cast throws.
            var step = (DCElectricalMeasurementNode)LoadSavedSequence().Nodes[0];
            // Replaces the device named in the saved metadata with the given driver, so the same
            // saved step can read VM1 or another meter.
            step.SelectedInstrument = new DeviceInfo(meter);
            return step;
        }

        private static string[] Errors(ModelBase model)
        {
            // Validation runs again on every call, so the messages match the model's settings at
            // that moment and not those of an earlier check.
            model.ValidateModel();
            // Only the message texts are kept, in the order the validator added them; tests
            // compare them with Assert.Equal, so that order matters.
            return model.Errors.Select(e => e.ErrorMessage).ToArray();
        }

        /// <summary>
        /// Indentation is trimmed away and blank lines are dropped, so expected lines are written
        /// without leading spaces.
        /// </summary>
        private static string[] Lines(string script) => script.Split(Environment.NewLine).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();

        /// <summary>The expected lines stand in the script in this order (other lines may stand between them).</summary>
        private static void AssertInOrder(string[] script, params string[] expected)
        {
            // Each search starts just past the previous match. For example, with script [a, b, a]
            // and expected (a, a), the matches are at 0 and then 2.
            int at = 0;
            foreach (string line in expected)
            {
                // A line expected twice must therefore occur twice in the script; a single
                // occurrence fails on the second search.
                int found = Array.IndexOf(script, line, at);
                // On failure the message shows the whole script, one line per line, to help find
                // where the order broke.
                Assert.True(found >= 0, $"Not found in order: {line}{Environment.NewLine}{string.Join(Environment.NewLine, script)}");
                at = found + 1;
            }
        }

        [Fact]
        public void ModuleStartStopsOnItsPaletteImagesAndTheLoaderGoesOn()
        {
            // The StringWriter collects what the host writes while loading modules, so the test
            // can check the stop message there too.
            var output = new StringWriter();
            var host = new StandInHost(output);
            // ElectricalMeasurementsModule is loaded first; Ls155Module comes after it, so its
            // driver shows whether loading went on past the stopped module.
            host.LoadModules(typeof(ElectricalMeasurementsModule), typeof(Ls155Module));

            // The module's Started entry records, in StoppedAt, the point where OnInitialized
            // stopped, because its palette images need WPF.
            Assert.Contains("ElectricalMeasurementsModule.OnInitialized stopped: WPF can't load here", host.Started.Single(s => s.Module == nameof(ElectricalMeasurementsModule)).StoppedAt);
            Assert.Contains("ElectricalMeasurementsModule.OnInitialized stopped", output.ToString());
            // The registry is cast to its concrete type to read Modules; Single shows that the
            // stopped module was still registered, and only once.
            Assert.Equal("ElectricalMeasurementsModule", ((AppPackModuleRegistry)host.Container.Resolve<MCSPlatformCommon.Interfaces.IAppPackModuleRegistry>()).Modules.Single().Name);
            // Ls155 is the only driver listed, so the electrical module adds no drivers of its
            // own.
            Assert.Equal(new[] { "Ls155" }, host.Drivers.Drivers.Select(d => d.DriverName));
        }

        [Fact]
        public void DcMeasurementStepSetsUpTheMeterAndAddsARowOfItsReading()
        {
            var bench = AddInstruments();
            var step = LoadDcStep(bench.Vm);
            // The loaded step is valid once a present meter is set: voltage, with a 2.5 s settle
            // timeout from the saved XML.
            Assert.Empty(Errors(step));

            var builder = new ScriptBuilder();
            string[] script = Lines(builder.Build(step));
            // The Sub sets the function and settle timeout only when they differ from the meter's,
            // waits while settling, and then adds one row of one reading.
            Assert.Equal(new[]
            {
                "Sub DoDCElectricalMeasurement_1()",
                "If VM1.MeasureFunction <> MeasureFunction.Voltage Then", "VM1.MeasureFunction = MeasureFunction.Voltage", "End If",
                "If VM1.SettleTimeout <> 2.5 Then", "VM1.SettleTimeout = 2.5", "End If",
                "While(VM1.IsSettling)", "End While",
                "dcElectricalMeasurement_1.AddRow(VM1.Read(0))", "End Sub",
            }, script.SkipWhile(l => l != "Sub DoDCElectricalMeasurement_1()"));
            // Init runs before Do, and the voltage column is defined before the table is shown.
            AssertInOrder(script, "Call InitDCElectricalMeasurement_1()", "Call DoDCElectricalMeasurement_1()",
                "dcElectricalMeasurement_1.AddColumn(\"Voltage\", DataType.Voltage, \"Voltage (V)\")", "Script.ShowTable(dcElectricalMeasurement_1)");

            // The same step is reused with the current meter, so a new builder writes the script
            // again from the changed settings.
            step.SelectedInstrument = new DeviceInfo(bench.Cm);
            step.MeterValueChoice = MeterValues.Current;
            step.SettleTimeout = 0;
            builder = new ScriptBuilder();
            script = Lines(builder.Build(step));
            // With a settle timeout of 0, the timeout check and assignment are still written.
            AssertInOrder(script, "CM1.MeasureFunction = MeasureFunction.Current", "If CM1.SettleTimeout <> 0 Then", "End If", "dcElectricalMeasurement_1.AddRow(CM1.Read(0))");
            // A zero settle timeout leaves out the settling wait loop.
            Assert.DoesNotContain("While(CM1.IsSettling)", script);
            // The column header adds the unit to the name in parentheses: Current with A gives
            // "Current (A)".
            Assert.Equal(("Current", "Current (A)"), builder.MeasurementResultsMetadata.Single().Columns.Select(c => (c.Name, c.Header)).Single());

            // 6000.5 is just past the 6000-second limit; the missing-instrument message comes
            // before the timeout message.
            step.SettleTimeout = 6000.5;
            step.SelectedInstrument = null;
            Assert.Equal(new[] { "No instrument is selected.", "Settle timeout must be between 0 and 6000 seconds." }, Errors(step));
        }

        [Fact]
        public void DiscreteSourceLoopSweepsTheSourceAroundItsStepsAndAddsItsColumns()
        {
            var bench = AddInstruments();
            // Only the instrument, round trip and delay are set, so the script shows the defaults:
            // current mode, a DC shape, and an amplitude of 0.01 to 0.08 over 5 points.
            var loop = new DiscreteElectricalSourceLoopNode { SelectedInstrument = new DeviceInfo(bench.Ls155), LoopRoundTrip = true, DelayInMilliseconds = 50 };
            // The loop holds two child steps. Their subs are named with the loop's id and their
            // position (_1_1, _1_2), and the DC step takes the loop value as an argument.
            loop.Children.Add(LoadDcStep(bench.Vm));
            loop.Children.Add(new M81VmConfigurationNode { SelectedInstrument = new DeviceInfo(bench.Vm) });
            // Both children count toward the loop's validation, and neither reports an error here.
            Assert.Empty(Errors(loop));

            var builder = new ScriptBuilder();
            string[] script = Lines(builder.Build(loop));
            // In each pass the output is switched on and the amplitude set; the loop exits if the
            // output went off or the source is in compliance, and waits 50 ms before the children
            // run.
            AssertInOrder(script,
                "Source1.SourceMode = SourceMode.Current", "Source1.Shape = SourceShape.Dc", "Dim loopAborted_1 As Boolean = False",
                "For Each electricalSourceLoopIndex_1 As Double in Script.LoopByPoints(0.01, 0.08, 5, LoopTravel.RoundTrip)",
                "Source1.OutputEnabled = True", "Source1.CurrentAmplitude = electricalSourceLoopIndex_1",
                "If Not Source1.OutputEnabled Or Source1.InCompliance Then", "Exit For", "End If", "Script.Pause(50)",
                "Call DoDCElectricalMeasurement_1_1(electricalSourceLoopIndex_1)", "Call ConfigureM81Vm_1_2()", "Next",
                "Sub DoDCElectricalMeasurement_1_1(electricalSourceLoopIndex_1 As System.Double)",
                "dcElectricalMeasurement_1_1.AddRow(electricalSourceLoopIndex_1, VM1.Read(0))");
            // The loop puts its setpoint column in front of the child's columns, all in one table.
            Assert.Equal(new[] { "Current Amplitude Setpoint (A)", "Voltage (V)" }, builder.MeasurementResultsMetadata.Single().Columns.Select(c => c.Header));

            // The M81 voltage source: voltage only, so no mode line; an AC offset sweep with the amplitude held.
            loop.SelectedInstrument = new DeviceInfo(bench.Vs);
            // The M81 voltage source has voltage mode only, so the script writes no SourceMode
            // line for it.
            loop.InstrumentSourceMode = SourceMode.Voltage;
            loop.InstrumentSourceShape = SourceShape.Sine;
            loop.LoopParameter = SourceSweepParameter.Offset;
            loop.LoopSpacing = SourceSweepSpacing.Logarithmic;
            loop.LoopRoundTrip = false;
            // With the amplitude held at its starting value of 0.01, the offset is swept from 0.01
            // to 0.02 with log spacing, one way.
            loop.UseAmplitudeStartingValue = true;
            Assert.Empty(Errors(loop));
            builder = new ScriptBuilder();
            script = Lines(builder.Build(loop));
            AssertInOrder(script, "VS1.Shape = SourceShape.Sine", "VS1.AcValueMode = AcValueMode.Peak", "VS1.VoltageAmplitude = 0.01",
                "For Each electricalSourceLoopIndex_1 As Double in Script.LoopLogSpacing(0.01, 0.02, 5, LoopTravel.OneWay)", "VS1.VoltageDcOffset = electricalSourceLoopIndex_1");
            Assert.DoesNotContain(script, l => l.StartsWith("VS1.SourceMode"));
            Assert.Equal("Voltage Offset Setpoint (V)", builder.MeasurementResultsMetadata.Single().Columns[0].Header);
            // A named loop heads its setpoint column with its name and the swept value's units.
            (loop.LoopName, loop.LoopParameter) = ("Drive", SourceSweepParameter.Frequency);
            builder = new ScriptBuilder();
            builder.Build(loop);
            // A named loop's setpoint column uses the loop name with the swept value's unit (Hz),
            // and its data type is Double.
            Assert.Equal(("Drive (Hz)", DataType.Double), (builder.MeasurementResultsMetadata.Single().Columns[0].Header, builder.MeasurementResultsMetadata.Single().Columns[0].DataType));

            // The cutoff reads the loop's instrument, so it takes one that is a source and a meter: the M81 current measure.
            loop = new DiscreteElectricalSourceLoopNode { SelectedInstrument = new DeviceInfo(bench.Cm), InstrumentSourceMode = SourceMode.Voltage, AmplitudeStartingValueInSourceModeUnits = 0.5, AmplitudeEndingValueInSourceModeUnits = 2, UseAmplitudeMeasureCutoffLimit = true, AmplitudeMeasureCutoffLimit = 0.001 };
            loop.Children.Add(LoadDcStep(bench.Vm));
            Assert.Empty(Errors(loop));
            builder = new ScriptBuilder();
            script = Lines(builder.Build(loop));
            // The last reading is declared Public for the whole script. It is taken as an absolute
            // value with Read(1000) after each setpoint, compared with the limit, and passed to
            // the child as a second argument.
            AssertInOrder(script, "Public electricalSourceLoopLastCurrentReading_1 As Double", "CM1.MeasureMode = MeasureMode.Dc",
                "CM1.VoltageAmplitude = electricalSourceLoopIndex_1", "electricalSourceLoopLastCurrentReading_1 = Abs(CM1.Read(1000))",
                "If electricalSourceLoopLastCurrentReading_1 >= 0.001 Then", "Exit For", "End If",
                "Call DoDCElectricalMeasurement_1_1(electricalSourceLoopIndex_1, electricalSourceLoopLastCurrentReading_1)");
            // The script is built again under TestHost.InCommaCulture and still reads 0.001, so
            // the limit is written the same way whatever the current culture.
            Assert.Contains("If electricalSourceLoopLastCurrentReading_1 >= 0.001 Then", Lines(TestHost.InCommaCulture(() => new ScriptBuilder().Build(loop))));
            // The cutoff adds a Measured Loop Current column between the setpoint and the child's
            // voltage.
            Assert.Equal(new[] { "Voltage Amplitude Setpoint (V)", "Measured Loop Current (A)", "Voltage (V)" }, builder.MeasurementResultsMetadata.Single().Columns.Select(c => c.Header));
        }

        [Fact]
        public void LoopValidatorRefusesValuesTheSourceCantGiveAndSpacingsThatCantBeSwept()
        {
            var bench = AddInstruments();
            // The LS155 accepts ±100 V in voltage mode, so an ending value of 150 is the only
            // error.
            var loop = new DiscreteElectricalSourceLoopNode { SelectedInstrument = new DeviceInfo(bench.Ls155), InstrumentSourceMode = SourceMode.Voltage, AmplitudeEndingValueInSourceModeUnits = 150 };
            Assert.Equal(new[] { "Amplitude ending value must be in the range of ±100 V" }, Errors(loop));

            loop.SelectedInstrument = new DeviceInfo(bench.Vs);
            loop.AmplitudeStartingValueInSourceModeUnits = -0.5;
            loop.AmplitudeEndingValueInSourceModeUnits = 12;
            loop.LoopSpacing = SourceSweepSpacing.Logarithmic;
            // Each end breaks the sign rule on its own and the pair breaks it together, so one
            // sign problem gives three messages; the range error for 12 V comes first.
            Assert.Equal(new[]
            {
                "Amplitude ending value must be in the range of ±10.0 V",
                "With logarithmic spacing the amplitude starting value must have the same sign as the other end of the sweep.",
                "With logarithmic spacing the amplitude ending value must have the same sign as the other end of the sweep.",
                "Logarithmic spacing needs starting and ending values of the same sign.",
            }, Errors(loop));

            // Only the zero start is named; an end of 5 passes every rule.
            loop.AmplitudeStartingValueInSourceModeUnits = 0;
            loop.AmplitudeEndingValueInSourceModeUnits = 5;
            Assert.Equal(new[] { "With logarithmic spacing the amplitude starting value cannot be zero.", "Logarithmic spacing cannot start or end at zero." }, Errors(loop));

            loop.LoopSpacing = SourceSweepSpacing.InverseParameter;
            // 100001 points is past the limit, and the zero start also fails the greater-than-zero
            // rule of inverse parameter spacing.
            loop.LoopNumberOfPoints = 100001;
            Assert.Equal(new[]
            {
                "The number of points is more than the loop allows.",
                "With inverse parameter spacing the amplitude starting value must be greater than zero.",
                "Inverse parameter spacing needs starting and ending values greater than zero.",
            }, Errors(loop));

            // With both ends at 5, the points rule reports the need for exactly 1 point in place
            // of the limit message, even though 100001 is still set.
            loop.AmplitudeStartingValueInSourceModeUnits = 5;
            Assert.Equal(new[] { "The number of points must be 1 when the starting and ending values are equal." }, Errors(loop));

            // The AC shapes on a DC-only source (the M81 current measure's bias source), each refused once.
            loop = new DiscreteElectricalSourceLoopNode { SelectedInstrument = new DeviceInfo(bench.Cm), InstrumentSourceMode = SourceMode.Voltage };
            // Each AC shape is checked on its own, and each gives just the one AC message, because
            // Errors revalidates every time.
            foreach (SourceShape shape in new[] { SourceShape.Sine, SourceShape.Square, SourceShape.Triangle })
            {
                loop.InstrumentSourceShape = shape;
                Assert.Equal(new[] { "The selected instrument does not support AC output." }, Errors(loop));
            }

            // Frequency limits of an AC source, and a cutoff without a limit.
            loop.SelectedInstrument = new DeviceInfo(bench.Vs);
            loop.InstrumentSourceShape = SourceShape.Sine;
            loop.LoopParameter = SourceSweepParameter.Frequency;
            // 2e5 Hz is 200 kHz, past the 100 kHz maximum of the M81 voltage source.
            loop.FrequencyEndingValueInHertz = 2e5;
            // The cutoff is switched on, but its limit is left at its default, which fails the
            // greater-than-zero rule.
            loop.UseAmplitudeMeasureCutoffLimit = true;
            Assert.Equal(new[]
            {
                "Frequency ending value must be greater than or equal to 0.0001 and less than or equal to 100 kHz",
                "The measurement cutoff limit must be greater than zero.",
            }, Errors(loop));
        }

        [Fact]
        public void LoopPointsFollowItsSpacingParameterAndTravel()
        {
            var bench = AddInstruments();
            var loop = new DiscreteElectricalSourceLoopNode { SelectedInstrument = new DeviceInfo(bench.Ls155), InstrumentSourceShape = SourceShape.Sine, LoopNumberOfPoints = 3 };
            // Builds a new script from the loop's current settings each time and returns its one
            // For Each line; Single fails if there are none or several.
            string ForEach()
            {
                return Lines(new ScriptBuilder().Build(loop)).Single(l => l.StartsWith("For Each"));
            }

            // Step size is (end - start) / (points - 1): (0.08 - 0.01) / 2 = 0.035.
            Assert.Equal(0.035, loop.AmplitudeStepSizeInSourceModeUnits.Value, 12);
            Assert.Equal("For Each electricalSourceLoopIndex_1 As Double in Script.LoopByPoints(0.01, 0.08, 3, LoopTravel.OneWay)", ForEach());

            loop.LoopParameter = SourceSweepParameter.Frequency;
            loop.LoopSpacing = SourceSweepSpacing.Logarithmic;
            loop.LoopRoundTrip = true;
            // Computed in the same way on the linear scale even with log spacing: (100 - 10) / 2 =
            // 45 Hz.
            Assert.Equal(45, loop.FrequencyStepSizeInHertz);
            Assert.Equal("For Each electricalSourceLoopIndex_1 As Double in Script.LoopLogSpacing(10, 100, 3, LoopTravel.RoundTrip)", ForEach());

            loop.LoopParameter = SourceSweepParameter.Offset;
            loop.LoopSpacing = SourceSweepSpacing.InverseParameter;
            // The offset runs from 0.01 to 0.02 over 3 points, so (0.02 - 0.01) / 2 = 0.005.
            Assert.Equal(0.005, loop.OffsetStepSizeInSourceModeUnits.Value, 12);
            Assert.Equal("For Each electricalSourceLoopIndex_1 As Double in Script.LoopInverseParameterSpacing(0.01, 0.02, 3, LoopTravel.RoundTrip)", ForEach());
        }

        [Fact]
        public void ResistanceStepSourcesReadsAndComputesWithReversalAndAveraging()
        {
            var bench = AddInstruments();
            // Source reversal with 3 samples reads each current forward and reversed three times,
            // and averaging them gives a summary row per current.
            var step = new ResistanceMeasurementNode { SelectedSource = new DeviceInfo(bench.Ls155), SelectedMeter = new DeviceInfo(bench.Vm), SourceReversal = true, NumberOfSamples = 3, SettleTimeout = 1, MeasurementTimeDelay = 0.5 };
            Assert.Empty(Errors(step));

            var builder = new ScriptBuilder();
            string[] script = Lines(builder.Build(step));
            // Resistance is (V+ - V-) / (2I), e.g. (0.02 - (-0.02)) / (2 × 0.01) = 2 Ω, and NaN
            // when the current is zero. The arrays are sized 0 to 2 for 3 samples, and the raw
            // table starts a new segment after each current.
            AssertInOrder(script,
                "Call InitResistanceMeasurement_1()", "Call DoResistanceMeasurement_1()",
                "Script.ShowTable(resistanceRawData_1)", "Script.ShowTable(resistanceSummaryData_1)",
                "Sub DoResistanceMeasurement_1()", "Source1.OutputEnabled = True", "VM1.SettleTimeout = 1", "Source1.SourceMode = SourceMode.Current",
                "For Each current In Script.LoopByPoints(0.01, 0.08, 5, LoopTravel.OneWay)", "Dim voltagesRev(2) As Double",
                "For measureIndex As Integer = 0 to 2",
                "Source1.CurrentAmplitude = current", "While(VM1.IsSettling)", "End While", "Script.Pause(0.5 * 1000)", "voltage = VM1.Read(0)",
                "Source1.CurrentAmplitude = -current", "While(VM1.IsSettling)", "Script.Pause(0.5 * 1000)", "voltageRev = VM1.Read(0)",
                "If current <> 0 Then", "resistance = (voltage - voltageRev) / (2 * current)", "Else", "resistance = Double.NaN", "End If",
                "voltagesRev(measureIndex) = voltageRev", "resistanceRawData_1.AddRow(current, -current, voltage, voltageRev, resistance)", "Next",
                "voltageRev = Script.Calculator.Mean(voltagesRev)", "resistanceStdErr = Script.Calculator.StandardError(resistances)",
                "resistanceSummaryData_1.AddRow(current, -current, voltage, voltageStdErr, voltageRev, voltageRevStdErr, resistance, resistanceStdErr)",
                "resistanceRawData_1.IncrementSegment()", "Next", "End Sub");
            // The raw table gets one row per sample; the summary table, as
            // MeasurementResultsMetadata[1], holds the means and standard errors.
            Assert.Equal(new[] { "Source I+", "Source I-", "Measured V+", "Measured V-", "Resistance" }, builder.MeasurementResultsMetadata[0].Columns.Select(c => c.Name));
            Assert.Equal(new[] { "Source I+", "Source I-", "Mean Measured V+", "V+ StdErr", "Mean Measured V-", "V- StdErr", "Mean Resistance", "Resistance StdErr" },
                builder.MeasurementResultsMetadata[1].Columns.Select(c => c.Name));

            step.SettleTimeout = 6001;
            step.NumberOfSamples = 1;
            // Sourcing voltage means the meter must read current, and VM1 measures voltage;
            // averaging is still on, so 1 sample is refused.
            step.SourceMode = SourceMode.Voltage;
            Assert.Equal(new[] { "The selected meter cannot measure current.", "Settle timeout must be between 0 and 6000 seconds.", "The number of samples must be greater than 1 when averaging." }, Errors(step));
        }

        [Fact]
        public void ResistanceValidatorRules()
        {
            var bench = AddInstruments();
            // The M81 voltage source can't source the current the step asks for by default, and a
            // start of -0.01 has a different sign from the ending value.
            var step = new ResistanceMeasurementNode { SelectedSource = new DeviceInfo(bench.Vs), SelectedMeter = new DeviceInfo(bench.Vm), LoopSpacing = SourceSweepSpacing.Logarithmic, AmplitudeStartingValueInSourceModeUnits = -0.01 };
            Assert.Equal(new[]
            {
                "The selected instrument cannot source current.",
                "With logarithmic spacing the amplitude starting value must have the same sign as the other end of the sweep.",
                "With logarithmic spacing the amplitude ending value must have the same sign as the other end of the sweep.",
                "Logarithmic spacing needs starting and ending values of the same sign.",
            }, Errors(step));

            step.SourceMode = SourceMode.Voltage;
            step.SelectedMeter = new DeviceInfo(bench.Cm);
            step.AmplitudeEndingValueInSourceModeUnits = 0;
            // 1001 points is already more than this step allows, and an ending value of 0 gives
            // the two zero messages of log spacing.
            step.LoopNumberOfPoints = 1001;
            Assert.Equal(new[] { "The number of points is more than the loop allows.", "With logarithmic spacing the amplitude ending value cannot be zero.", "Logarithmic spacing cannot start or end at zero." }, Errors(step));

            step.LoopSpacing = SourceSweepSpacing.InverseParameter;
            // One point is refused when the ends differ (-0.01 and 0); both ends then fail the
            // greater-than-zero rule of inverse parameter spacing.
            step.LoopNumberOfPoints = 1;
            Assert.Equal(new[]
            {
                "The number of points must be at least 2 when the starting and ending values differ.",
                "With inverse parameter spacing the amplitude starting value must be greater than zero.",
                "With inverse parameter spacing the amplitude ending value must be greater than zero.",
            }, Errors(step));

            // Without an ending value, the required-value message replaces the ending-value
            // spacing message, and the missing meter is reported first.
            step.AmplitudeEndingValueInSourceModeUnits = null;
            step.SelectedMeter = null;
            Assert.Equal(new[] { "No instrument is selected.", "Ending value is required.", "With inverse parameter spacing the amplitude starting value must be greater than zero." }, Errors(step));
        }

        [Fact]
        public void GoToSourceValueSetsWhatIsChosenAndLeavesOutWhatTheSourceCantDo()
        {
            var bench = AddInstruments();
            var step = new GoToElectricalSourceValueNode
            {
                SelectedInstrument = new DeviceInfo(bench.Ls155), OutputState = true, InstrumentSourceMode = SourceMode.Current, InstrumentSourceShape = SourceShape.Sine,
                InstrumentAcValueMode = AcValueMode.Rms, AmplitudeValueInSourceModeUnits = 0.002, OffsetValueInSourceModeUnits = 0.0005, FrequencyValueInHertz = 250,
            };
            Assert.Empty(Errors(step));

            // The output is switched off before anything is set and switched on last, as
            // OutputState asks. Amplitude and offset are chosen by the source's mode when the
            // script runs.
            Assert.Equal(new[]
            {
                "Sub GoToElectricalSourceValue_1",
                "Source1.OutputEnabled = False", "Source1.SourceMode = SourceMode.Current", "Source1.Shape = SourceShape.Sine", "Source1.AcValueMode = AcValueMode.Rms",
                "If Source1.SourceMode = SourceMode.Current Then", "Source1.CurrentAmplitude = 0.002", "Source1.CurrentDcOffset = 0.0005",
                "Else", "Source1.VoltageAmplitude = 0.002", "Source1.VoltageDcOffset = 0.0005", "End If",
                "Source1.Frequency = 250", "Source1.OutputEnabled = True", "End Sub",
            }, Lines(new ScriptBuilder().Build(step)).SkipWhile(l => !l.StartsWith("Sub Go")));

            // The M81 current measure's bias source gives a DC voltage only.
            step.SelectedInstrument = new DeviceInfo(bench.Cm);
            // For the bias source, only the amplitude is written, as a voltage; mode, shape, AC
            // value mode, offset and frequency are all left out.
            Assert.Equal(new[] { "Sub GoToElectricalSourceValue_1", "CM1.OutputEnabled = False", "CM1.VoltageAmplitude = 0.002", "CM1.OutputEnabled = True", "End Sub" },
                Lines(new ScriptBuilder().Build(step)).SkipWhile(l => !l.StartsWith("Sub Go")));

            step.SelectedInstrument = null;
            Assert.Equal(new[] { "No instrument is selected." }, Errors(step));
        }

        [Fact]
        public void SequenceOfEachStepSavesAndLoadsAndItsStepsCopy()
        {
            var bench = AddInstruments();
            var loop = new DiscreteElectricalSourceLoopNode { SelectedInstrument = new DeviceInfo(bench.Ls155), LoopName = "Bias", LoopSpacing = SourceSweepSpacing.Logarithmic };
            // A resistance step inside the loop checks that a child's settings also survive saving
            // and loading.
            loop.Children.Add(new ResistanceMeasurementNode { SelectedSource = new DeviceInfo(bench.Vs), SelectedMeter = new DeviceInfo(bench.Cm), SourceMode = SourceMode.Voltage, AverageSamples = false });
            var goTo = new GoToElectricalSourceValueNode { SelectedInstrument = new DeviceInfo(bench.Ls155), OutputState = false, AmplitudeValueInSourceModeUnits = 1.5 };
            var sequence = new ProfileSequence { Name = "Electrical" };
            sequence.Nodes.AddRange(new Node[] { loop, LoadDcStep(bench.Vm), goTo });

            // The sequence goes through saving and loading, and the loaded nodes are compared with
            // the originals.
            var loaded = TestHost.SaveAndLoad(sequence);

            Assert.Equal(sequence.Nodes.Count, loaded.Nodes.Count);
            // Equals compares the saved settings of two steps; each failure names the step.
            Assert.All(sequence.Nodes.Zip(loaded.Nodes), pair => Assert.True(pair.First.Equals(pair.Second), pair.First.Name));
            Assert.True(loop.Children[0].Equals(loaded.Nodes[0].Children[0]));

            // The loaded steps are linked to the host's devices of the names they hold.
            Assert.All(loaded.Nodes.Append(loaded.Nodes[0].Children[0]), step => Assert.DoesNotContain("The selected instrument is not present.", Errors(step)));

            // In a host without those devices, a loaded step says its instrument is not present.
            TestHost.Start();
            // Nodes[1] of SavedSequence is the source loop naming Source1, which this host does
            // not have.
            Assert.Contains("The selected instrument is not present.", Errors(LoadSavedSequence().Nodes[1]));

            var copy = loop.Copy();
            Assert.True(loop.Equals(copy));
            // Changing the copy leaves the original unequal to it, so the copy does not share that
            // setting, and Equals compares LoopNumberOfPoints.
            copy.LoopNumberOfPoints = 6;
            Assert.False(loop.Equals(copy));
            var goToCopy = goTo.Copy();
            Assert.True(goTo.Equals(goToCopy));
            // The same check for OutputState on the go-to step's copy.
            goToCopy.OutputState = true;
            Assert.False(goTo.Equals(goToCopy));
        }
    }
}
