// Stand-in for the host's infrastructure library (PrisaDex.MLInfrastructure, .Extensions, .Interfaces): attributes,
// math and enum helpers, and the UI dispatcher contract.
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

    public static partial class MathHelper
    {
        private const double Tolerance = 1e-9;

        public static double ToRms(double peak) => peak / Math.Sqrt(2);

        public static double FromRms(this double rms) => rms * Math.Sqrt(2);

        public static bool AreEqual(this double a, double b) => a.Equals(b) || Math.Abs(a - b) <= Tolerance * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));

        /// <summary>Equal to the given number of significant digits (a value is zero only when it is exactly zero).</summary>
        public static bool AreEqual(double a, double b, int digits)
        {
            if (a.Equals(b))
            {
                return true;
            }

            double scale = Math.Max(Math.Abs(a), Math.Abs(b));
            if (double.IsNaN(scale) || double.IsInfinity(scale))
            {
                return false;
            }

            double halfUnit = Math.Pow(10, Math.Floor(Math.Log10(scale)) - digits + 1) / 2;
            return Math.Abs(a - b) < halfUnit;
        }

        public static bool AreEqual(this double? a, double? b) => a.HasValue == b.HasValue && (!a.HasValue || AreEqual(a.Value, b.Value));

        public static bool AreEqual(double? a, double? b, int digits) => a.HasValue == b.HasValue && (!a.HasValue || AreEqual(a.Value, b.Value, digits));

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

namespace PrisaDex.MLInfrastructure.Interfaces
{
    using System;

    /// <summary>Runs work on the UI thread.</summary>
    public interface IDispatcherService
    {
        /// <summary>Queues the action on the UI thread; its failure is the dispatcher's to report.</summary>
        void BeginInvoke(Action action);
    }
}
