/*
 * Exercises each M81 palette step end to end against a TestHost that holds two M81 hosts and one
 * driver per module kind. A step is either created as its palette entry would create it or loaded
 * from a saved sequence in Data/. It is then validated, built into a script by ScriptBuilder and
 * compared line by line with the expected Sub. AssertScriptable checks that every device member
 * the script touches is [Scriptable], and the result metadata columns are compared as well. Each
 * test then spoils one setting and expects a specific message; further tests cover save/load and
 * copy round trips, culture, the module validators and coordinated timing arithmetic.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Resources;
using PrisaDex.MCSPlatform.Sequence.Enums;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementSteps;
using PrisaDex.MeasurementSteps.Enums;
using PrisaDex.MeasurementSteps.Models;
using PrisaDex.Measures;
using PrisaDex.MLInfrastructure;
using PrisaDex.Sources;
using Xunit;

namespace PrisaDex.Tests
{
    /// <summary>
    /// The M81 palette's steps. The steps built on M81MeasurementNodeBase and the signal analysis step name WPF in their
    /// constructor, so they are taken from saved sequences (Data/) as the host loads them: without their constructor.
    /// </summary>
    public class M81StepTests
    {
        /// <summary>
        /// Holds the drivers Start adds so tests can select them as instruments. M81A hosts the six
        /// module drivers, while the SMU sits alone on M81B, which lets tests provoke the errors
        /// about a module attached to a different host M81.
        /// </summary>
        private sealed class Devices
        {
            public M81SourceMeasureSystemDriver M81A, M81B;
            public M81VoltageSourceDriver Vs;
            public M81BcsBalancedCurrentSourceDriver Bcs;
            public M81BncAdapterVoltageSourceDriver BncSource;
            public M81VoltageMeasureDriver Vm;
            public M81CurrentMeasureDriver Cm;
            public M81BncAdapterVoltageMeasureDriver BncMeasure;
            public M81SourceMeasureUnitDriver Smu;
        }

        /// <summary>The host with an M81 holding a module on each channel, and a second M81 holding an SMU.</summary>
        private static Devices Start()
        {
            // Steps loaded on a host without these devices report Instrument_NotPresent, as the
            // end of EveryStepSavesLoadsAndCopies shows, so every test that loads a saved sequence
            // calls Start first.
            var host = TestHost.Start();
            // The channel passed to OnChannel decides the channel numbers the scripts use: VS1 on
            // Source 1 yields ResistanceSource = SourceChannel.S1, and BCS1 on Source 2 yields
            // AddSourceItem(M81Sources.Amplitude, 2).
            return new Devices
            {
                M81A = host.AddDevice<M81SourceMeasureSystemDriver>("M81", "M81A"),
                M81B = host.AddDevice<M81SourceMeasureSystemDriver>("M81", "M81B"),
                Vs = host.AddDevice<M81VoltageSourceDriver>("M81Vs", "VS1", TestHost.OnChannel("M81A", "Source 1")),
                Bcs = host.AddDevice<M81BcsBalancedCurrentSourceDriver>("M81Bcs", "BCS1", TestHost.OnChannel("M81A", "Source 2")),
                BncSource = host.AddDevice<M81BncAdapterVoltageSourceDriver>("M81BncSource", "BNCS1", TestHost.OnChannel("M81A", "Source 3")),
                Vm = host.AddDevice<M81VoltageMeasureDriver>("M81Vm", "VM1", TestHost.OnChannel("M81A", "Measure 1")),
                Cm = host.AddDevice<M81CurrentMeasureDriver>("M81Cm", "CM1", TestHost.OnChannel("M81A", "Measure 2")),
                BncMeasure = host.AddDevice<M81BncAdapterVoltageMeasureDriver>("M81BncMeasure", "BNCM1", TestHost.OnChannel("M81A", "Measure 3")),
                Smu = host.AddDevice<M81SourceMeasureUnitDriver>("M81Smu", "SMU1", TestHost.OnChannel("M81B", "Source 1")),
            };
        }

        /// <summary>A step as its palette entry creates it (the entries M81SourceMeasureSystemModule registers).</summary>
        private static T Create<T>()
            where T : Node
            => (T)new StepNodeInfo(typeof(T), NodeCategory.Configuration, typeof(T).Name, null).CreateNode();

        /// <summary>A saved sequence of the steps whose constructor names WPF, as the host loads it.</summary>
        private static ProfileSequence LoadSaved(string fileName = "M81Steps.xml")
        {
            // The path is resolved against the test output directory, so the Data files must be
            // present there at run time; the using declaration closes the stream after Load
            // returns.
            using var file = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Data", fileName));
            return ProfileSequence.Load(file);
        }

        /// <summary>
        /// The signal analysis file must hold exactly one node, because Single throws for none or
        /// several.
        /// </summary>
        private static M81SignalAnalysisNode LoadSignalAnalysis() => (M81SignalAnalysisNode)LoadSaved("M81SignalAnalysis.xml").Nodes.Single();

        /// <summary>
        /// Picks the one stream node saved in the requested mode; Single fails the test if
        /// M81Steps.xml holds none or more than one in that mode.
        /// </summary>
        private static M81StreamMeasurementNode LoadStream(SweepStreamStepMode mode)
            => LoadSaved().Nodes.OfType<M81StreamMeasurementNode>().Single(n => n.SweepStreamStepMode == mode);

        private static string[] Messages(Node node)
        {
            // Validation runs first, so the messages reflect the node's current settings and not
            // an earlier validation; the messages keep their reported order, which the Equal
            // asserts rely on.
            node.ValidateModel();
            return node.GetAllErrors().Select(e => e.ErrorMessage).ToArray();
        }

        /// <summary>The trimmed lines of the script's Sub or Function of that name.</summary>
        private static string[] Sub(string script, string name)
        {
            // Trim also strips a trailing '\r', so the comparison holds whatever line ending the
            // builder writes, and blank lines are dropped so the expected arrays list only code
            // lines.
            string[] lines = script.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            // The \b stops a name from matching a longer one, so DoM81SweepStream_1 would not
            // match DoM81SweepStream_10. A missing name gives -1, and the next FindIndex then
            // throws ArgumentOutOfRangeException.
            int start = Array.FindIndex(lines, l => Regex.IsMatch(l, $@"^(Sub|Function) {name}\b"));
            // The search starts at the header, so the first End Sub or End Function after it
            // closes the slice.
            int end = Array.FindIndex(lines, start, l => l == "End Sub" || l == "End Function");
            // For a header at index 4 and an end at index 9, Take(9 - 4 + 1) returns six lines,
            // with both the header and the end line included.
            return lines.Skip(start).Take(end - start + 1).ToArray();
        }

        /// <summary>Every member Name.Member the script names on one of the devices exists on that driver's type and is [Scriptable].</summary>
        private static void AssertScriptable(string script, params DriverBase[] devices)
        {
            foreach (DriverBase device in devices)
            {
                // Finds each Name.Member use in the script. The lookbehind rejects a match
                // preceded by a word character or a dot, so "XVM1.Range" or "M81A.VM1.Range" does
                // not count as a use of VM1. The name is escaped, so regex characters in it are
                // matched literally.
                foreach (Match use in Regex.Matches(script, $@"(?<![\w.]){Regex.Escape(device.Name)}\.(\w+)"))
                {
                    // Only public instance members are searched, so a member the script names but
                    // the driver type lacks yields an empty array and fails the assert below.
                    MemberInfo[] members = device.GetType().GetMember(use.Groups[1].Value, BindingFlags.Public | BindingFlags.Instance);
                    // Passes when any member of that name, such as one overload, carries
                    // [Scriptable], including an attribute inherited from a base declaration.
                    Assert.True(members.Any(m => Attribute.IsDefined(m, typeof(ScriptableAttribute), true)), $"{device.GetType().Name}.{use.Groups[1].Value} is not a [Scriptable] member");
                }
            }
        }

        /// <summary>
        /// Shared flow for the seven configuration steps. A fresh step must report only
        /// Instrument_NotSelected. After selecting the device and running configure, it must be
        /// valid, and its Sub must be exactly the header, the body lines in order and End Sub.
        /// After spoil, both the step and a copy of it must report the given message.
        /// </summary>
        private static void AssertConfigurationStep<T>(DriverBase device, Action<T> configure, string sub, string[] body, Action<T> spoil, string message)
            where T : M81ConfigurationNodeBase
        {
            var node = Create<T>();
            // Equal on an array means the fresh step must report this error and no other.
            Assert.Equal(new[] { McsPlatformResources.Instrument_NotSelected }, Messages(node));

            node.SelectedInstrument = new DeviceInfo(device);
            configure(node);
            Assert.Empty(Messages(node));
            string script = new ScriptBuilder().Build(node);
            // The body follows the builder's fixed order, not the order in which configure sets
            // values: the BncMeasure test sets LockInTimeConstant first but expects the
            // AutoRangeEnabled line first.
            Assert.Equal(new[] { $"Sub {sub}()" }.Concat(body).Append("End Sub"), Sub(script, sub));
            AssertScriptable(script, device);

            spoil(node);
            Assert.Contains(message, Messages(node));
            // The copy is taken after spoiling, so it must carry the bad value. Its child models
            // are validated before its messages are read, just as spoil validated Settings on the
            // original.
            Node copy = node.CopyNode();
            copy.ChildModels.ToList().ForEach(c => c.ValidateModel());
            Assert.Contains(message, Messages(copy));
        }

        [Fact]
        public void VsConfigurationStep() => AssertConfigurationStep<M81VsConfigurationNode>(
            Start().Vs,
            n =>
            {
                n.Settings.ApplyShape = true;
                n.Settings.Shape = SourceShape.Sine;
                n.Settings.ApplyFrequency = true;
                n.Settings.Frequency = 250;
                n.Settings.ApplyDcVoltageRange = true;
                n.Settings.AutoRangeEnabled = false;
                // With ApplyDcVoltageRange set and AutoRangeEnabled false, the body has only the
                // fixed range line and no AutoRangeEnabled line.
                n.Settings.DcVoltageRange = 10;
                n.Settings.ApplyAmplitude = true;
                n.Settings.Amplitude = 2;
                n.Settings.ApplyOutputEnabled = true;
                n.Settings.OutputEnabled = true;
                // Duty is set without an Apply flag, so the expected body has no line for it.
                n.Settings.Duty = 0.3;
            },
            "ConfigureM81Vs_1",
            new[] { "VS1.Shape = SourceShape.Sine", "VS1.Frequency = 250", "VS1.DcVoltageRange = 10", "VS1.VoltageAmplitude = 2", "VS1.OutputEnabled = True" },
            n =>
            {
                // An amplitude of 12 V alone exceeds the 10 V limit on amplitude plus DC offset.
                n.Settings.Amplitude = 12;
                n.Settings.ValidateModel();
            },
            "Combined voltage amplitude and DC offset cannot exceed 10 V.");

        [Fact]
        public void BcsConfigurationStep() => AssertConfigurationStep<M81BcsConfigurationNode>(
            Start().Bcs,
            n =>
            {
                n.Settings.ApplyCurrentRange = true;
                n.Settings.AutoRangeEnabled = false;
                n.Settings.CurrentRange = 0.01;
                n.Settings.ApplyCoupling = true;
                // CouplingAuto = False is written as its own line, just before the Coupling value.
                n.Settings.CouplingAuto = false;
                n.Settings.Coupling = CouplingType.Dc;
                n.Settings.ApplyCmfSource = true;
                n.Settings.CmfState = true;
                n.Settings.CmfSource = CmfSources.Internal;
                n.Settings.ApplyAmplitude = true;
                n.Settings.Amplitude = 0.001;
                // GuardsEnabled is set without an Apply flag and gets no line.
                n.Settings.GuardsEnabled = true;
            },
            "ConfigureM81Bcs_1",
            new[] { "BCS1.CurrentRange = 0.01", "BCS1.CouplingAuto = False", "BCS1.Coupling = CouplingType.Dc", "BCS1.CmfEnabled = True", "BCS1.CmfSource = CmfSources.Internal", "BCS1.CurrentAmplitude = 0.001" },
            n =>
            {
                // 0.2 A is 200 mA, which is over the 100 mA limit on peak amplitude plus offset.
                n.Settings.Amplitude = 0.2;
                n.Settings.ValidateModel();
            },
            "Combined peak current amplitude and DC offset must be <= 100 mA");

        [Fact]
        public void BncSourceConfigurationStep() => AssertConfigurationStep<M81BncSourceConfigurationNode>(
            Start().BncSource,
            n =>
            {
                n.Settings.ApplyAcValueMode = true;
                n.Settings.AcValueMode = AcValueMode.Rms;
                n.Settings.ApplySyncEnabled = true;
                n.Settings.SyncEnabled = true;
                n.Settings.ApplySyncSource = true;
                n.Settings.SyncSource = SourceChannel.S1;
                n.Settings.ApplyDcOffset = true;
                // DcOffset appears in the script as VoltageDcOffset, because the script names the
                // driver's members rather than the settings' properties.
                n.Settings.DcOffset = 1.5;
            },
            "ConfigureM81BncSource_1",
            new[] { "BNCS1.AcValueMode = AcValueMode.Rms", "BNCS1.SyncEnabled = True", "BNCS1.SyncSource = SourceChannel.S1", "BNCS1.VoltageDcOffset = 1.5" },
            n =>
            {
                n.Settings.ApplyFrequency = true;
                // 200000 Hz is twice the 100 kHz top of the allowed frequency range.
                n.Settings.Frequency = 200000;
                n.Settings.ValidateModel();
            },
            "Frequency must be in the range 0.1 mHz to 100 kHz");

        [Fact]
        public void VmConfigurationStep() => AssertConfigurationStep<M81VmConfigurationNode>(
            Start().Vm,
            n =>
            {
                n.Settings.ApplyMode = true;
                n.Settings.Mode = MeasureMode.Lia;
                n.Settings.ApplyPreferredDisplayMode = true;
                n.Settings.PreferredDisplayMode = M81MeasureDisplayMode.Rectangular;
                n.Settings.ApplyRange = true;
                n.Settings.AutoRangeEnabled = false;
                n.Settings.Range = 1;
                n.Settings.ApplyReferencePhaseShift = true;
                // UseAutoPhase turns the reference phase shift into a call, VM1.AutoPhase(),
                // instead of an assignment.
                n.Settings.UseAutoPhase = true;
                n.Settings.ApplyCoupling = true;
                n.Settings.Coupling = CouplingType.Ac;
                // ReferenceHarmonic is set without an Apply flag, so the body has no line for it.
                n.Settings.ReferenceHarmonic = 3;
            },
            "ConfigureM81Vm_1",
            new[] { "VM1.MeasureMode = MeasureMode.Lia", "VM1.DisplayMode = M81MeasureDisplayMode.Rectangular", "VM1.Range = 1", "VM1.AutoPhase()", "VM1.Coupling = CouplingType.Ac" },
            n =>
            {
                // configure fixed the range at 1, which is none of Auto, 10 mV or 100 mV, so
                // Lowest Noise optimization rejects it.
                n.Settings.ApplyFilterOptimization = true;
                n.Settings.FilterOptimization = FilterOptimization.Noise;
                n.Settings.ValidateModel();
            },
            "The range must be Auto, 10 mV, or 100 mV when the Filter Optimization is Lowest Noise.");

        [Fact]
        public void CmConfigurationStep() => AssertConfigurationStep<M81CmConfigurationNode>(
            Start().Cm,
            n =>
            {
                n.Settings.ApplyAveragingTime = true;
                n.Settings.AveragingTime = 2;
                n.Settings.ApplyFilterEnabled = true;
                n.Settings.FilterEnabled = true;
                n.Settings.ApplyBiasVoltageAmplitude = true;
                // The bias settings appear in the script as CM1.VoltageAmplitude and
                // CM1.OutputEnabled.
                n.Settings.BiasVoltageAmplitude = 0.25;
                n.Settings.ApplyBiasOutputEnabled = true;
                n.Settings.BiasOutputEnabled = true;
                // ReferenceCycles is not applied here and gets no line.
                n.Settings.ReferenceCycles = 7;
            },
            "ConfigureM81Cm_1",
            new[] { "CM1.AveragingTime = 2", "CM1.FilterEnabled = True", "CM1.VoltageAmplitude = 0.25", "CM1.OutputEnabled = True" },
            n =>
            {
                // 0.001 power line cycles is below the 0.01 floor.
                n.Settings.AveragingTime = 0.001;
                n.Settings.ValidateModel();
            },
            "Averaging Time must be between 0.01 and 6000 power line cycles");

        [Fact]
        public void BncMeasureConfigurationStep() => AssertConfigurationStep<M81BncMeasureConfigurationNode>(
            Start().BncMeasure,
            n =>
            {
                n.Settings.ApplyLockInTimeConstant = true;
                n.Settings.LockInTimeConstant = 0.3;
                n.Settings.ApplyReferenceCycles = true;
                n.Settings.ReferenceCycles = 5;
                n.Settings.ApplyReadTimeoutInSeconds = true;
                n.Settings.ReadTimeoutInSeconds = 2.5;
                n.Settings.ApplyRange = true;
                // With auto range applied, the body writes AutoRangeEnabled = True and no range
                // value, and this line comes first even though it is set last.
                n.Settings.AutoRangeEnabled = true;
                // AveragingTime has no Apply flag set, so no line is written for it.
                n.Settings.AveragingTime = 4;
            },
            "ConfigureM81BncMeasure_1",
            new[] { "BNCM1.AutoRangeEnabled = True", "BNCM1.LockInTimeConstant = 0.3", "BNCM1.ReferenceCycles = 5", "BNCM1.ReadTimeoutInSeconds = 2.5" },
            n =>
            {
                // 20000 s is twice the 10,000 s maximum.
                n.Settings.LockInTimeConstant = 20000;
                n.Settings.ValidateModel();
            },
            "Lock-In Time Constant must be between 0.0001 s and 10,000.0 s");

        [Fact]
        public void SmuConfigurationStep() => AssertConfigurationStep<M81SourceMeasureUnitConfigurationNode>(
            Start().Smu,
            n =>
            {
                n.Settings.ApplyProtectionLimitHigh = true;
                n.Settings.ProtectionLimitHigh = 0.01;
                n.Settings.ApplyVoltageSourceRange = true;
                n.Settings.AutoRangeEnabled = false;
                n.Settings.VoltageSourceRange = 1;
                n.Settings.ApplyAmplitude = true;
                n.Settings.Amplitude = 0.5;
                n.Settings.ApplyVoltageSense = true;
                n.Settings.VoltageSense = VoltageSenseMode.Remote;
                // MeasureFunction is written without any Apply flag set in this test. SourceMode =
                // Voltage also leads the body, although configure never sets it.
                n.Settings.MeasureFunction = MeasureFunction.Current;
                n.Settings.ApplyCurrentMeasureRange = true;
                n.Settings.CurrentMeasureAutoRangeEnabled = false;
                n.Settings.CurrentMeasureRange = 0.001;
                // The averaging time is held in GeneralMeasureSettings but is written as
                // SMU1.AveragingTime, between the measure function and the current range.
                n.Settings.GeneralMeasureSettings.ApplyAveragingTime = true;
                n.Settings.GeneralMeasureSettings.AveragingTime = 4;
                n.Settings.ApplyOutputEnabled = true;
                n.Settings.OutputEnabled = true;
            },
            "ConfigureM81Smu_1",
            new[]
            {
                "SMU1.SourceMode = SourceMode.Voltage", "SMU1.CurrentProtectionLimitHigh = 0.01", "SMU1.VoltageSourceRange = 1", "SMU1.VoltageAmplitude = 0.5", "SMU1.VoltageSense = VoltageSenseMode.Remote",
                "SMU1.MeasureFunction = MeasureFunction.Current", "SMU1.AveragingTime = 4", "SMU1.CurrentMeasureRange = 0.001", "SMU1.OutputEnabled = True",
            },
            n =>
            {
                n.Settings.ApplyVoltageProtectionLimitLow = true;
                // -20 V lies outside the -10 V to 10 V range for the low voltage protection limit.
                n.Settings.VoltageProtectionLimitLow = -20;
                n.Settings.ValidateModel();
            },
            "'Voltage protection level low' must be in the range of -10 V to 10 V");

        /// <summary>
        /// The three stream entries as M81SourceMeasureSystemModule writes them. The step's constructor names WPF, so the
        /// entry's node parameters are handed, as the palette hands them, to a step loaded in another mode.
        /// </summary>
        [Fact]
        public void StreamPaletteEntriesSetTheStepMode()
        {
            // One node loaded in SourceSweep mode is reused. SourceSweep is visited last, so the
            // first two assignments must really move the node away from its loaded mode.
            var node = LoadStream(SweepStreamStepMode.SourceSweep);
            foreach (var mode in new[] { SweepStreamStepMode.MeasurementStream, SweepStreamStepMode.SweptMeasurementStream, SweepStreamStepMode.SourceSweep })
            {
                // The mode is the entry's only node parameter, and its description becomes the
                // entry's name.
                var entry = new StepNodeInfo(typeof(M81StreamMeasurementNode), new object[] { mode }, NodeCategory.MeasuringAndSourcing, mode.GetDescription(), null, "Electrical", "M81");
                // Assigning NodeParameters alone switches SweepStreamStepMode; no new node is
                // created.
                node.NodeParameters = entry.NodeParameters;
                Assert.Equal(mode, node.SweepStreamStepMode);
            }
        }

        [Fact]
        public void MeasurementStreamStep()
        {
            var d = Start();
            var node = LoadStream(SweepStreamStepMode.MeasurementStream);
            // MeasureModules[1] is VM1 on Measure 1, as the error message below shows, so index 2
            // is the Measure 2 slot, which here gets CM1 in LIA mode with a 1 mA range.
            node.MeasureModules[2].SelectedMeasureDevice = new DeviceInfo(d.Cm);
            node.MeasureModules[2].MeasureFunction = MeasureFunction.Current;
            node.MeasureModules[2].CurrentRange = 0.001;
            node.MeasureModules[2].MeasureMode = MeasureMode.Lia;
            // Fetching M2's DC reading adds the second AddMeasureItem line and the second result
            // column, "M2 DC".
            node.FetchItems.Add(new M81SynchronousMeasurementParameter("MDC", "M2"));
            Assert.Empty(Messages(node));

            var builder = new ScriptBuilder();
            string script = builder.Build(node);
            // Each measure module is configured before the stream is built. The stream items,
            // CreateStream, StartStream and the ReadStream loop then follow in that order.
            Assert.Equal(
                new[]
                {
                    "Sub DoM81SweepStream_1()", "Script.UpdateStatusBar($\" Performing M81 measurement stream.\")",
                    "VM1.MeasureFunction = MeasureFunction.Voltage", "VM1.MeasureMode = MeasureMode.Dc", "VM1.AutoRangeEnabled = False", "VM1.Range = 1", "VM1.AveragingTime = 2",
                    "CM1.MeasureFunction = MeasureFunction.Current", "CM1.MeasureMode = MeasureMode.Lia", "CM1.AutoRangeEnabled = False", "CM1.Range = 0.001", "CM1.AveragingTime = 1",
                    "M81A.ClearStreamItems", "M81A.AddMeasureItem(M81Measures.DC, 1)", "M81A.AddMeasureItem(M81Measures.DC, 2)",
                    "M81A.CreateStream(50, m81StreamResults_1)", "M81A.StartStream(100)", "While(M81A.ReadStream)", "End While", "End Sub",
                },
                Sub(script, "DoM81SweepStream_1"));
            AssertScriptable(script, d.M81A, d.Vm, d.Cm);
            // One column per measure item, with headers naming the channel and the item.
            Assert.Equal(new[] { "M1 DC", "M2 DC" }, builder.MeasurementResultsMetadata.Single().Columns.Select(c => c.Header));

            // 0.001 NPLC is below the 0.01 to 600 range; the message is prefixed with the device
            // name.
            node.MeasureModules[1].AveragingTimeInNplc = 0.001;
            Assert.Contains("VM1: Averaging time per sample must be between 0.01 and 600 NPLCs.", Messages(node));
            node.SelectedInstrument = null;
            Assert.Contains(McsPlatformResources.Instrument_NotSelected, Messages(node));
        }

        [Fact]
        public void SourceSweepStep()
        {
            var d = Start();
            var node = LoadStream(SweepStreamStepMode.SourceSweep);
            // The saved node is valid as loaded, with VS1 already selected in it.
            Assert.Empty(Messages(node));

            var builder = new ScriptBuilder();
            string script = builder.Build(node);
            // A source sweep starts with M81A.SweepReset and writes each of VS1's sweep
            // parameters. After SweepInitiate it waits while VS1.SweepActive.
            Assert.Equal(
                new[]
                {
                    "Sub DoM81SweepStream_1()", "Script.UpdateStatusBar($\" Performing M81 source sweep.\")", "M81A.SweepReset",
                    "VS1.SourceMode = SourceMode.Voltage", "VS1.Shape = SourceShape.Dc", "VS1.AutoRangeEnabled = True", "VS1.AmplitudeSweepMode = AmplitudeSweepMode.Linear",
                    "VS1.SweepStart = 0.5", "VS1.SweepEnd = 5", "VS1.SweepPoints = 10", "VS1.SweepSpacing = SourceSweepSpacing.Linear", "VS1.SweepRoundTrip = False",
                    "VS1.InitialDelay = 0.1", "VS1.SweepDwell = 0.2", "VS1.OutputEnabled = True",
                    "M81A.SweepInitiate", "While(VS1.SweepActive)", "End While", "End Sub",
                },
                Sub(script, "DoM81SweepStream_1"));
            AssertScriptable(script, d.M81A, d.Vs);
            // A plain source sweep records no results, so the builder emits no metadata table.
            Assert.Empty(builder.MeasurementResultsMetadata);

            // SourceModules[1] is VS1, as the message prefix shows. A start of -0.5 against the
            // positive end of 5 makes log spacing impossible.
            node.SourceModules[1].SweepSpacing = SourceSweepSpacing.Logarithmic;
            node.SourceModules[1].VoltageSweepStart = -0.5;
            Assert.Contains("VS1: The starting X value must have the same sign as the ending X value to used a log (1/parameter) X spacing.", Messages(node));
            node.SelectedInstrument = null;
            Assert.Contains(McsPlatformResources.Instrument_NotSelected, Messages(node));
        }

        [Fact]
        public void SweptMeasurementStreamStep()
        {
            var d = Start();
            var node = LoadStream(SweepStreamStepMode.SweptMeasurementStream);
            Assert.Empty(Messages(node));

            var builder = new ScriptBuilder();
            string script = builder.Build(node);
            // Like a source sweep, but BCS1 also gets UserBlankingDelay and VM1 is configured. The
            // stream is armed with SweepInitiateOnStream = True before StartStream, and no
            // separate SweepInitiate line appears.
            Assert.Equal(
                new[]
                {
                    "Sub DoM81SweepStream_1()", "Script.UpdateStatusBar($\" Performing M81 DC swept measurement stream.\")", "M81A.SweepReset",
                    "BCS1.SourceMode = SourceMode.Current", "BCS1.Shape = SourceShape.Dc", "BCS1.AutoRangeEnabled = True", "BCS1.AmplitudeSweepMode = AmplitudeSweepMode.Linear",
                    "BCS1.SweepStart = 0.001", "BCS1.SweepEnd = 0.01", "BCS1.SweepPoints = 5", "BCS1.SweepSpacing = SourceSweepSpacing.Linear", "BCS1.SweepRoundTrip = False",
                    "BCS1.InitialDelay = 0.1", "BCS1.UserBlankingDelay = 0.1", "BCS1.SweepDwell = 0.2", "BCS1.OutputEnabled = True",
                    "VM1.MeasureFunction = MeasureFunction.Voltage", "VM1.MeasureMode = MeasureMode.Dc", "VM1.AutoRangeEnabled = True", "VM1.AveragingTime = 6",
                    "M81A.ClearStreamItems", "M81A.AddSourceItem(M81Sources.Amplitude, 2)", "M81A.AddMeasureItem(M81Measures.DC, 1)",
                    "M81A.CreateStream(10, m81StreamResults_1)", "M81A.SweepInitiateOnStream = True", "M81A.StartStream(10)", "While(M81A.ReadStream)", "End While", "End Sub",
                },
                Sub(script, "DoM81SweepStream_1"));
            AssertScriptable(script, d.M81A, d.Bcs, d.Vm);
            // Columns are compared by Name here. The source item gives "S2 Amplitude", since BCS1
            // is on Source 2, and it comes before "M1 DC" in the order the items were added.
            Assert.Equal(new[] { "S2 Amplitude", "M1 DC" }, builder.MeasurementResultsMetadata.Single().Columns.Select(c => c.Name));

            // With dwell time as the independent parameter, 0.0001 s (100 μs) falls below the 200
            // μs minimum.
            node.CoordinatedTimingIndependentParameter = CoordinatedTimingIndependentParameter.DwellTime;
            node.CoordinatedTimingSourceDwellTimeInSeconds = 0.0001;
            Assert.Contains("The coordinated timing dwell time must be greater than or equal to 200 μs.", Messages(node));
            node.SelectedInstrument = null;
            Assert.Contains(McsPlatformResources.Instrument_NotSelected, Messages(node));
        }

        [Fact]
        public void SynchronousMeasurementStep()
        {
            var d = Start();
            var node = LoadSaved().Nodes.OfType<M81SynchronousMeasurementNode>().Single();
            Assert.Empty(Messages(node));

            var builder = new ScriptBuilder();
            string script = builder.Build(node);
            // The step waits while VM1.IsSettling, then reads one row with MultipleRead and
            // appends it to its results table.
            Assert.Equal(
                new[]
                {
                    "Sub DoM81Synchronized_1()", "Dim syncData() As Object", "VM1.SettleTimeout = 2", "M81A.ClearStreamItems", "M81A.AddSourceItem(M81Sources.Amplitude, 1)",
                    "M81A.AddMeasureItem(M81Measures.DC, 1)", "While VM1.IsSettling", "End While", "syncData = M81A.MultipleRead()", "m81SynchronizedResults_1.AddRow(syncData)", "End Sub",
                },
                Sub(script, "DoM81Synchronized_1"));
            AssertScriptable(script, d.M81A, d.Vm);
            // Header, not Name, is compared here; this saved step's second header is "Sample
            // voltage" rather than a channel-and-item label.
            Assert.Equal(new[] { "S1 Amplitude", "Sample voltage" }, builder.MeasurementResultsMetadata.Single().Columns.Select(c => c.Header));

            // The first fetch item reads source channel S1, and changing its mnemonic to MDC asks
            // that source channel for a data source it does not support.
            node.FetchItems[0].Mnemonic = "MDC";
            Assert.Contains("Source channel \"S1\" does not support the selected data source \"DC\"", Messages(node));
            node.SelectedInstrument = null;
            Assert.Contains(McsPlatformResources.Instrument_NotSelected, Messages(node));
        }

        [Fact]
        public void SignalAnalysisStep()
        {
            var d = Start();
            var node = LoadSignalAnalysis();
            // The saved step is pointed at VM1 with voltage units. Custom signal processing with
            // smoothing off is the setup under which the run Sub must contain no
            // MovingWindowAverage.
            node.SelectedInstrument = new DeviceInfo(d.Vm);
            node.MeasureFunction = MeasureFunction.Voltage;
            node.SignalUnits = "V";
            node.SignalProcessingSettingType = SettingType.Custom;
            node.SmoothData = false;
            Assert.Empty(Messages(node));

            var builder = new ScriptBuilder();
            string script = builder.Build(node);
            // Only the last three lines of the init Sub are checked. Nplc is M81A's line frequency
            // times 0.002, the same figure passed to CreateStream in the run Sub.
            Assert.Equal(new[] { "Dim Nplc As Double = M81A.LineFrequency * 0.002", "VM1.ConfigureDcMeasurement(Nplc)", "End Sub" }, Sub(script, "InitSignalAnalysis_1").TakeLast(3));
            string[] run = Sub(script, "DoSignalAnalysis_1");
            Assert.Contains("M81A.AddMeasureItem(M81Measures.DC, 1)", run);
            Assert.Contains("M81A.CreateStream(m81SignalAnalysisStream_1, 0.002)", run);
            Assert.Contains("M81A.StartStream(2000)", run);
            Assert.DoesNotContain(run, l => l.Contains("MovingWindowAverage"));
            // Finds the first line mentioning " bucket " and requires the declaration followed
            // directly by the loop over histogramBuckets.
            Assert.Equal(new[] { "Dim bucket As HistogramBucket", "For Each bucket In histogramBuckets" }, run.SkipWhile(l => !l.Contains(" bucket ")).Take(2));
            AssertScriptable(script, d.M81A, d.Vm);
            // The step produces three result tables, for the stream, the histogram and the FFT,
            // each compared as its name followed by its column names.
            Assert.Equal(
                new[] { "Signal Analysis Stream 1: Relative Time, M1 DC", "Signal Analysis Histogram 1: Min, Median, Max, Count", "Signal Analysis FFT 1: Frequency, Magnitude, Density" },
                builder.MeasurementResultsMetadata.Select(m => m.Name + ": " + string.Join(", ", m.Columns.Select(c => c.Name))));

            // In time-based acquisition, a sampling time of 1 s exceeds the 0.5 s maximum.
            node.AcquisitionType = AcquisitionType.TimeBased;
            node.SamplingTimeInSeconds = 1;
            Assert.Contains("Sampling time must be from 0.0002 to 0.5.", Messages(node));
            node.SelectedInstrument = null;
            Assert.Contains(McsPlatformResources.Instrument_NotSelected, Messages(node));
        }

        [Fact]
        public void AcResistanceStep()
        {
            var d = Start();
            var node = Create<M81AcResistanceNode>();
            // A new step reports both missing selections, the measure module first.
            Assert.Equal(new[] { "An M81 measure module must be selected.", "An M81 resistance source must be selected." }, Messages(node));

            node.SelectedMeasureModule = new DeviceInfo(d.Vm);
            node.SelectedSourceModule = new DeviceInfo(d.Vs);
            node.SelectedReferenceSource = SourceChannel.S2;
            node.Optimization = AcResistanceOptimization.Once;
            node.ObservationEnable = true;
            node.ObservationTime = 0.5;
            node.MeasureRange = 100;
            Assert.Empty(Messages(node));

            var builder = new ScriptBuilder();
            string script = builder.Build(node);
            // Only the VM1 lines of the init Sub are compared. ResistanceSource S1 follows from
            // VS1 sitting on Source 1, while ReferenceSource keeps the chosen S2.
            Assert.Equal(
                new[]
                {
                    "VM1.ResistanceExcitationType = ResistanceExcitationType.Ac", "VM1.ResistanceSource = SourceChannel.S1", "VM1.ReferenceSource = SourceChannel.S2", "VM1.ResistanceMode = ResistanceMode.Noise",
                    "VM1.OptimizeResistanceOnce()", "VM1.ResistanceObservationTimeState = True", "VM1.RequestedResistanceObservationTime = 0.5", "VM1.ResistanceRange = 100",
                },
                Sub(script, "InitM81AcResistanceMeasurement_1").Where(l => l.StartsWith("VM1.")));
            // The run Sub must contain the line whose arguments end with these three VM1 readings.
            Assert.Contains("VM1.ResistanceQuadrature, VM1.ResistanceCapacitance, VM1.CompensatedResistance)", Sub(script, "DoM81AcResistanceMeasurement_1"));
            AssertScriptable(script, d.Vm, d.Vs);
            // Seven columns: time followed by six resistance readings.
            Assert.Equal(new[] { "Time", "Magnitude", "In-Phase", "Phase", "Quadrature", "Capacitance", "Compensated" }, builder.MeasurementResultsMetadata.Single().Columns.Select(c => c.Name));

            // SMU1 sits on M81B while VM1 is on M81A, so the pair is rejected.
            node.SelectedSourceModule = new DeviceInfo(d.Smu);
            Assert.Contains("The selected source module must be attached to the same host M81 as the measure module.", Messages(node));
        }

        [Fact]
        public void EveryStepSavesLoadsAndCopies()
        {
            var d = Start();
            // The first seven steps are configuration steps, listed in the same order as
            // instruments; index 7 is the AC resistance step, which is set up separately below.
            var configured = new Node[]
            {
                Create<M81VsConfigurationNode>(), Create<M81BcsConfigurationNode>(), Create<M81BncSourceConfigurationNode>(), Create<M81VmConfigurationNode>(),
                Create<M81CmConfigurationNode>(), Create<M81BncMeasureConfigurationNode>(), Create<M81SourceMeasureUnitConfigurationNode>(), Create<M81AcResistanceNode>(),
            };
            DriverBase[] instruments = { d.Vs, d.Bcs, d.BncSource, d.Vm, d.Cm, d.BncMeasure, d.Smu };
            // The loop stops before index 7, because the AC resistance step is given its devices
            // through SelectedMeasureModule and SelectedSourceModule instead.
            for (int i = 0; i < instruments.Length; i++)
            {
                ((M81ConfigurationNodeBase)configured[i]).SelectedInstrument = new DeviceInfo(instruments[i]);
            }

            ((M81VsConfigurationNode)configured[0]).Settings.ApplyFrequency = true;
            ((M81SourceMeasureUnitConfigurationNode)configured[6]).Settings.ApplyOutputEnabled = true;
            // A different module pair and optimization than in AcResistanceStep, so the round trip
            // carries other values.
            var ac = (M81AcResistanceNode)configured[7];
            ac.SelectedMeasureModule = new DeviceInfo(d.Cm);
            ac.SelectedSourceModule = new DeviceInfo(d.Bcs);
            ac.Optimization = AcResistanceOptimization.Enabled;

            // The saved steps, the signal analysis step and the eight configured steps form one
            // sequence that is built into one script.
            var sequence = LoadSaved();
            sequence.Nodes.Add(LoadSignalAnalysis());
            sequence.Nodes.AddRange(configured);
            string script = new ScriptBuilder().Build(sequence.Nodes.ToArray());
            // Building again inside TestHost.InCommaCulture must give the identical script, so the
            // script text must not depend on the current culture.
            Assert.Equal(script, TestHost.InCommaCulture(() => new ScriptBuilder().Build(sequence.Nodes.ToArray())));

            var loaded = TestHost.SaveAndLoad(sequence);
            Assert.Equal(sequence.Nodes.Count, loaded.Nodes.Count);
            // Zip pairs nodes by position, so save and load must also keep their order; the node's
            // name is the failure text.
            Assert.All(sequence.Nodes.Zip(loaded.Nodes), pair => Assert.True(pair.First.Equals(pair.Second), pair.First.Name));
            Assert.Equal(script, new ScriptBuilder().Build(loaded.Nodes.ToArray()));

            // Copies must equal their originals and build the same script.
            Node[] copies = configured.Select(n => n.CopyNode()).ToArray();
            Assert.All(configured.Zip(copies), pair => Assert.True(pair.First.Equals(pair.Second), pair.First.Name));
            Assert.Equal(new ScriptBuilder().Build(configured), new ScriptBuilder().Build(copies));
            // Each configuration step type is built fresh through its parameterless constructor
            // and validated. Arguments are evaluated left to right, so the copy is taken after
            // validation, and without a new ValidateModel its errors must match the original's.
            Assert.All(configured.Take(7).Select(n => (Node)Activator.CreateInstance(n.GetType())), n => Assert.Equal(Messages(n), n.CopyNode().GetAllErrors().Select(e => e.ErrorMessage)));

            // Starting again gives a host without the devices. Reloading there, every step except
            // the signal analysis and AC resistance steps must report Instrument_NotPresent.
            TestHost.Start();
            var elsewhere = TestHost.SaveAndLoad(loaded);
            Assert.All(elsewhere.Nodes.Where(n => !(n is M81SignalAnalysisNode || n is M81AcResistanceNode)), n => Assert.Contains(McsPlatformResources.Instrument_NotPresent, Messages(n)));
        }

        /// <summary>Validates the first source module of a source sweep in the host's M81 after the change.</summary>
        private static string[] SourceModuleErrors(Devices d, DriverBase sweepDevice, Action<M81SourceModuleSettings> change)
        {
            // DeviceMetadata makes M81A the module's host. SourceSweep mode with SweepMode.Sweep
            // is the setting in which the sweep checks below apply.
            var module = new M81SourceModuleSettings
            {
                DeviceMetadata = new DeviceMetadataCollection { new DeviceInfo(d.M81A) },
                SweepStreamStepMode = SweepStreamStepMode.SourceSweep,
                SelectedSweepDevice = new DeviceInfo(sweepDevice),
                SweepMode = SweepMode.Sweep,
            };
            // Each call starts from these settings plus the one edit, and validation then runs on
            // the module alone.
            change(module);
            module.ValidateModel();
            return module.Errors.Select(e => e.ErrorMessage).ToArray();
        }

        [Fact]
        public void SourceModuleValidatorRefusesSweepsItCannotRun()
        {
            var d = Start();
            // The defaults with VS1 are valid.
            Assert.Empty(SourceModuleErrors(d, d.Vs, m => { }));
            // Log spacing with a start of 0 yields two messages, both about the zero start.
            Assert.Equal(
                new[] { "VS1: Starting X value must not be 0 for log X spacing.", "VS1: The X starting and ending values must not be 0 for log X spacing." },
                SourceModuleErrors(d, d.Vs, m => { m.SweepSpacing = SourceSweepSpacing.Logarithmic; m.VoltageSweepStart = 0; }));
            // A start of -1 against the default end breaks three log spacing rules at once,
            // including the rule on the sign of the step.
            Assert.Equal(
                new[]
                {
                    "VS1: The starting X value must have the same sign as the ending X value to used a log (1/parameter) X spacing.",
                    "VS1: The ending X value must have the same sign as the starting X value to used a log (1/parameter) X spacing.",
                    "VS1: With log (dB) spacing direction, the X step value must have the same sign as the X ending value minus the X starting value.",
                },
                SourceModuleErrors(d, d.Vs, m => { m.SweepSpacing = SourceSweepSpacing.Logarithmic; m.VoltageSweepStart = -1; }));
            // BCS1 in current mode with inverse parameter spacing and a negative end yields two
            // messages.
            Assert.Equal(
                new[] { "BCS1: The ending X value must be greater than 0 for inverse parameter X spacing.", "BCS1: The starting and ending X values must be greater than 0 for inverse parameter X spacing." },
                SourceModuleErrors(d, d.Bcs, m => { m.SourceMode = SourceMode.Current; m.SweepSpacing = SourceSweepSpacing.InverseParameter; m.CurrentSweepEnd = -0.01; }));
            // Setting start equal to end requires exactly one point.
            Assert.Equal(new[] { "VS1: When start = end, number of points must equal 1" }, SourceModuleErrors(d, d.Vs, m => m.VoltageSweepEnd = m.VoltageSweepStart));
            // One point requires start equal to end, so the defaults must have differing start and
            // end values.
            Assert.Equal(new[] { "VS1: When number of points equals 1, start must equal end" }, SourceModuleErrors(d, d.Vs, m => m.SweepPoints = 1));
            // SMU1 is attached to M81B, not M81A.
            Assert.Equal(new[] { "The selected source module: SMU1, must be connected to the selected M81 device: M81A." }, SourceModuleErrors(d, d.Smu, m => { }));
            // In MeasurementStream mode neither the host check nor the log spacing rules report
            // anything, even for SMU1 with a zero start.
            Assert.Empty(SourceModuleErrors(d, d.Smu, m => { m.SweepStreamStepMode = SweepStreamStepMode.MeasurementStream; m.VoltageSweepStart = 0; m.SweepSpacing = SourceSweepSpacing.Logarithmic; }));
        }

        [Fact]
        public void MeasureModuleValidatorChecksHostAndAveragingTime()
        {
            var d = Start();
            // Builds VM1's measure module with the given host, mode and averaging time, then
            // validates it on its own.
            string[] Errors(M81SourceMeasureSystemDriver host, SweepStreamStepMode mode, double nplc)
            {
                var module = new M81MeasureModuleSettings { DeviceMetadata = new DeviceMetadataCollection { new DeviceInfo(host) }, SelectedMeasureDevice = new DeviceInfo(d.Vm) };
                module.SweepStreamStepMode = mode;
                module.AveragingTimeInNplc = nplc;
                module.ValidateModel();
                return module.Errors.Select(e => e.ErrorMessage).ToArray();
            }

            // 600 NPLC is the top of the range and passes, while 0.005 is below the 0.01 floor.
            Assert.Empty(Errors(d.M81A, SweepStreamStepMode.MeasurementStream, 600));
            Assert.Equal(new[] { "VM1: Averaging time per sample must be between 0.01 and 600 NPLCs." }, Errors(d.M81A, SweepStreamStepMode.MeasurementStream, 0.005));
            // The same 0.005 passes in SweptMeasurementStream mode, so the range is enforced for
            // measurement streams.
            Assert.Empty(Errors(d.M81A, SweepStreamStepMode.SweptMeasurementStream, 0.005));
            // This module has no DeviceMetadata and is never validated, yet its copy must still
            // report the averaging error.
            var invalid = new M81MeasureModuleSettings { SelectedMeasureDevice = new DeviceInfo(d.Vm), SweepStreamStepMode = SweepStreamStepMode.MeasurementStream, AveragingTimeInNplc = 0.005 };
            Assert.Contains("VM1: Averaging time per sample must be between 0.01 and 600 NPLCs.", invalid.Copy().Errors.Select(e => e.ErrorMessage));
            // VM1 belongs to M81A, so choosing M81B as the host fails.
            Assert.Equal(new[] { "The selected measure module: VM1, must be connected to the selected M81 device: M81B." }, Errors(d.M81B, SweepStreamStepMode.SweptMeasurementStream, 1));
        }

        [Fact]
        public void CoordinatedTimingKeepsAveragingTimeDwellAndRateTogether()
        {
            Start();
            var node = LoadStream(SweepStreamStepMode.SweptMeasurementStream);
            // As loaded: a 0.2 s dwell, 10 Hz, 10 rows and 1.0 s of streaming. The source and
            // measure modules mirror the dwell and the 6 NPLC averaging time.
            Assert.Equal((0.2, 10.0, 10, 1.0), (node.CoordinatedTimingSourceDwellTimeInSeconds, node.CoordinatedTimingStreamRateInHz, node.CoordinatedTimingStreamRowCount, node.CoordinatedTimingStreamTimeInSeconds));
            Assert.Equal(0.2, node.SourceModules[1].CoordinatedTimingSweepDwellTimeInSeconds, 9);
            Assert.Equal(6, node.MeasureModules[1].CoordinatedTimingMeasureAveragingTimeInNplc);

            // Halving the averaging time from 6 to 3 NPLC halves the dwell to 0.1 s and doubles
            // the rate to 20 Hz.
            node.CoordinatedTimingMeasureAveragingTimeInNplc = 3;
            Assert.Equal((0.1, 20.0), (node.CoordinatedTimingSourceDwellTimeInSeconds, node.CoordinatedTimingStreamRateInHz));
            // With the rate independent, 40 Hz halves the dwell again to 0.05 s and the averaging
            // time to 1.5 NPLC. The expected dwells fit points per step divided by rate: 10 rows
            // over 5 sweep points gives 2 points per step, and 2 / 40 = 0.05.
            node.CoordinatedTimingIndependentParameter = CoordinatedTimingIndependentParameter.StreamRate;
            node.CoordinatedTimingStreamRateInHz = 40;
            Assert.Equal(0.05, node.CoordinatedTimingSourceDwellTimeInSeconds, 9);
            Assert.Equal(1.5, node.CoordinatedTimingMeasureAveragingTimeInNplc, 9);
            // 8 sweep points times 3 points per step gives 24 rows, while the rate stays at 40 Hz.
            node.SourceModules[1].SweepPoints = 8;
            node.CoordinatedTimingNumberOfPointsPerStep = 3;
            Assert.Equal(24, node.CoordinatedTimingStreamRowCount);
            Assert.Equal(40, node.ActualRate, 9);

            // Dwell becomes the independent parameter before saving. After the reload, the module
            // dwell is 0.075 s, which is 3 / 40, and 1.5 NPLC, 40 Hz and 24 rows survive.
            node.CoordinatedTimingIndependentParameter = CoordinatedTimingIndependentParameter.DwellTime;
            var sequence = new ProfileSequence();
            sequence.Nodes.Add(node);
            var loaded = (M81StreamMeasurementNode)TestHost.SaveAndLoad(sequence).Nodes[0];
            Assert.Equal((0.075, 1.5, 40.0, 24), (loaded.SourceModules[1].CoordinatedTimingSweepDwellTimeInSeconds, loaded.MeasureModules[1].CoordinatedTimingMeasureAveragingTimeInNplc, loaded.CoordinatedTimingStreamRateInHz, loaded.CoordinatedTimingStreamRowCount));
        }

        [Fact]
        public void SignalAnalysisValidatorStatesItsLimits()
        {
            Start();
            // Each call loads a fresh node, so edits from earlier asserts never accumulate.
            string[] Errors(Action<M81SignalAnalysisNode> change)
            {
                var node = LoadSignalAnalysis();
                change(node);
                return Messages(node);
            }

            Assert.Equal(new[] { "Maximum frequency must be between 1 and 2500." }, Errors(n => n.MaximumFrequencyInHz = 3000));
            Assert.Equal(new[] { "Step frequency must be between 0.01 and 100." }, Errors(n => n.StepFrequencyInHz = 0.001));
            Assert.Contains("Minimum frequency must be between 0.01 and 500.", Errors(n => n.MinimumFrequencyInHz = 600));
            // An out-of-range FFT average count is reported as being coerced into the range 1 to
            // 1000.
            Assert.Equal(new[] { "Coerced into range 1 to 1000." }, Errors(n => n.FourierTransformAverages = 2000));
            Assert.Equal(new[] { "Measurement time must be from 0.001 to 100000." }, Errors(n => { n.AcquisitionType = AcquisitionType.TimeBased; n.MeasurementTimeInSeconds = 200000; }));
            Assert.Equal(new[] { "Bucket count must be between 1 and 1000." }, Errors(n => { n.SignalProcessingSettingType = SettingType.Custom; n.BucketCount = 2000; }));
            Assert.Equal(new[] { "External pre-amp gain must be between 1E-06 and 1000000." }, Errors(n => { n.OtherSettingsSettingType = SettingType.Custom; n.ExternalPreAmpGain = 1e7; }));

            // With 300 Hz typed in, the effective sampling time is 0.0016 s. The effective maximum
            // frequency is 1 / (2 × 0.0016) = 312.5 Hz, so it follows the sampling time rather
            // than the value typed.
            var node = LoadSignalAnalysis();
            node.MaximumFrequencyInHz = 300;
            Assert.Equal(0.0016, node.EffectiveSamplingTimeInSeconds, 9);
            Assert.Equal(312.5, node.EffectiveMaximumFrequencyInHz, 9);
        }
    }
}
