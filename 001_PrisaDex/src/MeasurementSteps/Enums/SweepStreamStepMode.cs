using System.ComponentModel;

namespace PrisaDex.MeasurementSteps.Enums
{
    /// <summary>
    /// The Description text is the step name shown to the user.
    /// </summary>
    public enum SweepStreamStepMode
    {
        /// <summary>
        /// Sweep measurement settings combined with other
        /// DC parameters, such as averaging time and bias level.
        /// </summary>
        [Description("M81 Measurement Stream")]
        MeasurementStream,
        /// <summary>
        /// Amplitude and frequency sweeps launched from a Measurement Stream step.
        /// Automatically incorporates source synchronization, range, compliance parameters and bump mode.
        /// </summary>
        [Description("M81 Source Sweep")]
        SourceSweep,
        /// <summary>
        /// DC bias parameters with iterative steps without the need to incorporate
        /// sweep and trigger parameters in a script.
        /// </summary>
        [Description("M81 DC Swept Measurement Stream")]
        SweptMeasurementStream
    }
}
