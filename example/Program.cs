// The host's part, in short: start the stand-in host, load the modules, add and connect simulated
// instruments, print a few values, and print the script of a short sequence.
using System;
using System.Linq;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using PrisaDex;
using PrisaDex.MCSPlatform.Host;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementSteps;

var host = new StandInHost(Console.Out);
// Both M81SourceModule and M81MeasureModule map IM81SmuMeasureDriverFactory to
// M81SmuMeasureDriverFactory, so the SMU driver gets the same factory whichever of the two
// registrations comes last.
host.LoadModules(typeof(PrisaDex.Sources.M81SourceModule), typeof(PrisaDex.Measures.M81MeasureModule), typeof(M81SourceMeasureSystemModule), typeof(ElectricalMeasurementsModule), typeof(Ls155Module));

Console.WriteLine("Drivers registered: " + string.Join(", ", host.Drivers.Drivers.Select(d => d.DriverName)));
Console.WriteLine("Steps registered: " + string.Join(", ", host.Nodes.Nodes.Select(n => n.Name)));

// The cast throws InvalidCastException if the host builds anything other than an Ls155Driver for
// this driver name.
var ls155 = (Ls155Driver)host.Drivers.CreateWithDefaultSettings("Ls155", "Source1");
Console.WriteLine($"{ls155.Name} on the {ls155.Settings.CurrentInterface} interface");
ls155.Connected = true;

ls155.Voltage(2.5);
Console.WriteLine($"DC voltage: {ls155.SourceMode} {ls155.Shape} {ls155.VoltageAmplitude} V, output {(ls155.OutputEnabled ? "on" : "off")}");

ls155.AcValueMode = AcValueMode.Rms;
// By the ISource parameter names, the arguments are amplitude in amps, frequency in Hz, DC offset
// in amps and phase in degrees, so this asks for 1 mA at 1 kHz on a 0.2 mA offset. AcValueMode is
// set to RMS beforehand, which is how the print below labels the amplitude.
ls155.Current(0.001, 1000, 0.0002, 0);
Console.WriteLine($"AC current: {ls155.SourceMode} {ls155.Shape} {ls155.CurrentAmplitude:G4} A RMS at {ls155.Frequency} Hz, offset {ls155.CurrentDcOffset} A, range {ls155.CurrentRange} A");
ls155.Connected = false;

// An M81 with a voltage source, a source/measure unit and a voltage measure module, each on a channel of the M81.
var m81 = host.AddDevice<M81SourceMeasureSystemDriver>("M81", "M81");
// The callback fills in each new module's hosted settings. HostDeviceName names the M81 added
// above, and the channel is one of its channels. The cast throws if the module's current interface
// settings are not M81HostedSettings.
T AddModule<T>(string driverName, string name, string channel) where T : DriverBase => host.AddDevice<T>(driverName, name, s =>
{
    var hosted = (M81HostedSettings)s.CurrentInterfaceSettings;
    hosted.HostDeviceName = m81.Name;
    hosted.SelectedChannelName = channel;
});
var vs = AddModule<PrisaDex.Sources.M81VoltageSourceDriver>("M81Vs", "VS1", "Source 1");
var smu = AddModule<PrisaDex.Sources.M81SourceMeasureUnitDriver>("M81Smu", "SMU2", "Source 2");
var vm = AddModule<PrisaDex.Measures.M81VoltageMeasureDriver>("M81Vm", "VM1", "Measure 1");
// Connecting the host first validates its hosted devices and connects the host itself. Then, for
// each module in HostedDevices, it hands over a communicator that wraps the host's, the host's
// identification reply and the host link, and connects the module. A module not yet in
// HostedDevices at this point is not connected by this line.
m81.Connected = true;
// The cast to M81ModuleBase throws for a hosted device of any other type.
Console.WriteLine($"{m81.Name} on the {m81.Settings.CurrentInterface} interface: " + string.Join(", ", m81.HostedDevices.Select(d => $"{d.Name} on {((M81ModuleBase)d).ModuleScpiAddress} {(d.Connected ? "connected" : "not connected")}")));
vs.Voltage(2.5);
Console.WriteLine($"M81 VS DC: {vs.Shape} {vs.VoltageAmplitude} V, range {vs.DcVoltageRange} V, output {(vs.OutputEnabled ? "on" : "off")}");
vs.AcValueMode = AcValueMode.Rms;
// This is 1 V at 1 kHz on a 0.5 V offset, given while the mode is RMS. The mode is switched to
// Peak before the print, whose label reads the amplitude as peak.
vs.Voltage(1, 1000, 0.5, 0);
vs.AcValueMode = AcValueMode.Peak;
Console.WriteLine($"M81 VS AC: {vs.Shape} {vs.VoltageAmplitude:G4} V peak at {vs.Frequency} Hz, offset {vs.VoltageDcOffset} V, range {vs.AcVoltageRange} V");
// SourceMode is set ahead of the output call, and -0.003 asks for a DC current of -3 mA.
smu.SourceMode = SourceMode.Current;
smu.Current(-0.003);
Console.WriteLine($"M81 SMU: {smu.SourceMode} {smu.Shape} {smu.CurrentAmplitude} A, range {smu.CurrentSourceRange} A, output {(smu.OutputEnabled ? "on" : "off")}");
vm.MeasureMode = MeasureMode.Dc;
Console.WriteLine($"M81 VM DC: {vm.Dc:G4} V");
// Lock-in mode is chosen before LockInMeasurement is read. The mode is set back to DC below,
// before the stream is taken.
vm.MeasureMode = MeasureMode.Lia;
var lockIn = vm.LockInMeasurement;
Console.WriteLine($"M81 VM lock-in: X {lockIn.X:G4} V, Y {lockIn.Y:G4} V, R {lockIn.Magnitude:G4} V, angle {lockIn.Angle:G4}°");
vm.MeasureMode = MeasureMode.Dc;
var stream = m81.StreamData(20, 3, "MDC,1,MOVerload,1");
Console.WriteLine($"Stream of {stream.Rows.Count} rows ({string.Join(", ", stream.Columns.Select(c => c.Name))}):");
// Each row is printed as its values joined by commas, in the order of the column names listed
// above.
foreach (var row in stream.Rows)
{
    Console.WriteLine("    " + string.Join(", ", row));
}

// Disconnecting the host disconnects its hosted modules first and then the host. As a result, no
// module is still marked connected when the communicator they share closes.
m81.Connected = false;

// Each setting the step carries is paired with an Apply flag. Here the flag is set for the mode,
// for the 1.5 V level and for the output enable.
var configuration = new Ls155ConfigurationNode { SelectedInstrument = new DeviceInfo(ls155) };
configuration.Settings.ApplyMode = true;
configuration.Settings.ApplyVoltage = true;
configuration.Settings.Voltage = 1.5;
configuration.Settings.ApplySourceEnable = true;
configuration.Settings.SourceEnable = true;
Console.WriteLine("Script:");
Console.WriteLine(new ScriptBuilder().Build(configuration));

// Electrical measurements: a source loop over the LS155 with a DC resistance measurement inside it, read by the M81 VM.
var sourceLoop = new PrisaDex.Models.DiscreteElectricalSourceLoopNode { SelectedInstrument = new DeviceInfo(ls155), LoopNumberOfPoints = 3, TurnOffSourceAfterLoop = true };
// Only the loop is passed to Build below, so the measurement reaches the script as the loop's
// child. The LS155 is both the loop's instrument and the measurement's source, and the M81 voltage
// module is the meter.
sourceLoop.Children.Add(new PrisaDex.Models.ResistanceMeasurementNode { SelectedSource = new DeviceInfo(ls155), SelectedMeter = new DeviceInfo(vm), SourceReversal = true, AverageSamples = false });
Console.WriteLine("Electrical script:");
Console.WriteLine(new ScriptBuilder().Build(sourceLoop));

// A short M81 sequence: a VS configuration, a VM configuration and an AC resistance measurement.
var vsStep = new M81VsConfigurationNode { SelectedInstrument = new DeviceInfo(vs) };
// As with the LS155 step, each value goes with its Apply flag. The step carries a sine shape at
// 13.7 Hz, amplitude 1 and output on.
vsStep.Settings.ApplyShape = true;
vsStep.Settings.Shape = SourceShape.Sine;
vsStep.Settings.ApplyFrequency = true;
vsStep.Settings.Frequency = 13.7;
vsStep.Settings.ApplyAmplitude = true;
vsStep.Settings.Amplitude = 1;
vsStep.Settings.ApplyOutputEnabled = true;
vsStep.Settings.OutputEnabled = true;
var vmStep = new M81VmConfigurationNode { SelectedInstrument = new DeviceInfo(vm) };
vmStep.Settings.ApplyRange = true;
// Autorange is turned off together with the fixed range of 1 set on the next line.
vmStep.Settings.AutoRangeEnabled = false;
vmStep.Settings.Range = 1;
var acStep = new M81AcResistanceNode { SelectedMeasureModule = new DeviceInfo(vm), SelectedSourceModule = new DeviceInfo(vs) };
acStep.Optimization = PrisaDex.MeasurementSteps.Enums.AcResistanceOptimization.Once;
Console.WriteLine("M81 script:");
// Build receives the three steps in the order given: source configuration, meter configuration,
// then the AC resistance measurement.
Console.WriteLine(new ScriptBuilder().Build(vsStep, vmStep, acStep));
