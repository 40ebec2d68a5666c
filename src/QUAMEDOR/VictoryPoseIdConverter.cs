/*
 * Reads a JSON int field that may arrive as an integer token or a string, always yielding an int.
 * Strings keep only the digits before the first '-' and must parse to a positive number. Other
 * tokens, and failed parses, give 0. Writing emits the int, or 0 for any other value.
 */
using Utility;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QUAMEDOR
{
    /// <summary>
    /// VictoryPoseId 相容轉換器。
    /// 後端可能送 int 或 "Animation-PoseType" 字串，本轉換器統一轉為 int，
    /// 解析失敗或格式異常一律 fallback 0。
    /// 先取 '-' 之前的數字、再 TryParse。
    /// </summary>
    public sealed class VictoryPoseIdConverter : JsonConverter
    {
        private const char TargetSeparator = '-';

        public override bool CanConvert(System.Type objectType)
        {
            return objectType == typeof(int);
        }

        public override object ReadJson(
            JsonReader reader,
            System.Type objectType,
            object existingValue,
            JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Integer:
                    // Integer tokens pass through unchanged, with no positivity check: -3 stays
                    // -3, while the string "-3" gives 0.
                    return System.Convert.ToInt32(reader.Value);
                case JsonToken.String:
                    return ParsePoseId(reader.Value as string);
                default:
                    // Null, float, boolean and any other token types all read as 0.
                    return 0;
            }
        }

        public override void WriteJson(
            JsonWriter writer,
            object value,
            JsonSerializer serializer)
        {
            // Any value that is not a boxed int is written as 0.
            writer.WriteValue(value is int i ? i : 0);
        }

        /// <summary>
        /// 解析 "Animation-PoseType" 為 PoseId。
        /// </summary>
        public static int ParsePoseId(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return 0;
            }

            var trimmed = raw.Trim();
            var separatorIndex = trimmed.IndexOf(TargetSeparator);
            if (separatorIndex >= 0)
            {
                // "12-3" keeps "12"; "-5" keeps an empty string, which then fails to parse.
                trimmed = trimmed.Substring(0, separatorIndex);
            }

            // Zero, negatives and non-numbers all give 0; " 7 " is trimmed and gives 7.
            if (!int.TryParse(trimmed, out var poseId) || poseId <= 0)
            {
                return 0;
            }

            return poseId;
        }
    }
}
