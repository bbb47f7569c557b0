using System.IO;
using System.Runtime.Serialization;
using PrisaDex.MCSPlatform.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrisaDex.Tests
{
    /// <summary>Starts the stand-in host with the project's modules, as the example does.</summary>
    internal static class TestHost
    {
        public static StandInHost Start()
        {
            var host = new StandInHost();
            host.LoadModules(typeof(Sources.M81SourceModule), typeof(Measures.M81MeasureModule), typeof(M81SourceMeasureSystemModule), typeof(ElectricalMeasurementsModule), typeof(Ls155Module));
            return host;
        }

        /// <summary>The settings of a module on a channel of the named M81, with any other settings the caller makes.</summary>
        public static System.Action<MCSPlatformCommon.Settings.DeviceSettings> OnChannel(string hostName, string channel, System.Action<MCSPlatformCommon.Settings.DeviceSettings> configure = null) => settings =>
        {
            var hosted = (M81HostedSettings)settings.CurrentInterfaceSettings;
            hosted.HostDeviceName = hostName;
            hosted.SelectedChannelName = channel;
            configure?.Invoke(settings);
        };

        /// <summary>Saves and loads an object through the DataContract serializer.</summary>
        public static T RoundTrip<T>(T value, params System.Type[] knownTypes)
        {
            var serializer = new DataContractSerializer(typeof(T), knownTypes);
            using var stream = new MemoryStream();
            serializer.WriteObject(stream, value);
            stream.Position = 0;
            return (T)serializer.ReadObject(stream);
        }

        /// <summary>What the call gives under a culture whose decimal separator is a comma.</summary>
        public static T InCommaCulture<T>(System.Func<T> call)
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                return call();
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>Saves and loads a sequence as the host does, with the known types the modules registered.</summary>
        public static PrisaDex.MCSPlatform.Sequence.Models.ProfileSequence SaveAndLoad(PrisaDex.MCSPlatform.Sequence.Models.ProfileSequence sequence)
        {
            using var stream = new MemoryStream();
            sequence.Save(stream);
            stream.Position = 0;
            return PrisaDex.MCSPlatform.Sequence.Models.ProfileSequence.Load(stream);
        }
    }
}
