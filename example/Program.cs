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
host.LoadModules(typeof(PrisaDex.Sources.M81SourceModule), typeof(PrisaDex.Measures.M81MeasureModule), typeof(M81SourceMeasureSystemModule), typeof(ElectricalMeasurementsModule), typeof(Ls155Module));

Console.WriteLine("Drivers registered: " + string.Join(", ", host.Drivers.Drivers.Select(d => d.DriverName)));
Console.WriteLine("Steps registered: " + string.Join(", ", host.Nodes.Nodes.Select(n => n.Name)));

var ls155 = (Ls155Driver)host.Drivers.CreateWithDefaultSettings("Ls155", "Source1");
Console.WriteLine($"{ls155.Name} on the {ls155.Settings.CurrentInterface} interface");
ls155.Connected = true;

ls155.Voltage(2.5);
Console.WriteLine($"DC voltage: {ls155.SourceMode} {ls155.Shape} {ls155.VoltageAmplitude} V, output {(ls155.OutputEnabled ? "on" : "off")}");

ls155.AcValueMode = AcValueMode.Rms;
ls155.Current(0.001, 1000, 0.0002, 0);
Console.WriteLine($"AC current: {ls155.SourceMode} {ls155.Shape} {ls155.CurrentAmplitude:G4} A RMS at {ls155.Frequency} Hz, offset {ls155.CurrentDcOffset} A, range {ls155.CurrentRange} A");
ls155.Connected = false;

var configuration = new Ls155ConfigurationNode { SelectedInstrument = new DeviceInfo(ls155) };
configuration.Settings.ApplyMode = true;
configuration.Settings.ApplyVoltage = true;
configuration.Settings.Voltage = 1.5;
configuration.Settings.ApplySourceEnable = true;
configuration.Settings.SourceEnable = true;
Console.WriteLine("Script:");
Console.WriteLine(new ScriptBuilder().Build(configuration));

// Electrical measurements: a source loop over the LS155 with a DC resistance measurement inside it, read by an M81 voltage measure.
host.AddDevice<DriverBase>("M81", "M81");
var vm = host.AddDevice<DriverBase>("M81Vm", "VM1", s =>
{
    var hosted = (M81HostedSettings)s.CurrentInterfaceSettings;
    hosted.HostDeviceName = "M81";
    hosted.SelectedChannelName = "Measure 1";
});
var sourceLoop = new PrisaDex.Models.DiscreteElectricalSourceLoopNode { SelectedInstrument = new DeviceInfo(ls155), LoopNumberOfPoints = 3, TurnOffSourceAfterLoop = true };
sourceLoop.Children.Add(new PrisaDex.Models.ResistanceMeasurementNode { SelectedSource = new DeviceInfo(ls155), SelectedMeter = new DeviceInfo(vm), SourceReversal = true, AverageSamples = false });
Console.WriteLine("Electrical script:");
Console.WriteLine(new ScriptBuilder().Build(sourceLoop));
