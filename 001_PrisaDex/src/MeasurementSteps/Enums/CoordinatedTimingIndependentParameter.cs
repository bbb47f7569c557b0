/*
 * Names which timing value is the independent one; AveragingTime is 0.
 */
namespace PrisaDex.MeasurementSteps.Enums
{
    public enum CoordinatedTimingIndependentParameter
    {
        AveragingTime,
        DwellTime,
        StreamRate
    }
}
