using System;
using System.Collections.Generic;
using System.Linq;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex
{
    /// <summary>
    /// Maps data-item codes such as SAM5 to value type, payload size, display name and script
    /// statement. Every lookup keys on the first three characters of the code, upper-cased, so the
    /// trailing channel digit is ignored.
    /// </summary>
    public static class M81DataItems
    {
        /// <summary>
        ///     Lazily load the dictionary to avoid needing to create the Source/Measure dictionaries.
        /// </summary>
        private static IReadOnlyDictionary<string, Type> typeDictionary;

        /// <summary>
        ///     Lazily load the dictionary to avoid needing to create the Source/Measure dictionaries.
        /// </summary>
        private static IReadOnlyDictionary<string, string> streamColumnDictionary;

        /// <summary>
        ///     Lazily load the dictionary to avoid needing to create the Source/Measure dictionaries.
        /// </summary>
        private static IReadOnlyDictionary<string, string> syncSourceColumnDictionary;

        /// <summary>
        ///     Lazily load the dictionary to avoid needing to create the Source/Measure dictionaries.
        /// </summary>
        private static IReadOnlyDictionary<string, string> syncMeasureColumnDictionary;

        /// <summary>
        ///     Lazily load the dictionary to avoid needing to create the Source/Measure dictionaries.
        /// </summary>
        private static IReadOnlyDictionary<string, string> streamSourceColumnDictionary;

        /// <summary>
        ///     Lazily load the dictionary to avoid needing to create the Source/Measure dictionaries.
        /// </summary>
        private static IReadOnlyDictionary<string, string> streamMeasureColumnDictionary;

        /// <summary>
        /// Built lazily on first use by BuildAddStatement, like the other lookups here. None of the
        /// lazy fields is guarded by a lock, so two threads racing on first use may each build a
        /// copy; the last assignment wins.
        /// </summary>
        private static IReadOnlyDictionary<string, string> addStatementDictionary;

        /// <summary>
        ///     Source name to friendly Source name lookup.
        /// </summary>
        public static IReadOnlyDictionary<string, string> SyncFriendlySourceNameDictionary =>
            syncSourceColumnDictionary ?? (syncSourceColumnDictionary = BuildSyncFriendlySourceNameDictionary());

        /// <summary>
        ///     Measure name to friendly Measure name lookup.
        /// </summary>
        public static IReadOnlyDictionary<string, string> SyncFriendlyMeasureNameDictionary
            => syncMeasureColumnDictionary ?? (syncMeasureColumnDictionary = BuildSyncFriendlyMeasureNameDictionary());

        /// <summary>
        ///     Source name to friendly Source name lookup.
        /// </summary>
        public static IReadOnlyDictionary<string, string> StreamFriendlySourceNameDictionary =>
            streamSourceColumnDictionary ?? (streamSourceColumnDictionary = BuildSyncFriendlySourceNameDictionary(true));

        /// <summary>
        ///     Measure name to friendly Measure name lookup.
        /// </summary>
        public static IReadOnlyDictionary<string, string> StreamFriendlyMeasureNameDictionary
            => streamMeasureColumnDictionary ??
               (streamMeasureColumnDictionary = BuildSyncFriendlyMeasureNameDictionary(true));

        /// <summary>
        ///     Data Item name to friendly name lookup.
        /// </summary>
        public static IReadOnlyDictionary<string, string> StreamFriendlyNameDictionary =>
            streamColumnDictionary ?? (streamColumnDictionary = BuildStreamFriendlyNameDictionary());

        /// <summary>
        ///     Converts a Data Item string into a type for use in Scripting.
        /// </summary>
        /// <param name="dataItem">The Data Item string. e.g. SAM5</param>
        /// <returns>A System.Type that represents the type of the Data Item.</returns>
        /// <exception cref="ArgumentException">
        ///     Thrown when the string cannot be parsed to a type. This is most likely caused by
        ///     mis-typed strings as parameters.
        /// </exception>
        public static Type LookupType(string dataItem)
        {
            // Lazy loading 
            if (typeDictionary == null)
            {
                // Two-letter keys such as MX, MY and MR are matched once GetLookupName drops the
                // trailing channel digit, so "MX1" becomes "MX".
                typeDictionary = BuildTypeDictionary();
            }

            try
            {
                // A null dataItem throws NullReferenceException from GetLookupName, not the
                // ArgumentException below.
                return typeDictionary[GetLookupName(dataItem)];
            }
            catch (KeyNotFoundException)
            {
                // Turns the dictionary miss into an ArgumentException that names the caller's
                // original string, not the truncated key.
                throw new ArgumentException($"'{dataItem}' is not a known stream data item");
            }
        }

        /// <summary>
        ///     Converts a data item string into a friendly-name string for use in host-script correlation.
        /// </summary>
        /// <param name="dataItem">the Data Item string. e.g. SAM5</param>
        /// <returns>A friendly name of the data item, as a string. e.g. Amplitude</returns>
        /// <exception cref="ArgumentException">
        ///     Thrown when the string cannot be parsed to a friendly name. This is most likely
        ///     caused by mis-typed strings as parameters.
        /// </exception>
        public static string LookupFriendlyName(string dataItem)
        {
            try
            {
                // Same three-character lookup rule as LookupType. "sam5" and "SAM5" both resolve
                // to "Amplitude".
                return StreamFriendlyNameDictionary[GetLookupName(dataItem)];
            }
            catch (KeyNotFoundException)
            {
                throw new ArgumentException($"'{dataItem}' is not a known stream data item");
            }
        }

        /// <summary>
        ///     Converts a given type to it's respective byte size in the stream payload.
        /// </summary>
        /// <param name="itemType">The type object retreived through LookupType(dataItem)</param>
        /// <returns>byte size of the item in the stream payload</returns>
        /// <exception cref="NotImplementedException">
        ///     Thrown for all types we dont have a steam data type defined for.
        /// </exception>
        public static int LookupSize(Type itemType)
        {
            // A bool is sent as one byte. A record of SAM (double), SRA (float) and SVL (bool)
            // therefore takes 8 + 4 + 1 = 13 bytes.
            if (itemType == typeof(double)) return sizeof(double);
            if (itemType == typeof(bool)) return sizeof(byte);
            if (itemType == typeof(float)) return sizeof(float);
            throw new NotImplementedException("This type is not implemented");
        }

        /// <summary>
        /// Each item type gives the data type of its results column. Any other type throws,
        /// matching LookupSize.
        /// </summary>
        public static DataType LookupDataType(Type itemType)
        {
            if (itemType == typeof(double)) return DataType.Double;
            if (itemType == typeof(float)) return DataType.Float;
            if (itemType == typeof(bool)) return DataType.Boolean;
            throw new NotImplementedException("This type is not implemented");
        }

        public static string BuildAddStatement(string dataItem, ushort channel)
        {
            if (addStatementDictionary == null)
            {
                addStatementDictionary = BuildAddStatementDictionary();
            }

            var name = GetLookupName(dataItem);
            // Unlike LookupType, an unknown code here throws KeyNotFoundException, not
            // ArgumentException.
            var addStatementSegment = addStatementDictionary[name];
            // Only the key's first letter picks the command. RTI does not start with S, so it goes
            // through AddMeasureItem, consistent with its M81Measures segment.
            var addCommand = (name.StartsWith("S")) ? "AddSourceItem" : "AddMeasureItem";

            // Example: ("SAM1", 2) gives "AddSourceItem(M81Sources.Amplitude, 2)".
            return $"{addCommand}({addStatementSegment}, {channel})";
        }

        /// <summary>
        ///     This builds the lookup name for the given data item (the first three characters, upper-cased e.g. SAM,
        ///     MDC)
        /// </summary>
        /// <param name="dataItem">The data item name. e.g. SAM5</param>
        /// <returns>The name of the item. e.g. SAM</returns>
        private static string GetLookupName(string dataItem)
        {
            // At most three characters are kept and any trailing digits are dropped. "mx" and "MX1"
            // become "MX", while "SAM5" becomes "SAM".
            return (dataItem.Length > 3 ? dataItem.Substring(0, 3) : dataItem).ToUpper()
                .TrimEnd("0123456789".ToCharArray());
        }

        /// <summary>
        /// Keys here must match those in the friendly-name and add-statement dictionaries. A code
        /// missing from one of them passes one lookup but fails another.
        /// </summary>
        private static IReadOnlyDictionary<string, Type> BuildTypeDictionary()
        {
            var dict = new Dictionary<string, Type>
            {
                // Source data items
                {"SAM", typeof(double)},
                {"SOF", typeof(double)},
                {"SFR", typeof(double)},
                {"SRA", typeof(float)},
                {"SVL", typeof(bool)},
                {"SIL", typeof(bool)},
                // Measure Data Items
                {"MDC", typeof(double)},
                {"MRM", typeof(double)},
                {"MPP", typeof(double)},
                {"MNP", typeof(double)},
                {"MPT", typeof(double)},
                {"MX", typeof(double)},
                {"MY", typeof(double)},
                {"MRA", typeof(float)},
                {"MOV", typeof(bool)},
                {"MSE", typeof(bool)},
                {"MUN", typeof(bool)},
                {"MRF", typeof(double)},
                {"RTI", typeof(double)},
                {"MR", typeof(double)},
                {"MTH", typeof(double)}
            };
            return dict;
        }

        private static IReadOnlyDictionary<string, string> BuildStreamFriendlyNameDictionary()
        {
            var dict = new Dictionary<string, string>
            {
                { "SAM", "Amplitude" },
                { "SOF", "Offset" },
                { "SFR", "Frequency" },
                { "SRA", "Range" },
                { "SVL", "V Limit" },
                { "SIL", "I Limit" },
                // Measure Data Items
                { "MDC", "DC" },
                { "MRM", "RMS" },
                { "MPP", "Pos Peak" },
                { "MNP", "Neg Peak" },
                { "MPT", "Peak to Peak" },
                { "MX", "X" },
                { "MY", "Y" },
                { "MRA", "Range" },
                { "MOV", "Overload" },
                { "MSE", "Settling" },
                { "MUN", "Unlocked" },
                { "MRF", "Ref Frequency" },
                { "RTI", "Relative Time" }
            };
            // MR and MTH are added after the initializer. Adding an existing key here would throw
            // ArgumentException on first build.
            dict.Add("MR", "R");
            dict.Add("MTH", "ϴ");
            return dict;
        }

        private static IReadOnlyDictionary<string, string> BuildSyncFriendlySourceNameDictionary(bool includeRelativeTime = false)
        {
            // Built from the stream dictionary, so it inherits its keys. Example: SAM becomes
            // "Source Amplitude".
            var dict = StreamFriendlyNameDictionary
                .Where(entry => entry.Key.StartsWith("S")).ToDictionary(
                    entry => entry.Key,
                    entry => $"Source {entry.Value}");

            if (includeRelativeTime)
            {
                // RTI starts with neither S nor M, so it is added separately and keeps its plain
                // name, "Relative Time", with no Source or Measure prefix.
                dict.Add("RTI", StreamFriendlyNameDictionary["RTI"]);
            }

            return dict;
        }

        private static IReadOnlyDictionary<string, string> BuildSyncFriendlyMeasureNameDictionary(bool includeRelativeTime = false)
        {
            // Measure display names gain a "Measure " prefix. Example: MTH becomes "Measure ϴ".
            var dict = StreamFriendlyNameDictionary
                .Where(entry => entry.Key.StartsWith("M"))
                .ToDictionary(entry => entry.Key, entry => $"Measure {entry.Value}");

            if (includeRelativeTime)
            {
                dict.Add("RTI", StreamFriendlyNameDictionary["RTI"]);
            }

            return dict;
        }

        private static IReadOnlyDictionary<string, string> BuildAddStatementDictionary()
        {
            var sources = "M81Sources";
            var measures = "M81Measures";
            var dict = new Dictionary<string, string>
            {
                // Source data items
                {"SAM", $"{sources}.Amplitude"},
                {"SOF", $"{sources}.Offset"},
                {"SFR", $"{sources}.Frequency"},
                {"SRA", $"{sources}.Range"},
                {"SVL", $"{sources}.VLimit"},
                {"SIL", $"{sources}.ILimit"},
                // Measure Data Items
                {"MDC", $"{measures}.DC"},
                {"MRM", $"{measures}.RMS"},
                {"MPP", $"{measures}.PPeak"},
                {"MNP", $"{measures}.NPeak"},
                {"MPT", $"{measures}.PeakToPeak"},
                {"MX", $"{measures}.X"},
                {"MY", $"{measures}.Y"},
                {"MRA", $"{measures}.Range"},
                {"MOV", $"{measures}.Overload"},
                {"MSE", $"{measures}.Settling"},
                {"MUN", $"{measures}.Unlocked"},
                {"MRF", $"{measures}.ReferenceFrequency"},
                {"RTI", $"{measures}.RelativeTime"},
                {"MR", $"{measures}.R"},
                {"MTH", $"{measures}.Theta"}
            };
            return dict;
        }
    }
}
