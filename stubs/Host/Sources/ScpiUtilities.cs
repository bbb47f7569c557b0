// Stand-in for the host's SCPI helpers (MCSPlatformCommon.Drivers), the enum forms the M81 source modules call: an
// enum written by name and read back by name or by the instrument's short form.
namespace MCSPlatformCommon.Drivers
{
    using System;
    using System.Linq;

    public static partial class ScpiUtilities
    {
        /// <summary>Writes an enum member as its name in capitals, e.g. S1, DC, INTERNAL.</summary>
        public static string ToScpi(this Enum value) => value.ToString().ToUpperInvariant();

        /// <summary>
        /// Reads an enum member from a reply: its name, or the short form the instrument answers with (the start of the
        /// name, e.g. INT for Internal, SIN for Sine).
        /// </summary>
        public static T FromScpi<T>(this string reply)
            where T : struct, Enum
        {
            string text = (reply ?? string.Empty).Trim().Trim('"');
            if (Enum.TryParse(text, true, out T value) && Enum.IsDefined(typeof(T), value))
            {
                return value;
            }

            foreach (T member in Enum.GetValues(typeof(T)).Cast<T>())
            {
                if (text.Length > 0 && member.ToString().StartsWith(text, StringComparison.OrdinalIgnoreCase))
                {
                    return member;
                }
            }

            throw new FormatException($"The reply \"{reply}\" names no {typeof(T).Name}.");
        }
    }
}

namespace MCSPlatformCommon.Drivers
{
    using System;

    /// <summary>The instrument reported a SCPI error for a command.</summary>
    public class ScpiErrorException : Exception
    {
        public ScpiErrorException(string message)
            : base(message)
        {
        }
    }
}
