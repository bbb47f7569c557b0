// Stand-in for the host's script data-acquisition API (PrisaDex.MCSPlatform.Scripting.Scripting): the loop value
// generators that scripts and the M81's simulated source sweeps call.
namespace PrisaDex.MCSPlatform.Scripting.Scripting
{
    using System.Collections.Generic;
    using MCSPlatformCommon.Enums;
    using PrisaDex.MLInfrastructure;

    /// <summary>The loop value generators of the host's script engine.</summary>
    public class DataAcquisitionApi
    {
        public IEnumerable<double> LoopByPoints(double start, double end, int numberOfPoints, LoopTravel travel) => LoopCalculator.LoopByPoints(start, end, numberOfPoints, travel);

        public IEnumerable<double> LoopLogSpacing(double start, double end, int numberOfPoints, LoopTravel travel) => LoopCalculator.LoopLogSpacing(start, end, numberOfPoints, travel);
    }
}
