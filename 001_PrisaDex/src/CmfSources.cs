using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    /// <summary>
    /// CMF reference options.
    /// </summary>
    [Scriptable]
    public enum CmfSources
    {
        /// <summary>
        /// Internal oscillator
        /// </summary>
        Internal,
        /// <summary>
        /// External reference
        /// </summary>
        External,
    }
}
