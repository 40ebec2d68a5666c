/*
 * Reads a string field that the JSON may give as a single string, an array of strings or null. It
 * always yields a trimmed string and never null.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Utility
{
    /// <summary>
    /// 欄位值可能是字串 / 字串陣列兩種格式
    /// 字串陣列時取第一個非空的字串
    /// </summary>
    public sealed class FirstStringConverter : JsonConverter
    {
        /// <summary>
        /// Setting CanWrite to false keeps the serializer from calling WriteJson when writing.
        /// </summary>
        public override bool CanWrite => false;
        public override bool CanConvert(Type objectType) => objectType == typeof(string);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.String:
                    return (reader.Value as string ?? string.Empty).Trim();

                case JsonToken.StartArray:
                    // Loading the JArray consumes the whole array, so the reader ends past it.
                    // Non-string elements are skipped; for ["", 5, " pose "] the result is "pose".
                    JArray array = JArray.Load(reader);
                    foreach (JToken item in array)
                    {
                        if (item.Type == JTokenType.String)
                        {
                            string candidate = ((string)item)?.Trim();
                            if (!string.IsNullOrEmpty(candidate))
                                return candidate;
                        }
                    }
                    return string.Empty;

                case JsonToken.Null:
                    return string.Empty;

                // Numbers, booleans and objects are rejected rather than converted.
                default:
                    throw new JsonSerializationException($"字串欄位收到非預期的 JSON 型別：{reader.TokenType}");
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException("FirstStringConverter 只用於讀取資料表");
        }
    }
}
