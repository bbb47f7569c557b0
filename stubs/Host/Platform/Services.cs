// Stand-in for the host's services and resources (MCSPlatformCommon.Interfaces, PrisaDex.MCSPlatform.*).
namespace MCSPlatformCommon.Interfaces
{
    using System.ComponentModel;

    public interface IUserPreferences : INotifyPropertyChanged
    {
        int PreferredVoltageDigits { get; set; }

        int PreferredCurrentDigits { get; set; }

        bool MonitorPaneEnabled { get; set; }
    }

    /// <summary>The host's sequence execution service; the drivers and editors take it but call none of its members.</summary>
    public interface IGlobalExecutionService
    {
    }
}

namespace PrisaDex.MCSPlatform.Interfaces
{
    public interface IHelpService
    {
    }
}

namespace PrisaDex.MCSPlatform.Resources
{
    public static class McsPlatformResources
    {
        public static string Instrument_NotSelected => "No instrument is selected.";

        public static string Instrument_NotPresent => "The selected instrument is not present.";

        public static string MeasureFunction_Null => "A measure function must be selected.";

        public static string CurrentRange_Null => "A current range must be selected.";

        public static string VoltageRange_Null => "A voltage range must be selected.";
    }
}
