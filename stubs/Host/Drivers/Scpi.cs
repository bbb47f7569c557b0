// Stand-in for the host's SCPI helpers, status registers and driver exceptions (MCSPlatformCommon.Drivers).
namespace MCSPlatformCommon.Drivers
{
    using System;

    public static partial class ScpiUtilities
    {
        /// <summary>Reads an instrument's boolean reply: 1 or ON is true.</summary>
        public static bool FromScpi(this string reply)
        {
            string text = (reply ?? string.Empty).Trim().ToUpperInvariant();
            return text == "1" || text == "ON" || text == "TRUE";
        }

        public static string ToScpi(this bool value) => value ? "1" : "0";

        /// <summary>A boolean as the script writes it.</summary>
        public static string ToVb(bool value) => value ? "True" : "False";

        /// <summary>An instrument's reply as a value: numbers in the invariant culture, booleans as 1/ON, enums by name.</summary>
        public static T ScpiConvert<T>(this string reply)
        {
            string text = (reply ?? string.Empty).Trim().Trim('"');
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type == typeof(string))
            {
                return (T)(object)text;
            }

            if (type == typeof(bool))
            {
                return (T)(object)FromScpi(text);
            }

            if (type.IsEnum)
            {
                return (T)Enum.Parse(type, text, true);
            }

            return (T)Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    [Flags]
    public enum StatusRegister
    {
        None = 0,
        ErrorEventQueue = 1 << 2,
        QuestionableSummary = 1 << 3,
        MessageAvailable = 1 << 4,
        EventSummary = 1 << 5,
        RequestService = 1 << 6,
        OperationSummary = 1 << 7,
    }

    [Flags]
    public enum StandardEventStatusRegister
    {
        None = 0,
        OperationComplete = 1 << 0,
        QueryError = 1 << 2,
        DeviceSpecificError = 1 << 3,
        ExecutionError = 1 << 4,
        CommandError = 1 << 5,
        PowerOn = 1 << 7,
    }

    public class InstrumentCommunicationException : Exception
    {
        public InstrumentCommunicationException(string instrumentName, string message)
            : base(message) => this.InstrumentName = instrumentName;

        public string InstrumentName { get; }
    }
}
