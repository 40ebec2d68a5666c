/*
 * Parses data-table JSON with Newtonsoft.Json so that unknown members and field errors are logged,
 * counted and skipped, and do not fail the table. When a table has field errors it is recorded as
 * "FieldError" in the TableCheck list. A table that fails entirely is recorded as "False", and the
 * methods return false or an empty list. EmptyAsZeroIntConverter reads int fields leniently,
 * turning null, blank strings, booleans and numeric strings into int values, and throws only for
 * non-numeric text or non-scalar tokens.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 資料表 JSON 解析工具。
    /// 改成 Newtonsoft.Json 後「容錯」不再是免費贈品 —— JsonUtility/JsonReader 原本會回報
    /// 未知欄位並跳過、欄位不齊也不會掛，但 Newtonsoft 預設是嚴格的（abort on unknown member /
    /// missing ctor param）。因此每一個資料表解析都必須經過這裡：
    /// 伺服器回傳一份與前一版模型不符的舊資料時，只有那一張表會壞、而且會被記錄，
    /// 不能讓整個靜態資料庫一起垮掉（關鍵路徑）。
    /// </summary>
    public static class TableJson
    {
        /// <summary>
        /// 將 JSON 填入既有的資料表物件（取代 JsonReader.ParseTempJson 的用法）。
        /// 遇到單一欄位解析失敗也整表保留、不再 TempJson.Clear() 把遊戲清空。
        /// </summary>
        public static bool PopulateObject(string json, object target, string tableName)
        {
            // Empty JSON or a null target returns false without adding a TableCheck entry.
            if (string.IsNullOrEmpty(json) || target == null)
            {
                return false;
            }

            // Each call has its own counter, which the Error lambda captures.
            var fieldErrorCount = 0;
            var settings = new JsonSerializerSettings
            {
                MissingMemberHandling = MissingMemberHandling.Ignore,
                Error = (_, args) =>
                {
                    fieldErrorCount++;
                    Debug.LogError($"[TableJson] {tableName} 欄位解析失敗已略過：{args.ErrorContext.Path} / {args.ErrorContext.Error.Message}");
                    args.ErrorContext.Handled = true;  // 單一欄位失敗不能讓整表被刪
                }
            };

            try
            {
                // Only members present in the JSON are assigned; any other members of target keep
                // their existing values.
                JsonConvert.PopulateObject(json, target, settings);
                // Partial success still returns true; the table is recorded as FieldError instead
                // of False.
                if (fieldErrorCount > 0)
                {
                    Singleton<TableCheck>.Inst.CheckTableList.Add($"{tableName} _ FieldError");
                    Debug.LogError($"[TableJson] {tableName} 共 {fieldErrorCount} 個欄位解析失敗，其餘欄位照常載入");
                }
                return true;
            }
            catch (Exception ex)
            {
                Singleton<TableCheck>.Inst.CheckTableList.Add($"{tableName} _ False");
                Debug.LogError($"[TableJson] {tableName} 整表解析失敗，改用預設值：{ex}");
                return false;
            }
        }

        /// <summary>
        /// 解析表頭為陣列的資料表，回傳可作業的清單（不再只是驗證後回傳原字串）。
        /// </summary>
        public static List<T> DeserializeList<T>(string data, string tableName)
        {
            // Empty input returns an empty list without adding a TableCheck entry.
            if (string.IsNullOrEmpty(data))
            {
                return new List<T>();
            }

            var fieldErrorCount = 0;
            var settings = new JsonSerializerSettings
            {
                MissingMemberHandling = MissingMemberHandling.Ignore,
                Error = (_, args) =>
                {
                    fieldErrorCount++;
                    Debug.LogError($"[TableJson] {tableName} 欄位解析失敗已略過：{args.ErrorContext.Path} / {args.ErrorContext.Error.Message}");
                    args.ErrorContext.Handled = true;
                }
            };

            try
            {
                // A JSON null literal makes DeserializeObject return null, which becomes an empty
                // list here.
                var result = JsonConvert.DeserializeObject<List<T>>(data, settings) ?? new List<T>();
                // 單一元素解析失敗時會留下 null 元素，當場剔除。
                result.RemoveAll(item => item == null);
                if (fieldErrorCount > 0)
                {
                    Singleton<TableCheck>.Inst.CheckTableList.Add($"{tableName} _ FieldError");
                    Debug.LogError($"[TableJson] {tableName} 共 {fieldErrorCount} 個欄位解析失敗，其餘資料照常載入");
                }
                return result;
            }
            catch (Exception ex)
            {
                Singleton<TableCheck>.Inst.CheckTableList.Add($"{tableName} _ False");
                Debug.LogError($"[TableJson] {tableName} 整表解析失敗，改用空表：{ex}");
                return new List<T>();
            }
        }
    }

    /// <summary>
    /// 整數欄位空字串容錯（讀取端，不改動資料表本身）。
    /// </summary>
    /// <remarks>
    /// 後端手調的 CSV→JSON 裡部分整數欄位是空字串。舊的 JsonUtility 會靜默丟棄那個欄位
    /// （預設 0），只有遞減欄位因程式會結構檢查而設下限，其餘欄位全程無聲；Newtonsoft.Json 改成嚴格
    /// 解析 "" 時會直接拒絕整筆 / 整表（RainbowCID 實機、Resources.Load 路徑的世界表）。
    /// 0 與「未設定」在消費端等價（下限夾值、<=0 判斷、==id 查表皆同義），真實型別錯誤
    /// （"abc"、物件）仍照常報錯。
    /// </remarks>
    public sealed class EmptyAsZeroIntConverter : JsonConverter
    {
        /// <summary>
        /// Read-only: WriteJson is never called, so serialization uses the default behavior.
        /// </summary>
        public override bool CanWrite => false;

        public override bool CanConvert(System.Type objectType)
        {
            // For int? the converter also returns 0 for JSON null, never null.
            return objectType == typeof(int) || objectType == typeof(int?);
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    // 0 與「未設定」在遊戲端等價（例：可不填 GROUP_TIME 的商品、已知的物品 ID 0）。
                    return 0;
                case JsonToken.Integer:
                case JsonToken.Float:
                    // Fractional values round to the nearest integer, with ties to even: 3.7 gives
                    // 4 and 2.5 gives 2. Values outside the Int32 range throw.
                    return System.Convert.ToInt32(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                case JsonToken.Boolean:
                    // true gives 1, false gives 0.
                    return (bool)reader.Value ? 1 : 0;
                case JsonToken.String:
                    var text = reader.Value as string;
                    // Both "" and "   " give 0.
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        return 0;
                    }

                    // Surrounding whitespace and a leading sign are allowed, so " -5 " gives -5. A
                    // value like "1.5" fails to parse and throws below.
                    if (int.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                    {
                        return parsed;
                    }

                    throw new JsonSerializationException($"整數欄位收到非數字字串：\"{text}\"");
                default:
                    // Arrays, objects and other token types always throw.
                    throw new JsonSerializationException($"整數欄位收到非預期的 JSON 型別：{reader.TokenType}");
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new System.NotSupportedException("EmptyAsZeroIntConverter 只用於讀取資料表");
        }
    }
}
