// Stand-in for the host's system configuration service: the active configuration holds the devices added to the host.
namespace PrisaDex.MCSPlatform.Host
{
    using PrisaDex.MCSPlatform.Interfaces;

    public sealed class SystemConfigurationDataService : ISystemConfigurationDataService
    {
        public SystemConfiguration ActiveConfiguration { get; } = new SystemConfiguration();

        /// <summary>No configuration is being edited here.</summary>
        public SystemConfiguration WorkingConfiguration => null;
    }
}
