// Stand-in for the host's SCPI helpers (MCSPlatformCommon.Drivers), the enum forms the M81 measure modules call as
// extensions: an enum written by name and read back by name or by the instrument's short form (e.g. LIA).
namespace MCSPlatformCommon.Drivers
{
    using System;

    public static partial class ScpiUtilities
    {
        /// <summary>An enum member as the instrument takes it: its name in capitals.</summary>
        public static string ToScpi(this Enum value) => value.ToString().ToUpperInvariant();

        /// <summary>Reads an enum reply: the member's name, or the short form the instrument answers with.</summary>
        public static T FromScpi<T>(this string reply)
            where T : struct, Enum
        {
            string text = (reply ?? string.Empty).Trim().Trim('"');
            if (Enum.TryParse(text, true, out T value) && Enum.IsDefined(typeof(T), value))
            {
                return value;
            }

            foreach (T member in Enum.GetValues(typeof(T)))
            {
                if (text.Length > 0 && member.ToString().StartsWith(text, StringComparison.OrdinalIgnoreCase))
                {
                    return member;
                }
            }

            throw new FormatException($"'{text}' is not a {typeof(T).Name}.");
        }
    }
}
