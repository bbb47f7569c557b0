/*
 * The three measure channels, M1 to M3, with values 0 to 2.
 */
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    public enum MeasureChannel
    {
        M1, M2, M3
    }
}
