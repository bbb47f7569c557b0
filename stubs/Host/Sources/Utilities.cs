// Stand-in for the host's event helpers (PrisaDex.MLInfrastructure.Utilities): the handler forms the M81 source view
// models call. The host holds these handlers weakly; here they are plain subscriptions.
namespace PrisaDex.MLInfrastructure
{
    using System;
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

        public static void AddWeakDataErrorInfoChangedHandler(this INotifyDataErrorInfo source, EventHandler<DataErrorsChangedEventArgs> handler)
        {
            if (source != null)
            {
                source.ErrorsChanged += handler;
            }
        }
    }
}
