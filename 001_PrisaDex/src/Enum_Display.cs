/*
 * Display choices for a measure channel. M81MeasureDisplayMode starts at Default (0) and covers
 * DC, resistance, AC and the polar and rectangular lock-in views. LiaDisplayMode picks an X, Y or
 * an R, θ layout.
 */
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using System.ComponentModel;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    [Scriptable]
    public enum M81MeasureDisplayMode
    {
        Default,
        DC,
        [Description("Relative DC")]
        RelativeDC,
        Resistance,
        [Description("Peak to Peak AC")]
        PeakToPeak,
        [Description("RMS AC")]
        TotalRMS,
        [Description("Relative RMS AC")]
        RelativeRMS,
        [Description("Polar LIA")]
        Polar,
        [Description("Rectangular LIA")]
        Rectangular
    }

    /// <summary>
    /// Unlike the other enums here, this one carries no Scriptable attribute.
    /// </summary>
    public enum LiaDisplayMode
    {
        [Description("X, Y")]
        X_Y,

        [Description("R, θ")]
        R_Theta
    }
}
