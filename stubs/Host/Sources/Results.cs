// Stand-in for the host's measurement results factory (PrisaDex.MCSPlatform.Models): the factory the host hands to
// drivers that build their own result tables.
namespace PrisaDex.MCSPlatform.Models
{
    /// <summary>Creates result tables; the host hands it to drivers that build their own.</summary>
    public interface IMeasurementResultsFactory
    {
        MeasurementResults CreateMeasurementResults(string name, bool showTable);
    }

    /// <summary>A driver that builds result tables and takes the host's factory for them.</summary>
    public interface IWantAMeasurementResultsFactory
    {
        void SetMeasurementResultsFactory(IMeasurementResultsFactory factory);

        void ClearMeasurementResultsFactory();
    }
}
