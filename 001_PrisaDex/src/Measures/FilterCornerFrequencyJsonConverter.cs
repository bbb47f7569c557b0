using Newtonsoft.Json;
using System;

namespace PrisaDex.Measures
{
    /// <summary>
    /// Converts <see cref="FilterCornerFrequency"/> to and from its string representation.
    /// </summary>
    public class FilterCornerFrequencyJsonConverter : JsonConverter<FilterCornerFrequency>
    {
        /// <inheritdoc />
        public override void WriteJson(JsonWriter writer, FilterCornerFrequency value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }

        /// <inheritdoc />
        /// <exception cref="ArgumentException">'reader.Value' was a non-empty string that could not be parsed</exception>
        /// <exception cref="OverflowException">'reader.Value' is outside the range of the underlying type.</exception>
        public override FilterCornerFrequency ReadJson(JsonReader reader, Type objectType, FilterCornerFrequency existingValue,
            bool hasExistingValue, JsonSerializer serializer)
        {
            // A null token with no existing value reads as None.
            if (!hasExistingValue && reader.TokenType == JsonToken.Null)
            {
                return FilterCornerFrequency.None;
            }

            var stringValue = (string)reader.Value;

            // A null or empty token also reads as None rather than failing to parse.
            if (string.IsNullOrEmpty(stringValue))
            {
                return FilterCornerFrequency.None;
            }

            if (stringValue == "F30000")
            {
                return FilterCornerFrequency.F10000;
            }

            // Parsing ignores case, so "f10000" and "F10000" give the same value. An unknown name
            // throws ArgumentException.
            return (FilterCornerFrequency) Enum.Parse(typeof(FilterCornerFrequency), stringValue, true);
        }
    }
}
