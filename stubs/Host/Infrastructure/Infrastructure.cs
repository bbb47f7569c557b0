// Stand-in for the host's infrastructure library (PrisaDex.MLInfrastructure): attributes, math and enum helpers.
namespace PrisaDex.MLInfrastructure
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Reflection;

    /// <summary>Marks a type or member that the host's script engine may call.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    public sealed class ScriptableAttribute : Attribute
    {
    }

    public static class MathHelper
    {
        private const double Tolerance = 1e-9;

        public static double ToRms(double peak) => peak / Math.Sqrt(2);

        public static double FromRms(double rms) => rms * Math.Sqrt(2);

        public static bool AreEqual(this double a, double b) => a.Equals(b) || Math.Abs(a - b) <= Tolerance * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));

        public static bool AreEqual(double a, double b, int digits) => Math.Round(a, digits).Equals(Math.Round(b, digits));

        public static bool AreEqual(this double? a, double? b) => a.HasValue == b.HasValue && (!a.HasValue || AreEqual(a.Value, b.Value));

        public static bool LessThanOrEqual(this double a, double b) => a < b || AreEqual(a, b);

        public static bool IsWithinRange(double value, double minimum, double maximum) => LessThanOrEqual(minimum, value) && LessThanOrEqual(value, maximum);
    }

    public static class EnumExtensions
    {
        /// <summary>The member's Description attribute, else its name.</summary>
        public static string GetDescription(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }

        /// <summary>Each member of an enum type with its description, in declaration order.</summary>
        public static List<KeyValuePair<string, Enum>> ToKeyValueList(this Type enumType)
        {
            return Enum.GetValues(enumType).Cast<Enum>().Select(e => new KeyValuePair<string, Enum>(e.GetDescription(), e)).ToList();
        }
    }
}
