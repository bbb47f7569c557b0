/*
 * Contract for a balanced current source. It covers current amplitude and range, output
 * protection, coupling, guards and common-mode control, built on the shared source driver and the
 * sweep API. The older Cmr members and the newer Cmf members cover the same setting. The Cmr ones
 * carry Obsolete, so new callers should use the Cmf ones.
 */
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Sources
{
    public interface IM81BcsBalancedCurrentSourceDriver : IM81SourceDriverBase, IM81SourceSweepApi
    {
        /// <summary>
        /// SOURce:CURRent:AMPlitude
        /// </summary>
        double CurrentAmplitude { get; set; }

        /// <summary>
        /// SOURce:CURRent:RANGe:AUTO
        /// </summary>
        bool AutoRangeEnabled { get; set; }

        /// <summary>
        /// SOURce:CURRent:RANGe
        /// </summary>
        double CurrentRange { get; set; }

        /// <summary>
        /// OUTPut:CURRent:PROTection:STATe
        /// </summary>
        bool DisableOnCompliance { get; set; }

        /// <summary>
        /// OUTPut:COUPling:AUTO
        /// </summary>
        bool CouplingAuto { get; set; }

        /// <summary>
        /// OUTPut:COUPling
        /// </summary>
        CouplingType Coupling { get; set; }

        /// <summary>
        /// OUTPut:GUARd:STATe
        /// </summary>
        bool GuardsEnabled { get; set; }

        /// <summary>
        /// Old name for the common-mode source; use CmfSource in new code.
        /// </summary>
        [System.Obsolete("Use CmfSource instead.")]
        CmrSources CmrSource { get; set; }

        CmfSources CmfSource { get; set; }

        /// <summary>
        /// Old name for the common-mode state; use CmfEnabled in new code.
        /// </summary>
        [System.Obsolete("Use CmfEnabled instead.")]
        bool CmrEnabled { get; set; }

        bool CmfEnabled { get; set; }

        /// <summary>
        /// Obsolete form of ConfigureCmf, taking a CmrSources value instead of CmfSources.
        /// </summary>
        [System.Obsolete("Use ConfigureCmf instead.")]
        void ConfigureCmr(
            CmrSources cmrSource,
            bool cmrState = true);

        /// <summary>
        /// Sets source and state in one call; when only the source is passed, cmfState is true.
        /// </summary>
        void ConfigureCmf(
            CmfSources cmfSource,
            bool cmfState = true);
    }
}
