/*
 * Stream length is set as a row count (0) or as time; no Description labels.
 */
namespace PrisaDex.MeasurementSteps.Enums
{
    public enum StreamLengthMode
    {
        RowCount,
        Time
    }
}
