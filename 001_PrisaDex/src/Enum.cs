/*
 * Enums for the M81 drivers: channel names, filter and gain choices, coupling, resistance
 * settings, and the keys for measure and source data. Members with no set value count up from 0 in
 * the order written. Where a member has a Description, that text is its label or command word;
 * where it has none, the member name is the only text.
 */
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using System.ComponentModel;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    /// <summary>
    /// The order matches the S1 | S2 | S3 | RIN choices of the lock-in reference command, so S1 is
    /// 0 and Rin is 3; the same type serves the reference, resistance and sync source properties.
    /// </summary>
    [Scriptable]
    public enum SourceChannel
    {
        S1,
        S2,
        S3,
        Rin,
    }

    /// <summary>
    /// Same members and labels as FilterOptimization, but the two are separate types, so a value of
    /// one must be converted before it is used as the other.
    /// </summary>
    [Scriptable]
    public enum GainAllocationStrategy
    {
        [Description("Low noise")]
        Noise,
        [Description("High reserve")]
        Reserve
    }

    /// <summary>
    /// BCS drivers keep the obsolete CmrSource and ConfigureCmr members next to their Cmf versions,
    /// so this type stays while old callers remain.
    /// </summary>
    [Scriptable]
    [System.Obsolete("Use CmfSources if you can")]
    public enum CmrSources
    {
        Internal,
        External
    }

    /// <summary>
    /// Input filters offer only these two slopes, while the lock-in filter uses LockInFilterRolloff
    /// with four.
    /// </summary>
    [Scriptable]
    public enum FilterRolloff
    {
        [Description("6 dB/Octave")]
        R6,
        [Description("12 dB/Octave")]
        R12
    }

    [Scriptable]
    public enum LockInFilterRolloff
    {
        [Description("6 dB/Octave")]
        R6,
        [Description("12 dB/Octave")]
        R12,
        [Description("18 dB/Octave")]
        R18,
        [Description("24 dB/Octave")]
        R24
    }

    [Scriptable]
    public enum MeasurementInputConfiguration
    {
        [Description("A-B")]
        Ab,
        A,
        Ground
    }

    [Scriptable]
    public enum CouplingType
    {
        [Description("DC")]
        Dc,
        [Description("AC")]
        Ac
    }

    /// <summary>
    /// None is 0, so a default FilterCornerFrequency means no corner is set; F10 is 1 and F10000 is
    /// 7.
    /// </summary>
    [Scriptable]
    public enum FilterCornerFrequency
    {
        None,
        [Description("10 Hz")]
        F10,
        [Description("30 Hz")]
        F30,
        [Description("100 Hz")]
        F100,
        [Description("300 Hz")]
        F300,
        [Description("1000 Hz")]
        F1000,
        [Description("3000 Hz")]
        F3000,
        [Description("10000 Hz")]
        F10000,
    }

    [Scriptable]
    public enum FilterOptimization
    {
        [Description("Low noise")]
        Noise,
        [Description("High reserve")]
        Reserve
    }

    /// <summary>
    /// Each Description is the data keyword a driver reads; for example DcImmediate is documented
    /// as DATA? MDC. RTIMe also appears under M81Sources.RelativeTime.
    /// </summary>
    [Scriptable]
    public enum M81Measures
    {
        [Description("MDC")]
        DC,
        [Description("MRMS")]
        RMS,
        [Description("MPPeak")]
        PPeak,
        [Description("MNPeak")]
        NPeak,
        [Description("MPTPeak")]
        PeakToPeak,
        [Description("MX")]
        X,
        [Description("MY")]
        Y,
        [Description("MRANge")]
        Range,
        [Description("MOVerload")]
        Overload,
        [Description("MSETtling")]
        Settling,
        [Description("MUNLock")]
        Unlocked,
        [Description("MRFRequency")]
        ReferenceFrequency,
        [Description("RTIMe")]
        RelativeTime,
        [Description("MR")]
        R,
        [Description("MTHeta")]
        Theta
    }

    /// <summary>
    /// Source data keywords, read the same way as M81Measures through the Description text.
    /// </summary>
    [Scriptable]
    public enum M81Sources
    {
        [Description("SAMPlitude")]
        Amplitude,
        [Description("SOFFset")]
        Offset,
        [Description("SFRequency")]
        Frequency,
        [Description("SRANge")]
        Range,
        [Description("SVLimit")]
        VLimit,
        [Description("SILimit")]
        ILimit,
        [Description("RTIMe")]
        RelativeTime
    }

    /// <summary>
    /// Invalid = -1 makes Dc 0 and Ac 1, so default(ResistanceExcitationType) is Dc, not Invalid.
    /// </summary>
    [Scriptable]
    public enum ResistanceExcitationType
    {
        Invalid = -1,
        [Description("DC")]
        Dc,
        [Description("AC")]
        Ac
    }

    [Scriptable]
    public enum ResistanceMode
    {
        Noise,
        Power
    }

    [Scriptable]
    public enum VoltageSenseMode
    {
        [Description("Local (2-wire)")]
        Local,
        [Description("Remote (4-wire)")]
        Remote
    }
}
