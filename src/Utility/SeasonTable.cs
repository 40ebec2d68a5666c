/*
 * Loads season rows, sorts them by start time, and indexes them by ID, shop target and season-coin
 * target ID. The coin index is built through ItemTable. Lookups use the server-side clock in
 * SeasonTime: GetCurrent picks the latest-starting active season, and IsExpiredSeasonCoin checks a
 * coin against its season's end. The same file holds SeasonTime, which keeps a clock synced to the
 * player and does day math at a fixed +8 offset. It also holds two read-only JSON converters that
 * accept date text, numbers or raw tokens in table fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class SeasonTable : Singleton<SeasonTable>
    {
        public const string TableName = "Seasons";

        /// <summary>
        /// Kept sorted by START_TIME in ascending order; GetCurrent and Verify depend on this
        /// order.
        /// </summary>
        private List<SeasonClass> _all = new List<SeasonClass>();
        private Dictionary<int, SeasonClass> _dictByID = new Dictionary<int, SeasonClass>();
        /// <summary>
        /// If two seasons share a SHOP_TARGET, the one read later wins.
        /// </summary>
        private Dictionary<string, SeasonClass> _dictByShopTarget = new Dictionary<string, SeasonClass>();
        /// <summary>SEASON_COIN 解析出的貨幣 ID → 該季；過期幣判定用。</summary>
        private Dictionary<string, SeasonClass> _dictByCoinTarget = new Dictionary<string, SeasonClass>();

        public bool IsFromServer { get; private set; }

        /// <summary>
        /// 表檔缺 Seasons 區塊時 IsFromServer 維持 false，
        /// 以「沒有活動」處理 —— 不硬塞過期假資料。
        /// </summary>
        public void SaveData(string data)
        {
            // Cleared first so readers see not-loaded while the rebuild runs and when the payload
            // is empty.
            IsFromServer = false;

            _all = new List<SeasonClass>();
            _dictByID = new Dictionary<int, SeasonClass>();
            _dictByShopTarget = new Dictionary<string, SeasonClass>();
            _dictByCoinTarget = new Dictionary<string, SeasonClass>();

            if (string.IsNullOrEmpty(data))
            {
                Singleton<TableCheck>.Inst.CheckTableList.Add($"{TableName} _ Missing");
                return;
            }

            var list = TableJson.DeserializeList<SeasonParse>(data, TableName);
            foreach (var parse in list)
            {
                var season = parse?.Setting;
                if (season == null || season.SEASON_ID <= 0) continue;

                _all.Add(season);
                _dictByID[season.SEASON_ID] = season;
                if (!string.IsNullOrEmpty(season.SHOP_TARGET))
                {
                    _dictByShopTarget[season.SHOP_TARGET] = season;
                }
                // The target comes from ItemTable, so a season's coin is indexed only if ItemTable
                // can already resolve SEASON_COIN at this point.
                var coinTargetID = GetSeasonCoinTargetID(season);
                if (!string.IsNullOrEmpty(coinTargetID))
                {
                    _dictByCoinTarget[coinTargetID] = season;
                }
            }

            // List.Sort is not stable, so seasons with equal START_TIME may end up in either
            // order.
            _all.Sort((a, b) => a.START_TIME.CompareTo(b.START_TIME));

            if (_all.Count < list.Count)
            {
                // 欄位名與程式寫的 Setting.SEASON_ID 不符時整列會被丟掉、活動變成不存在，
                // 這行是排解「後端有資料 client 卻沒有」的唯一線索
                Debug.LogError($"[{TableName}] {list.Count - _all.Count} 列 SEASON_ID 讀不到已略過（共 {list.Count} 列），請檢查欄位名");
            }

            Singleton<TableCheck>.Inst.CheckTableList.Add($"{TableName} _ True");
            IsFromServer = true;

            Verify();
        }

        public List<SeasonClass> GetAll()
        {
            // Returns the internal sorted list, not a copy.
            return _all;
        }

        public SeasonClass FindByID(int seasonID)
        {
            return _dictByID.TryGetValue(seasonID, out var season) ? season : null;
        }

        /// <summary>
        /// 目前進行中的季（以開始時間最晚者為主）；沒有則回 null。
        /// </summary>
        public SeasonClass GetCurrent(long nowMs)
        {
            // Walks from the latest start backwards. For example, seasons starting at 100 and 200
            // with no end are both active at 250, and 200 is returned.
            for (var i = _all.Count - 1; i >= 0; i--)
            {
                if (_all[i].IsActive(nowMs)) return _all[i];
            }
            return null;
        }

        public SeasonClass GetCurrent()
        {
            return GetCurrent(SeasonTime.NowMs());
        }

        /// <summary>SHOP_TARGET 為空的不建索引。</summary>
        public SeasonClass FindByShopTarget(string shopTarget)
        {
            if (string.IsNullOrEmpty(shopTarget)) return null;
            return _dictByShopTarget.TryGetValue(shopTarget, out var season) ? season : null;
        }

        /// <summary>SEASON_COIN 與物品表 ITEM_NAME 同值；查不到回 null。</summary>
        public static ItemClass GetSeasonCoinItem(SeasonClass season)
        {
            // Null season or empty SEASON_COIN gives null without calling ItemTable.
            return season == null || string.IsNullOrEmpty(season.SEASON_COIN)
                ? null
                : Singleton<ItemTable>.Inst.FindDataByName(season.SEASON_COIN);
        }

        /// <summary>季幣的 TARGET_ID；查不到回空字串。</summary>
        public static string GetSeasonCoinTargetID(SeasonClass season)
        {
            return GetSeasonCoinItem(season)?.TARGET_ID ?? string.Empty;
        }

        public string GetCurrentSeasonCoinTargetID(long nowMs)
        {
            // No current season gives an empty string.
            return GetSeasonCoinTargetID(GetCurrent(nowMs));
        }

        /// <summary>
        /// 幣若屬於已結束的季回 true。
        /// 表檔載入前一律不判（IsFromServer）。
        /// </summary>
        public bool IsExpiredSeasonCoin(string prizeType, string targetID, long nowMs)
        {
            // Only prize type "ActivityCoin" with a non-empty target is checked; everything else
            // returns false, even coins of a past season.
            if (!IsFromServer || prizeType != "ActivityCoin" || string.IsNullOrEmpty(targetID)) return false;
            // True from the END_TIME moment on. A target with no indexed season returns false.
            // END_TIME 0 returns true for any nowMs of 0 or more, unlike IsActive, which treats 0
            // as no end.
            return _dictByCoinTarget.TryGetValue(targetID, out var season)
                && nowMs >= season.END_TIME;
        }

        private void Verify()
        {
            for (var i = 0; i < _all.Count; i++)
            {
                var season = _all[i];
                // A zero or negative start, or an end not after the start, is logged. This
                // includes END_TIME 0.
                if (season.START_TIME <= 0 || season.END_TIME <= season.START_TIME)
                {
                    Debug.LogError($"[{TableName}] SEASON_ID {season.SEASON_ID} 期間不合法（START {season.START_TIME}／END {season.END_TIME}）");
                }
                // Only neighbours in start order are compared. For example, 100–300 followed by
                // 200–400 is logged as overlapping.
                if (i > 0 && season.START_TIME < _all[i - 1].END_TIME)
                {
                    Debug.LogError($"[{TableName}] SEASON_ID {season.SEASON_ID} 與 {_all[i - 1].SEASON_ID} 期間重疊");
                }
                // Fails when either the item or its TARGET_ID cannot be found in ItemTable.
                if (string.IsNullOrEmpty(GetSeasonCoinTargetID(season)))
                {
                    Debug.LogError($"[{TableName}] SEASON_ID {season.SEASON_ID} 的 SEASON_COIN「{season.SEASON_COIN}」在物品表查不到");
                }
                // Key and open time must both be set or both be empty. A key with time 0, or a
                // time with no key, is logged.
                if (!string.IsNullOrEmpty(season.EXTRA_STORY_KEY) != (season.EXTRA_STORY_OPEN_TIME > 0))
                {
                    Debug.LogError($"[{TableName}] SEASON_ID {season.SEASON_ID} 番外劇情 EXTRA_STORY_KEY「{season.EXTRA_STORY_KEY}」與 EXTRA_STORY_OPEN_TIME {season.EXTRA_STORY_OPEN_TIME} 要同時填");
                }
                else if (season.HasExtraStory && !season.IsActive(season.EXTRA_STORY_OPEN_TIME))
                {
                    Debug.LogError($"[{TableName}] SEASON_ID {season.SEASON_ID} 番外開播時間 {season.EXTRA_STORY_OPEN_TIME} 不在季內");
                }
            }
        }
    }

    [Serializable]
    public class SeasonParse
    {
        public int ID;
        public SeasonClass Setting;
    }

    [Serializable]
    public class SeasonClass
    {
        public int SEASON_ID;
        public string SEASON_NAME;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int NAME_ID;
        /// <summary>Unix MS；日期文字由 <see cref="SeasonDateConverter"/> 以 +8 時區轉換。</summary>
        [JsonConverter(typeof(SeasonDateConverter))]
        public long START_TIME;
        [JsonConverter(typeof(SeasonDateConverter))]
        public long END_TIME;
        public string MAIN_VISUAL;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int FOCUS_CHARACTER_ID;
        public string SEASON_COIN;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int PASS_TICKET_ID;
        public string SHOP_TARGET;

        // 季劇情
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int RECAP_STORY;
        /// <summary>番外劇情的 key；空字串 = 本季無番外。</summary>
        public string EXTRA_STORY_KEY;
        /// <summary>
        /// 番外開播時間（Unix MS，例 2026/08/10 12:00）；到點才開放進入。
        /// 0 = 不開。
        /// </summary>
        [JsonConverter(typeof(SeasonDateConverter))]
        public long EXTRA_STORY_OPEN_TIME;

        /// <summary>有回顧劇情才顯示回顧 icon。</summary>
        public bool HasRecapStory => RECAP_STORY == 1;

        /// <summary>有 key 與開播時間才算有番外。</summary>
        public bool HasExtraStory => !string.IsNullOrEmpty(EXTRA_STORY_KEY) && EXTRA_STORY_OPEN_TIME > 0;

        /// <summary>番外已過開播時間。</summary>
        public bool IsExtraStoryOpen(long nowMs)
        {
            // Open from the exact open time on; false whenever HasExtraStory is false.
            return HasExtraStory && nowMs >= EXTRA_STORY_OPEN_TIME;
        }

        public bool IsActive(long nowMs)
        {
            // Start is included and end is excluded; an END_TIME of 0 or less means the season
            // never ends.
            return SeasonTime.InRange(START_TIME, END_TIME, nowMs);
        }
    }

    #region 時間計算（日 D 以 +8 當天算，跨日判定以 +8 00:00 為界）

    /// <summary>
    /// Holds the shared clock and the day math. A calendar day runs from 00:00 to 24:00 at +8,
    /// whatever the device's time zone.
    /// </summary>
    public static class SeasonTime
    {
        public static readonly TimeSpan ServerUtcOffset = TimeSpan.FromHours(8);

        /// <summary>
        /// 86,400,000 milliseconds.
        /// </summary>
        public const long MsPerDay = 24L * 3600 * 1000;

        /// <summary>
        /// These three fields store the last synced player time and the Time.realtimeSinceStartup
        /// value at that moment, so NowMs can project forward from them.
        /// </summary>
        private static bool _hasPlayerNow;
        private static long _playerNowAtSync;
        private static float _realtimeAtSync;

        public static void SyncPlayerNow(long playerNowMs)
        {
            // Zero or negative values are ignored and keep any earlier sync.
            if (playerNowMs <= 0) return;
            _playerNowAtSync = playerNowMs;
            // realtimeSinceStartup is not affected by Time.timeScale, so pausing or slow motion
            // does not skew the clock.
            _realtimeAtSync = Time.realtimeSinceStartup;
            _hasPlayerNow = true;
        }

        /// <summary>登出時歸零；此後改用伺服器時間直到下次同步。</summary>
        public static void ResetPlayerNow()
        {
            _hasPlayerNow = false;
            _playerNowAtSync = 0;
        }

        public static bool HasPlayerNow => _hasPlayerNow;

        public static long NowMs()
        {
            // Before any sync, or after ResetPlayerNow, the server schedule's time is used.
            if (!_hasPlayerNow) return Singleton<ServerSchedule>.Inst.ServerNow;
            // Adds the real time passed since the sync. For example, a sync of 1,000,000 at
            // realtime 10.0 gives 1,002,500 at realtime 12.5.
            return _playerNowAtSync + (long)((Time.realtimeSinceStartup - _realtimeAtSync) * 1000f);
        }

        /// <summary>
        /// 表檔欄位有人填日期文字（yyyy/M/d）時，
        /// 表格欄位進系統前一律走這裡轉成含時區的 Unix毫秒。
        /// </summary>
        public static bool TryParseMs(string raw, out long ms)
        {
            ms = 0;
            // Blank text counts as success with 0, so empty cells become 0 instead of an error.
            if (string.IsNullOrWhiteSpace(raw)) return true;

            raw = raw.Trim();
            // A plain integer is taken as milliseconds as it is, with no time zone change.
            if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out ms)) return true;

            // Only the listed exact formats are accepted; on failure ms stays 0 and false is
            // returned.
            if (!DateTime.TryParseExact(raw, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateTime))
            {
                return false;
            }
            // The date text is read as wall-clock time at +8, so midnight at +8 is 16:00 UTC on
            // the day before.
            ms = new DateTimeOffset(dateTime, ServerUtcOffset).ToUnixTimeMilliseconds();
            return true;
        }

        /// <summary>
        /// Month, day and hour may have one or two digits; minutes and seconds need two. Slash and
        /// dash forms are both accepted.
        /// </summary>
        private static readonly string[] DateFormats =
        {
            "yyyy/M/d",
            "yyyy/M/d H:mm",
            "yyyy/M/d H:mm:ss",
            "yyyy-M-d",
            "yyyy-M-d H:mm",
            "yyyy-M-d H:mm:ss"
        };

        /// <summary>
        /// D 以 +8 當天算，12/1 23:57 與 12/2 00:03 屬不同事件日。
        /// 任務系統判「自然日實質前進」必須走這裡，不可用UTC或裝置當地時間的 date。
        /// </summary>
        public static DateTime DateOf(long ms)
        {
            // Moves the instant to +8 before taking the date, so 16:00 UTC already counts as the
            // next +8 day.
            var shifted = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToOffset(ServerUtcOffset);
            return shifted.Date;
        }

        /// <summary>D1 開始日當日=D1，隔日 D2，第 216 天 D216</summary>
        public static int DayIndex(long startMs, long nowMs)
        {
            // Counts whole +8 calendar days, so the start day is 1. A now earlier than the start
            // day gives 0 or a negative number.
            return (int)(DateOf(nowMs) - DateOf(startMs)).TotalDays + 1;
        }

        public static bool InRange(long startMs, long endMs, long nowMs)
        {
            // Same rule as IsActive: start included, end excluded, end 0 or less means no end.
            return nowMs >= startMs && (endMs <= 0 || nowMs < endMs);
        }
    }

    #endregion

    #region 日期欄位轉換器

    /// <summary>
    /// 日期欄位（START_TIME／END_TIME／EXTRA_STORY_OPEN_TIME）一律走這裡：
    /// 允許 null（轉 0）或已是數字，同時認 yyyy/M/d 文字。
    /// </summary>
    public sealed class SeasonDateConverter : JsonConverter
    {
        public override bool CanWrite => false;

        /// <summary>
        /// Accepts only long fields, matching its use on the Unix-millisecond fields.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(long);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    // Null becomes 0, which later counts as unset or never.
                    return (long)0;
                case JsonToken.Integer:
                case JsonToken.Float:
                    // JSON numbers are taken as milliseconds; a float is rounded to the nearest
                    // whole number by Convert.
                    return Convert.ToInt64(reader.Value, CultureInfo.InvariantCulture);
                case JsonToken.String:
                    var raw = reader.Value as string;
                    // Blank strings become 0 through TryParseMs; any text that does not parse
                    // throws, so the whole deserialize fails.
                    if (SeasonTime.TryParseMs(raw, out var ms)) return ms;
                    throw new JsonSerializationException("日期欄位格式不符（要 yyyy/m/d）：\"" + raw + "\"");
                default:
                    // Booleans, objects and arrays are rejected with an exception.
                    throw new JsonSerializationException($"日期欄位收到非預期的 JSON 型別：{reader.TokenType}");
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException(nameof(SeasonDateConverter) + " 只用於讀取資料表");
        }
    }

    /// <summary>字串欄位收到非字串 token 時保留其原始 JSON 文字。</summary>
    public sealed class RawStringConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                // Null becomes an empty string, so callers never see null from this field.
                return string.Empty;
            }
            if (reader.TokenType == JsonToken.String)
            {
                return reader.Value as string ?? string.Empty;
            }
            // Other tokens are written back as compact JSON text. For example, 5 becomes "5" and
            // [1,2] becomes "[1,2]".
            return JToken.Load(reader).ToString(Formatting.None);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException(nameof(RawStringConverter) + " 只用於讀取資料表");
        }
    }

    #endregion
}
