// Stand-in for the host's helpers (PrisaDex.MLInfrastructure): the handler and notation forms the M81 measure view
// models call. The host holds these handlers weakly; here they are plain subscriptions.
namespace PrisaDex.MLInfrastructure
{
    using System.ComponentModel;

    public static partial class Utilities
    {
        public static void RemoveWeakPropertyChangedHandler(this INotifyPropertyChanged source, PropertyChangedEventHandler handler)
        {
            if (source != null)
            {
                source.PropertyChanged -= handler;
            }
        }
    }

    public readonly partial struct EngineeringNotationWithUnitPrefix
    {
        public static EngineeringNotationWithUnitPrefix ToEngineeringNotationWithUnitPrefix(double value, int significantDigits) => new EngineeringNotationWithUnitPrefix(value, significantDigits);
    }
}
