// Stand-in for the host's system configuration (PrisaDex.MCSPlatform.Interfaces): the devices the user has added,
// which the steps and their editors choose from.
namespace PrisaDex.MCSPlatform.Interfaces
{
    using MCSPlatformCommon.Models;

    public interface ISystemConfigurationDataService
    {
        SystemConfiguration ActiveConfiguration { get; }
    }

    /// <summary>A configuration of devices.</summary>
    public class SystemConfiguration
    {
        public DeviceMetadataCollection Devices { get; } = new DeviceMetadataCollection();
    }
}

namespace PrisaDex.MCSPlatform.Host
{
    using PrisaDex.MCSPlatform.Interfaces;

    /// <summary>The active configuration holds the devices added to the host.</summary>
    public sealed class SystemConfigurationDataService : ISystemConfigurationDataService
    {
        public SystemConfiguration ActiveConfiguration { get; } = new SystemConfiguration();
    }
}
