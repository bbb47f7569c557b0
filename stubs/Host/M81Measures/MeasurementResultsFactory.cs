// Stand-in for the host's measurement results factory (PrisaDex.MCSPlatform.Models): the host hands it to drivers
// that build their own results tables (IWantAMeasurementResultsFactory); each table it creates is a plain table.
namespace PrisaDex.MCSPlatform.Models
{
    public sealed class MeasurementResultsFactory : IMeasurementResultsFactory
    {
        public MeasurementResults CreateMeasurementResults(string name, bool showTable) => new MeasurementResults(name);
    }
}
