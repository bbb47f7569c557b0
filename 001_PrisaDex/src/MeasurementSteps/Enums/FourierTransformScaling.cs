/*
 * Fourier transform scaling is Magnitude (0) or Density.
 */
using System.ComponentModel;

namespace PrisaDex.MeasurementSteps.Enums
{
    public enum FourierTransformScaling
    {
        [Description("Magnitude")]
        Magnitude,
        [Description("Density")]
        Density
    }
}
