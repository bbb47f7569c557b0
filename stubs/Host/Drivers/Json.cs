// Stand-in for the host's JSON converter of AcValueMode (MCSPlatformCommon.Drivers): written by name, read by name or number.
namespace MCSPlatformCommon.Drivers
{
    using System;
    using Newtonsoft.Json;

    public class AcValueModeJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(AcValueMode) || objectType == typeof(AcValueMode?);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(value?.ToString());

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    return objectType == typeof(AcValueMode) ? AcValueMode.Peak : (object)null;
                case JsonToken.Integer:
                    return (AcValueMode)Convert.ToInt32(reader.Value);
                default:
                    return Enum.Parse(typeof(AcValueMode), reader.Value.ToString(), true);
            }
        }
    }
}
