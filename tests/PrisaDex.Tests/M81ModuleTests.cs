/*
 * Checks what loading each M81 module into a StandInHost registers. The source, measure and system
 * modules each add their drivers, which are compared by DriverName in registration order. The
 * system module must also make its eleven step types known to the serializer for both
 * ProfileSequence and NodeList. Each test builds its own host, so one module's registrations
 * cannot leak into another test's expectations.
 */
using System.Linq;
using PrisaDex.MCSPlatform.Host;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MeasurementSteps;
using PrisaDex.MLInfrastructure;
using Xunit;

namespace PrisaDex.Tests
{
    public class M81ModuleTests
    {
        /// <summary>
        /// Keeps the host's own driver order, so the Equal asserts below also fix the order in
        /// which a module registers its drivers.
        /// </summary>
        private static string[] DriverNames(StandInHost host) => host.Drivers.Drivers.Select(d => d.DriverName).ToArray();

        [Fact]
        public void SourceModuleStartRegistersTheFourSourceDrivers()
        {
            var host = new StandInHost();
            host.LoadModules(typeof(Sources.M81SourceModule));

            Assert.Equal(new[] { "M81Smu", "M81Bcs", "M81Vs", "M81BncSource" }, DriverNames(host));
        }

        [Fact]
        public void MeasureModuleStartRegistersTheThreeMeasureDrivers()
        {
            var host = new StandInHost();
            host.LoadModules(typeof(Measures.M81MeasureModule));

            Assert.Equal(new[] { "M81Vm", "M81Cm", "M81BncMeasure" }, DriverNames(host));
        }

        [Fact]
        public void SystemModuleStartRegistersTheSystemDriverAndTheStepKnownTypes()
        {
            var host = new StandInHost();
            host.LoadModules(typeof(M81SourceMeasureSystemModule));

            Assert.Equal(new[] { "M81" }, DriverNames(host));
            var steps = new[]
            {
                typeof(M81StreamMeasurementNode), typeof(M81SynchronousMeasurementNode), typeof(M81VmConfigurationNode), typeof(M81CmConfigurationNode),
                typeof(M81VsConfigurationNode), typeof(M81BcsConfigurationNode), typeof(M81BncSourceConfigurationNode), typeof(M81BncMeasureConfigurationNode),
                typeof(M81SourceMeasureUnitConfigurationNode), typeof(M81SignalAnalysisNode), typeof(M81AcResistanceNode),
            };
            // Each step type must appear among the known types of both root types, ProfileSequence
            // and NodeList, not just one of them.
            Assert.All(steps, step => Assert.Contains(step, SerializerKnownTypes.GetKnownTypes(typeof(ProfileSequence))));
            Assert.All(steps, step => Assert.Contains(step, SerializerKnownTypes.GetKnownTypes(typeof(NodeList))));
        }
    }
}
