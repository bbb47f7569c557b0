// Stand-in for the host's results charts (PrisaDex.ResultsDisplay.Charts): the axis scales and the Fourier transform
// windows a script's charts and calculator take. The member names are written into the script.
namespace PrisaDex.ResultsDisplay.Charts
{
    using System.ComponentModel;

    public enum XAxisScale
    {
        [Description("Linear")]
        Linear,
        [Description("Logarithmic")]
        Log10,
    }

    public enum YAxisScale
    {
        [Description("Linear")]
        Linear,
        [Description("Logarithmic")]
        Log10,
    }

    public enum FourierTransformWindow
    {
        [Description("None")]
        None,
        [Description("Hann")]
        Hann,
        [Description("Hamming")]
        Hamming,
        [Description("Blackman-Harris")]
        BlackmanHarris,
        [Description("Blackman-Nuttall")]
        BlackmanNuttall,
        [Description("Flat top")]
        FlatTop,
        [Description("Rectangular")]
        Rectangular,
    }
}
