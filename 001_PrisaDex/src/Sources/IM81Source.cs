using MCSPlatformCommon.Drivers;

namespace PrisaDex.Sources
{
    /// <summary>
    /// A source module that a sequence step can pick and sweep: the common source settings, the
    /// sweep API and the host's general source contract.
    /// </summary>
    public interface IM81Source : IM81SourceDriverBase, IM81SourceSweepApi, ISource
    {
    }
}
