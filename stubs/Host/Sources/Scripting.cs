// Stand-in for the host's script data-acquisition API (PrisaDex.MCSPlatform.Scripting.Scripting): the loop value
// generators that scripts and the M81's simulated source sweeps call.
namespace PrisaDex.MCSPlatform.Scripting.Scripting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>How a loop travels: from start to end, or there and back (the end point once).</summary>
    public enum LoopTravel
    {
        OneWay,
        RoundTrip,
    }

    /// <summary>The loop value generators of the host's script engine.</summary>
    public class DataAcquisitionApi
    {
        /// <summary>Evenly spaced points from start to end, both included.</summary>
        public IEnumerable<double> LoopByPoints(double start, double end, int numberOfPoints, LoopTravel travel)
        {
            return Travel(Points(numberOfPoints, i => start + ((end - start) * i / (numberOfPoints - 1))), start, numberOfPoints, travel);
        }

        /// <summary>Points from start to end with equal ratios between neighbours; start and end must have one sign.</summary>
        public IEnumerable<double> LoopLogSpacing(double start, double end, int numberOfPoints, LoopTravel travel)
        {
            if (start == 0 || end == 0 || Math.Sign(start) != Math.Sign(end))
            {
                throw new ArgumentException("Logarithmic spacing needs a start and an end of the same sign, neither zero.");
            }

            return Travel(Points(numberOfPoints, i => start * Math.Pow(end / start, (double)i / (numberOfPoints - 1))), start, numberOfPoints, travel);
        }

        private static List<double> Points(int numberOfPoints, Func<int, double> point)
        {
            if (numberOfPoints < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(numberOfPoints), "A loop needs at least one point.");
            }

            return Enumerable.Range(0, numberOfPoints).Select(point).ToList();
        }

        private static IEnumerable<double> Travel(List<double> points, double start, int numberOfPoints, LoopTravel travel)
        {
            if (numberOfPoints == 1)
            {
                points[0] = start;
            }

            return travel == LoopTravel.RoundTrip ? points.Concat(points.AsEnumerable().Reverse().Skip(1)).ToList() : points;
        }
    }
}
