/*
 * Holds simulated module identity: fixed serial and hardware strings, a settable name, and a model
 * that only subclasses may set.
 */
namespace PrisaDex;

public class M81ModuleSimulatorBase
{
    public M81ModuleSimulatorBase()
    {
        SerialNumber = "LSA1234";
        HardwareVersion = "123.456.789";
    }

    public string ModuleName { get; set; }

    public string Model { get; protected set; }

    public string SerialNumber { get; }

    public string HardwareVersion { get; }
}
