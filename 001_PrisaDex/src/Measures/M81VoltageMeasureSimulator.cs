/*
 * Simulates the VM-10 voltage module, named VM1, with four ranges from 0.01 to 10.
 */
using PrisaDex.MLInfrastructure;

namespace PrisaDex.Measures
{
    public sealed class M81VoltageMeasureSimulator : M81MeasureSimulatorBase
    {
        public M81VoltageMeasureSimulator() : base(new double[] { .01, .1, 1, 10 }, true)
        {
            ModuleName = "VM1";
            Model = "VM-10";
        }
    }
}
