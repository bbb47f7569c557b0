// Stand-in for the host's driver enums (MCSPlatformCommon.Drivers). One member per value.
namespace MCSPlatformCommon.Drivers
{
    using System.ComponentModel;
    using PrisaDex.MLInfrastructure;

    [Scriptable]
    public enum SourceShape
    {
        [Description("DC")]
        Dc,
        [Description("Sine")]
        Sine,
        [Description("Square")]
        Square,
        [Description("Triangle")]
        Triangle,
    }

    [Scriptable]
    public enum SourceMode
    {
        [Description("Voltage")]
        Voltage,
        [Description("Current")]
        Current,
    }

    [Scriptable]
    public enum AcValueMode
    {
        [Description("Peak")]
        Peak,
        [Description("RMS")]
        Rms,
    }

    public enum DriverCategory
    {
        Source,
        Measurement,
        SourceMeasure,
        M81MeasureModule,
    }

    [Scriptable]
    public enum MeasureMode
    {
        [Description("DC")]
        Dc,
        [Description("AC")]
        Ac,
        [Description("Lock-in")]
        Lia,
    }

    [Scriptable]
    public enum MeasureFunction
    {
        [Description("Voltage")]
        Voltage,
        [Description("Current")]
        Current,
        [Description("Resistance")]
        Resistance,
        [Description("Unknown")]
        Unknown,
    }

    [Scriptable]
    public enum SourceSweepSpacing
    {
        [Description("Linear")]
        Linear,
        [Description("Logarithmic")]
        Logarithmic,
        [Description("Inverse parameter")]
        InverseParameter,
    }
}
