// Stand-in for the host's loop calculator (PrisaDex.MLInfrastructure): the values the script engine's loops and the
// simulated source sweeps run through.
namespace PrisaDex.MLInfrastructure
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using MCSPlatformCommon.Enums;

    /// <summary>The values the script engine's loops run through.</summary>
    public static class LoopCalculator
    {
        /// <summary>Points evenly spaced from start to end.</summary>
        public static IEnumerable<double> LoopByPoints(double start, double end, int numberOfPoints, LoopTravel travel)
            => Travel(Points(numberOfPoints, fraction => start + ((end - start) * fraction)), travel);

        /// <summary>Points evenly spaced in the logarithm from start to end (both nonzero, of one sign).</summary>
        public static IEnumerable<double> LoopLogSpacing(double start, double end, int numberOfPoints, LoopTravel travel)
            => Travel(Points(numberOfPoints, fraction => start * Math.Pow(end / start, fraction)), travel);

        /// <summary>Points evenly spaced in the inverse from start to end (both nonzero).</summary>
        public static IEnumerable<double> LoopInverseParameterSpacing(double start, double end, int numberOfPoints, LoopTravel travel)
            => Travel(Points(numberOfPoints, fraction => 1 / ((1 / start) + (((1 / end) - (1 / start)) * fraction))), travel);

        private static List<double> Points(int numberOfPoints, Func<double, double> pointAt)
        {
            if (numberOfPoints < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(numberOfPoints), numberOfPoints.ToString(CultureInfo.InvariantCulture));
            }

            return numberOfPoints == 1
                ? new List<double> { pointAt(0) }
                : Enumerable.Range(0, numberOfPoints).Select(i => pointAt((double)i / (numberOfPoints - 1))).ToList();
        }

        /// <summary>A round trip goes back from the end to the start, without the end twice.</summary>
        private static IEnumerable<double> Travel(List<double> points, LoopTravel travel)
            => travel == LoopTravel.RoundTrip ? points.Concat(Enumerable.Reverse(points).Skip(1)).ToList() : points;
    }
}
