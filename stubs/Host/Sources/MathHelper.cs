// Stand-in for the host's math helpers (PrisaDex.MLInfrastructure): the range check with a tolerance that the M81
// source validators call.
namespace PrisaDex.MLInfrastructure
{
    using System;

    public static partial class MathHelper
    {
        /// <summary>The value lies in [minimum, maximum], each end widened by the tolerance.</summary>
        public static bool IsWithinRange(double value, double minimum, double maximum, double tolerance)
        {
            return value >= minimum - Math.Abs(tolerance) && value <= maximum + Math.Abs(tolerance);
        }
    }
}
