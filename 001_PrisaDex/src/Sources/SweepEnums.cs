using System.ComponentModel;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.Sources
{
    /// <summary>
    /// What a source sweep steps: the amplitude (addressed through the module type, e.g. SOUR1:VOLT)
    /// or the frequency (SOUR1:FREQ). Only the driver uses it; it is never sent as a command.
    /// </summary>
    [Scriptable]
    public enum SweepType
    {
        [Description("Amplitude")]
        Amplitude,
        [Description("Frequency")]
        Frequency
    }

    /// <summary>
    /// The amplitude mode; the Description is the token written after ...:MODE, and a reply is
    /// matched against the start of it.
    /// </summary>
    [Scriptable]
    public enum AmplitudeSweepMode
    {
        [Description("LEVEL")]
        Level,
        [Description("LINEAR")]
        Linear,
        [Description("QUADRATIC")]
        Quadratic
    }

    /// <summary>
    /// The frequency mode; the Description is the token written after ...:FREQ:MODE, and a reply is
    /// matched against the start of it.
    /// </summary>
    [Scriptable]
    public enum FrequencySweepMode
    {
        [Description("FIXED")]
        Fixed,
        [Description("LINEAR")]
        Linear,
        [Description("LOGARITHMIC")]
        Logarithmic
    }
}
