// Stand-in for the host's infrastructure helpers (PrisaDex.MLInfrastructure, .PrismExtensions): images,
// serializer known types, property-changed helpers, engineering notation, value-with-units text, container
// extensions, editor region scopes.
namespace PrisaDex.MLInfrastructure
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Windows.Controls;
    using System.Windows.Media.Imaging;

    /// <summary>Loads the palette and node images (WPF resources at Images/ in an assembly); WPF objects are made on Windows only.</summary>
    public static class ImageResourceLoader
    {
        public static Image LoadImageFromAssembly(string assemblyName, string fileName) => CreateImage(PackUri(assemblyName, fileName));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Image LoadCallingAssemblyImage(string fileName) => CreateImage(PackUri(Assembly.GetCallingAssembly().GetName().Name, fileName));

        /// <summary>A node's icon: a bitmap on Windows, null where WPF can't load.</summary>
        public static object LoadBitmapFromAssembly(string assemblyName, string fileName) => OperatingSystem.IsWindows() ? CreateBitmap(PackUri(assemblyName, fileName)) : null;

        /// <summary>A node's icon from the calling assembly's images: a bitmap on Windows, null where WPF can't load.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object LoadCallingAssemblyBitmap(string fileName) => LoadBitmapFromAssembly(Assembly.GetCallingAssembly().GetName().Name, fileName);

        private static Uri PackUri(string assemblyName, string fileName) => new Uri($"pack://application:,,,/{assemblyName};component/Images/{fileName}");

        private static Image CreateImage(Uri uri) => new Image { Source = (BitmapImage)CreateBitmap(uri) };

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object CreateBitmap(Uri uri)
        {
            try
            {
                return new BitmapImage(uri);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>The types the DataContract serializer must know for each container type of a saved sequence.</summary>
    public static class SerializerKnownTypes
    {
        private static readonly Dictionary<Type, List<Type>> Known = new Dictionary<Type, List<Type>>();

        public static void RegisterType(Type containerType, Type knownType)
        {
            lock (Known)
            {
                if (!Known.TryGetValue(containerType, out var types))
                {
                    Known[containerType] = types = new List<Type>();
                }

                if (!types.Contains(knownType))
                {
                    types.Add(knownType);
                }
            }
        }

        public static IReadOnlyList<Type> GetKnownTypes(Type containerType)
        {
            lock (Known)
            {
                return Known.TryGetValue(containerType, out var types) ? types.ToList() : new List<Type>();
            }
        }
    }

    public static partial class Utilities
    {
        public static void AddWeakPropertyChangedHandler(this INotifyPropertyChanged source, PropertyChangedEventHandler handler)
        {
            if (source != null)
            {
                source.PropertyChanged += handler;
            }
        }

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

        public static void RemoveWeakDataErrorInfoChangedHandler(this INotifyDataErrorInfo source, EventHandler<DataErrorsChangedEventArgs> handler)
        {
            if (source != null)
            {
                source.ErrorsChanged -= handler;
            }
        }
    }

    /// <summary>A value written with an SI prefix, e.g. 1.234 k.</summary>
    public readonly partial struct EngineeringNotationWithUnitPrefix
    {
        private static readonly string[] Prefixes = { "f", "p", "n", "µ", "m", string.Empty, "k", "M", "G", "T" };

        public EngineeringNotationWithUnitPrefix(double value, int significantDigits)
        {
            this.Value = value;
            this.SignificantDigits = significantDigits;
        }

        /// <summary>The options the callers name; the value is written as above (significant digits, a space, the prefix) whatever they are.</summary>
        [Flags]
        public enum OptionFlags
        {
            None = 0,
            On = 1,
            Significant = 2,
            MultiplyToEliminateNonZeroDecimals = 4,
            IncludeUnitPrefixSymbol = 8,
            SpaceBetweenValueAndUnitPrefixSymbol = 16,
            EnsureMinimumMantissaPlusDecimal = 32,
            ExcludeSubUnitPrefixes = 64,
        }

        public double Value { get; }

        public int SignificantDigits { get; }

        public static EngineeringNotationWithUnitPrefix ToEngineeringNotationWithUnitPrefix(double value, int significantDigits, OptionFlags options = OptionFlags.None, string supportedPrefixes = null) => new EngineeringNotationWithUnitPrefix(value, significantDigits);

        public override string ToString()
        {
            if (double.IsNaN(this.Value) || double.IsInfinity(this.Value) || this.Value == 0)
            {
                return this.Value.ToString(CultureInfo.CurrentCulture) + " ";
            }

            int exponent = (int)Math.Floor(Math.Log10(Math.Abs(this.Value)) / 3) * 3;
            exponent = Math.Max(-15, Math.Min(12, exponent));
            double scaled = this.Value / Math.Pow(10, exponent);
            int decimals = Math.Max(0, this.SignificantDigits - 1 - (int)Math.Floor(Math.Log10(Math.Abs(scaled))));
            return scaled.ToString("F" + decimals, CultureInfo.CurrentCulture) + " " + Prefixes[(exponent / 3) + 5];
        }
    }

    public static class EngineeringNotationExtensions
    {
        public static EngineeringNotationWithUnitPrefix ToEngineeringNotationWithUnitPrefix(this double value, int significantDigits) => new EngineeringNotationWithUnitPrefix(value, significantDigits);
    }

    /// <summary>The text the host's value-with-units controls show: a value with its SI prefix and no space, e.g. 12.5m.</summary>
    public static class UnitUserControlHelper
    {
        private const string DefaultPrefixes = "pnµmkMG";
        private static readonly string AllPrefixes = "qryzafpnµm kMGTPEZYRQ";

        /// <summary>The (converted) value with the largest allowed prefix that keeps it at 1 or more; empty for no value.</summary>
        public static string GetTextValueHelper(double? value, int significantDigits, Func<double, double> convert, string allowedPrefixes = DefaultPrefixes)
        {
            if (value == null)
            {
                return string.Empty;
            }

            double converted = convert(value.Value);
            if (double.IsNaN(converted) || double.IsInfinity(converted) || converted == 0)
            {
                return Format(converted, significantDigits);
            }

            int exponent = (int)Math.Floor(Math.Log10(Math.Abs(converted)) / 3) * 3;
            while (exponent != 0 && !IsAllowed(exponent, allowedPrefixes))
            {
                exponent += exponent > 0 ? -3 : 3;
            }

            string prefix = exponent == 0 ? string.Empty : AllPrefixes[(exponent / 3) + 10].ToString();
            return Format(converted / Math.Pow(10, exponent), significantDigits) + prefix;
        }

        /// <summary>The (converted) value without a prefix.</summary>
        public static string GetTextValueHelperWithNoPrefix(double value, int significantDigits, Func<double, double> convert) => Format(convert(value), significantDigits);

        private static bool IsAllowed(int exponent, string allowedPrefixes)
        {
            int index = (exponent / 3) + 10;
            return index >= 0 && index < AllPrefixes.Length && (allowedPrefixes ?? string.Empty).IndexOf(AllPrefixes[index]) >= 0;
        }

        private static string Format(double value, int significantDigits) => value.ToString("G" + Math.Max(1, significantDigits), CultureInfo.CurrentCulture);
    }
}

namespace PrisaDex.MLInfrastructure.PrismExtensions
{
    using System;
    using PrisaDex.MLInfrastructure.Enums;
    using PrisaDex.MLInfrastructure.Interfaces;
    using Prism.Ioc;
    using Prism.Regions;

    public static class ContainerProviderExtensions
    {
        /// <summary>Each resolve of T calls the factory.</summary>
        public static void RegisterCustomFactory<T>(this IContainerProvider containerProvider, Func<T> factory)
        {
            ((IContainerRegistry)containerProvider).Register(typeof(T), () => factory());
        }
    }

    public static class NavigationUtility
    {
        /// <summary>Logs a navigation that did not reach its target.</summary>
        public static void Callback(NavigationResult result)
        {
            if (result.Result != true)
            {
                ContainerLocator.Container?.Resolve<ILoggerFacade>().Log($"Navigation to {result.Context?.Uri} failed", Category.Warn);
            }
        }
    }

    /// <summary>What a step editor hands back to the host when it is left.</summary>
    public class NavigationReturnParameter
    {
        public object ReturnValue { get; set; }
    }

    /// <summary>An editor that asks the host for a region manager of its own (its result tabs have their own regions).</summary>
    public interface ICreateRegionManagerScope
    {
        bool CreateRegionManagerScope { get; }
    }
}
