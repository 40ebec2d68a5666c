/*
 * Loads the club-system parameter table from a JSON string into one long-lived settings object and
 * serves typed, fallback-aware values from it. SaveData resets the per-load state and unwraps the
 * JSON to the table's own object. It then overlays those values on the client defaults already
 * held in _setting, records which top-level keys arrived, repairs a string-encoded level-exp list,
 * and finally reports key coverage and runs range checks. The accessors call IsServerProvided
 * against the recorded keys to choose between newly delivered arrays and legacy fields or built-in
 * defaults. The checks only log; the only value they rewrite is CLUB_LEVEL_EXP in
 * FixLevelExpFormat.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// ClubSetting（KeySetting）— 社團系統參數來源。
    ///
    /// ★ 後端 ClubSetting 下發時以下發值逐欄覆蓋 client 預設值；未下發或解析失敗則沿用預設值。
    /// ★ 下發值統一走 <see cref="TableJson"/> 寫入。
    /// ★ 倍率一律 Int100（100＝1倍），比較時除以 100：<c>/ RateScale</c>。
    /// ★ 另留有 LEGACY 舊欄位（CLUB_BADGE_COUNT／DISPATCH_*／*_PIECE_* 等），
    ///   後端新表未下時由既有程式讀取。
    /// </summary>
    public class ClubSettingTable : Singleton<ClubSettingTable>
    {
        /// <summary>
        /// Used as the wrapper key in Unwrap, the label passed to TableJson.PopulateObject, the
        /// TableCheck entry prefix and the log prefix.
        /// </summary>
        public const string TableName = "ClubSetting";

        // ＝＝＝ 表關聯注意 ＝＝＝
        // 本表的參數物件可能被外層物件或陣列包住，
        // 因此入口一律解出本表那一層物件；若表被包成陣列則逐項搜尋。

        public const int RateScale = 100;

        // 社團排行榜全服前幾名
        public const int ClubTopPrizeCount = 50;

        // DB 固定 7 筆，與 client DayOfWeek 索引（0＝週日）不同
        private const int WeekDayCount = 7;

        /// <summary>
        /// Fixed slot count for rarity arrays in [R, SR, SSR] order. ReadRarityValue treats any
        /// index outside 0‥2 as out of range, and VerifyRarityTriple expects exactly this many
        /// entries.
        /// </summary>
        public const int ExchangeRarityCount = 3;

        // LEGACY：交換證相關欄位的備援值。
        // 正式表未下或單格未下時沿用；一旦下發即改讀下發值。
        private const int DefaultExchangeBadgeMax = 99;
        /// <summary>
        /// Returned by ExchangeRPerDispatch whenever the stored value is zero or negative, whether
        /// or not the server sent it.
        /// </summary>
        private const int DefaultExchangeRPerDispatch = 3;
        /// <summary>
        /// Last step of the ExchangeOptions chain: delivered EXCHANGE_OPTIONS, then
        /// EXCHANGE_OFFER_MAX, then this value.
        /// </summary>
        private const int DefaultExchangeOptions = 4;

        /// <summary>
        /// Created once and filled in place on every SaveData, never replaced. A later load
        /// overlays the previous values instead of starting from fresh defaults.
        /// </summary>
        private readonly ClubSettingClass _setting = new();

        /// <summary>
        /// Exposes the same instance as _setting, so a caller holding it sees any later reload.
        /// </summary>
        public ClubSettingClass Setting => _setting;

        /// <summary>
        /// Set to false at the start of every SaveData and to true only after the populate step
        /// succeeds.
        /// </summary>
        public bool IsFromServer { get; private set; }

        #region 資料解析

        /// <summary>
        /// Top-level key names of the unwrapped object from the last successful load. It is cleared
        /// at the start of every SaveData, so after a missing, unparsable or failed load
        /// IsServerProvided reports false for every key.
        /// </summary>
        private readonly HashSet<string> _serverKeys = new();
        /// <summary>
        /// Display names indexed like the rarity arrays; used only in VerifyRarityTriple's
        /// messages.
        /// </summary>
        private static readonly string[] ExchangeRarityNames = { "R", "SR", "SSR" };

        /// <summary>
        /// In a legacy exchange table (see IsLegacyExchangeTable) these keys are not reported as
        /// missing.
        /// </summary>
        private static readonly string[] ExchangeNewKeys =
            { "EXCHANGE_PIECE", "EXCHANGE_BADGE", "EXCHANGE_OPTIONS" };

        /// <summary>
        /// In a legacy exchange table these keys are not reported as deprecated, even though
        /// DeprecatedKeys lists them.
        /// </summary>
        private static readonly string[] ExchangeLegacyKeys =
            { "EXCHANGE_PIECE_R", "EXCHANGE_PIECE_SR", "EXCHANGE_PIECE_SSR" };

        /// <summary>社團系統現行有效 KEY</summary>
        private static readonly string[] AllKeys =
        {
            "CLUB_UNLOCK_STAGE", "CLUB_UNLOCK_SCORE", "CLUB_CREATE_COST",

            "CLUB_BADGE_COUNT", "CLUB_MEMBER_MAX",
            "DISPATCH_DURATION_MS",
            "DISPATCH_EXP", "DISPATCH_FUND", "DISPATCH_TRAIN",
            "EXCHANGE_R_PER_DISPATCH", "EXCHANGE_UNLOCK_LEVEL",
            "EXCHANGE_PIECE", "EXCHANGE_BADGE", "EXCHANGE_OPTIONS", "EXCHANGE_BADGE_MAX",
            "EXCHANGE_ORDER_EXPIRE_MS", "EXCHANGE_DAILY_PER_SLOT",
            "EXCHANGE_SLOTS_DEFAULT", "EXCHANGE_SLOT_COST",

            "EVAL_EXCHANGE_TARGET_RATE",
            "MINOR_DAILY_FREE", "MINOR_GRADE_DMG_PCT",
            "TICKET_WEEKLY_FREE", "TICKET_PASS_BONUS",
            "DIAMOND_RUN_MAX", "DIAMOND_RUN_PRICE",

            // 週王挑戰
            "KING_TARGET_LV", "MILESTONE_D",
            "TRAIN_THRESHOLDS", "TRAIN_DMG_BONUS",
            "EVAL_WEIGHTS", "EVAL_GRADE_MIN",
            "BOSS_RANK_MIN_RUNS",
            "BOSS_RANK_CLUB_TOP_PRIZE_ID", "BOSS_RANK_CLUB_JOIN_PRIZE_ID",
            "BOSS_RANK_CLUB_REFRESH_SEC",
            "CLUB_WEEK_DAYS",

            // 解散寬限期
            "DISBAND_COUNTDOWN_MS",

            // 社團競賽
            "CLUB_RACE_PACE_M", "CLUB_RACE_ROUND_POINT", "CLUB_RACE_ROUND_RUN",
            "CLUB_RACE_OPEN_MINUTE", "CLUB_RACE_SEASON_ROUND",
            "CLUB_RACE_GROUP_SIZE", "CLUB_RACE_MILESTONE_M",
            "CLUB_RACE_QUAL_RUN_ROUND", "CLUB_RACE_QUAL_ROUND_SEASON",
            "CLUB_RACE_WEEK_DAYS", "CLUB_RACE_REG_END_WEEKDAY",
            "CLUB_RACE_REG_END_HOUR", "CLUB_RACE_OPEN_HOUR",
            "CLUB_RACE_NPC_RATIO", "CLUB_RACE_NPC_BASE_M",
            "CLUB_RACE_MIN_HUMAN_LAST_GROUP", "CLUB_RACE_RANK_INIT",
            "CLUB_RACE_ROUND_PRIZE_ID", "CLUB_RACE_SEASON_TOP_PRIZE_ID",
            "CLUB_RACE_SEASON_JOIN_PRIZE_ID"
        };

        /// <summary>已移轉／已停用的舊 KEY（值仍會讀入）</summary>
        private static readonly string[] DeprecatedKeys =
        {
            "CONTRIB_LOGIN", "CONTRIB_DAILY_TASK",
            "CONTRIB_PERSON_DAY_MAX", "CONTRIB_CLUB_DAY_MAX",
            "CLUB_LEVEL_MAX", "CLUB_LEVEL_EXP", "EXCHANGE_OFFER_MAX",
            "EXCHANGE_PIECE_R", "EXCHANGE_PIECE_SR", "EXCHANGE_PIECE_SSR",
            "BOSS_UNLOCK_LEVEL", "BOSS_DAILY_RUNS", "BOSS_WEEKLY_RUNS",
            "BOSS_TEAM_SIZE", "BOSS_DIFFICULTY_COUNT", "BOSS_CHEST_CLAIM_DAY",
            "QUEST_MULT_LOGIN", "QUEST_MULT_DRILL", "EVENT_QUEST_MULT",
            "BOSS_RANK_CLUB_TOP"
        };

        /// <summary>後端下發但本版不實作，靜默略過</summary>
        private static readonly string[] UnusedKeys =
        {
            "KING_1D_HP", "EVAL_SETTLEMENT_DELAY_HOUR", "CLUB_RACE_DAILY_RUN",
            "KING_HP_D", "KING_HP_GROWTH",
            "BOSS_BATTLE_TIME_LIMIT_MS", "BOSS_BATTLE_TIME_LIMIT",
            "EVENT_REWARD_MULT", "EVENT_HP_MULT", "EVENT_CREATE_MULT",
            "BOSS_RANK_HISTORY_WEEK", "BOSS_RANK_PERSONAL_TOP",
            "BOSS_RANK_CLUB_REFRESH_MIN",
            "CLUB_WEEK_START",
            "SHOP_FIXED_SLOTS", "SHOP_ROTATE_SLOTS",
            "CLUB_NAME_MAX", "CLUB_TEXT_LEN", "CLUB_APPLY_MAX",
            "CLUB_REVIEW_MAX", "CLUB_LOG_KEEP_DAY", "CLUB_VICE_MAX",
            "CLUB_SUCCESSOR_CD_DAY",
            "CHAT_TEXT_LEN", "CHAT_KEEP_DAY", "CHAT_KEEP_COUNT", "CHAT_EMOTE_SORT_MIN",
            "REPORT_KEEP_DAY", "REPORT_SHARE_CD_SEC", "REPORT_SHARE_MAX_PER_BATTLE",
            "CLUB_RACE_NPC_FREE_TOP_GROUPS"
        };

        /// <summary>
        /// JSON 根節點可能是物件或陣列，所以這裡寬容處理兩種形狀。
        /// </summary>
        public void SaveData(string data)
        {
            // Reset before any early return, so a failed reload never leaves flags from the
            // previous load.
            IsFromServer = false;
            // Cleared together with IsFromServer; the getters key off this set, so stale keys
            // would make them read stale arrays.
            _serverKeys.Clear();

            // Null and empty input are treated the same: one TableCheck entry and a warning, and
            // _setting keeps its current values.
            if (string.IsNullOrEmpty(data))
            {
                // 未提供本表 → 不中斷流程，沿用 client 預設值
                Singleton<TableCheck>.Inst.CheckTableList.Add($"{TableName} _ Missing");
                // Warning only, not an error; a missing table is an accepted state that falls back
                // to client defaults.
                Debug.LogWarning($"[ClubSetting] spec 未提供 KeySetting／{TableName}，整張社團參數表改用 client 預設值（後端待補）");
                // Returns before any parsing, so _serverKeys stays empty and all getters take
                // their fallback paths.
                return;
            }

            // Returns null for malformed JSON or for a root that is neither an object nor an array
            // containing an object.
            JObject jsonObj = FindSettingObject(data);
            // A null result is recorded as the "False" state, distinct from the "Missing" state
            // above.
            if (jsonObj == null)
            {
                // Marks the table as present but unreadable so TableCheck can tell this case from
                // missing data.
                Singleton<TableCheck>.Inst.CheckTableList.Add($"{TableName} _ False");
                // Logs only the first 120 characters of the input (see Head) to keep the log line
                // bounded.
                Debug.LogError($"[ClubSetting] 解析不到參數物件，改用 client 預設值。原始資料開頭：{Head(data)}");
                // No populate has run, so _setting still holds the defaults or the values of an
                // earlier load.
                return;
            }

            // 以預設值為底層逐欄覆蓋：下發缺欄時仍保有備援值
            if (!TableJson.PopulateObject(jsonObj.ToString(), _setting, TableName))
                return;

            // Reached only when PopulateObject succeeded; on failure the method has already
            // returned without a TableCheck entry. Keys are stored as they appear in the JSON,
            // including ones ClubSettingClass does not define.
            foreach (KeyValuePair<string, JToken> pair in jsonObj)
                _serverKeys.Add(pair.Key);
            // Runs after populate because it only acts when populate left CLUB_LEVEL_EXP null or
            // empty.
            FixLevelExpFormat(jsonObj);
            // Records success only after populate and key recording have both finished.
            Singleton<TableCheck>.Inst.CheckTableList.Add($"{TableName} _ True");
            // Set after the key set is filled, so anything reading IsFromServer also sees a
            // complete _serverKeys.
            IsFromServer = true;

            // Coverage reporting and Verify both depend on the _serverKeys filled above, so they
            // must run last.
            ReportMissingKeys(jsonObj);
            // Verify only logs; loading has already succeeded, and no bad value here rolls it
            // back.
            Verify();
        }

        /// <summary>
        /// 後端下發的 JSON 是否含有某個 KEY（含單位不同的同義欄位）。
        /// </summary>
        public bool IsServerProvided(string key)
        {
            // A null or empty key is never treated as delivered.
            if (string.IsNullOrEmpty(key))
                return false;
            // The alias lookup lets either unit of a paired field count. Asking for
            // "DISBAND_COUNTDOWN_MS" returns true when only "DISBAND_COUNTDOWN_H" was sent.
            return _serverKeys.Contains(key) || _serverKeys.Contains(AliasOf(key));
        }

        /// <summary>
        /// 週王挑戰是否於指定日期開放。
        ///
        /// CLUB_WEEK_DAYS 為 7 格陣列，index 0‥6＝週一‥週日，0 關閉、非 0 開啟。
        /// 尚未下發或長度不符則 fallback 週六、週日。
        /// 不可用 DayOfWeek 直接當 index：DayOfWeek 週日＝0；陣列 0＝週一。
        /// </summary>
        public bool IsWeekBossOpenDay(DateTime date)
        {
            // Reads the live array each call, so a reload takes effect right away.
            int[] days = _setting.CLUB_WEEK_DAYS;
            // Any length other than seven, including null, falls back to Saturday and Sunday. A
            // seven-entry array of all zeros is used as-is here, so every day reads closed;
            // WeekBossOpenDays handles that case differently.
            if (days == null || days.Length != WeekDayCount)
                return date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday;
            // Converts from DayOfWeek to the Monday-first index. Example: Wednesday is (int)3,
            // giving index 2; Sunday is (int)0 and maps to index 6.
            return days[MondayFirstIndex(date.DayOfWeek)] != 0;
        }
        /// <summary>
        /// Uses the device's local clock through DateTime.Now.
        /// </summary>
        public bool IsWeekBossOpenToday() => IsWeekBossOpenDay(DateTime.Now);

        /// <summary>週王開放星期（週一‥週日）— 主線未達週王解鎖關卡時顯示用</summary>
        public List<DayOfWeek> WeekBossOpenDays()
        {
            // Capacity seven because at most one entry per weekday is added.
            List<DayOfWeek> days = new(WeekDayCount);
            // The same length rule as IsWeekBossOpenDay: an array that is not exactly seven
            // entries is ignored.
            int[] flags = _setting.CLUB_WEEK_DAYS;
            // Order of the result follows the array, so days come out Monday first and Sunday
            // last.
            if (flags != null && flags.Length == WeekDayCount)
            {
                // Walks the Monday-first slots; each non-zero flag adds one day.
                for (int i = 0; i < WeekDayCount; i++)
                {
                    // Any non-zero value counts as open, not only 1.
                    if (flags[i] != 0)
                        days.Add(DayOfWeekFromIndex(i));
                }
            }

            // 全 0 或未下發 → 沿用預設（週六、週日）避免玩家永遠進不去
            if (days.Count == 0)
            {
                // Reached when the array is missing, has the wrong length, or is all zeros, so the
                // result always has at least one day.
                days.Add(DayOfWeek.Saturday);
                // With the fallback, the list holds Saturday then Sunday.
                days.Add(DayOfWeek.Sunday);
            }
            // A new list is built on every call, so callers may change it freely.
            return days;
        }

        /// <summary>index 0＝週一 … 6＝週日 ↔ client DayOfWeek</summary>
        private static int MondayFirstIndex(DayOfWeek day)
            => day == DayOfWeek.Sunday ? 6 : (int)day - 1;

        /// <summary>
        /// Inverse of MondayFirstIndex. Index 0 gives (0+1)%7 = 1 = Monday; index 6 gives 7%7 = 0 =
        /// Sunday.
        /// </summary>
        private static DayOfWeek DayOfWeekFromIndex(int index)
            => (DayOfWeek)((index + 1) % WeekDayCount);

        /// <summary>活動題目數量倍率</summary>
        public float EventQuestMult => ToRate(_setting.EVENT_QUEST_MULT);

        /// <summary>解散寬限期（DISBAND_COUNTDOWN_MS 優先，無則退 DISBAND_COUNTDOWN_H）</summary>
        public TimeSpan DisbandCountdown
            => _setting.DISBAND_COUNTDOWN_MS > 0
                ? TimeSpan.FromMilliseconds(_setting.DISBAND_COUNTDOWN_MS)
                : TimeSpan.FromHours(_setting.DISBAND_COUNTDOWN_H);

        /// <summary>
        /// 技能證交換訂單存活時間（EXCHANGE_ORDER_EXPIRE_MS 優先，無則退 EXCHANGE_ORDER_EXPIRE_H）。
        /// </summary>
        public TimeSpan ExchangeOrderExpire
            => _setting.EXCHANGE_ORDER_EXPIRE_MS > 0
                ? TimeSpan.FromMilliseconds(_setting.EXCHANGE_ORDER_EXPIRE_MS)
                : TimeSpan.FromHours(_setting.EXCHANGE_ORDER_EXPIRE_H);

        /// <summary>
        /// 派遣完成時間（DISPATCH_DURATION_MS）。
        /// </summary>
        public TimeSpan DispatchDuration
            => TimeSpan.FromMilliseconds(_setting.DISPATCH_DURATION_MS);

        /// <summary>
        /// 某稀有度的技能碎片數（index 順序 [R, SR, SSR]）。
        /// 下發單格 &gt; 0 時讀下發值；未下發、缺格或為 0 時
        /// 退回舊欄位 EXCHANGE_PIECE_R／SR／SSR。
        /// 序號超出 [R, SR, SSR] 時一律退回 R 值。
        /// </summary>
        public int GetExchangePiece(int rarityIndex)
            => ReadRarityValue(nameof(ClubSettingClass.EXCHANGE_PIECE),
                _setting.EXCHANGE_PIECE, rarityIndex, LegacyExchangePiece(rarityIndex));

        /// <summary>
        /// 社會交換每筆消耗的交換證（R／SR／SSR 各自獨立，陣列索引 0／1／2）。
        /// 下發單格 &gt; 0 時讀下發值，否則退回舊欄位 EXCHANGE_PIECE_R／SR／SSR。
        /// </summary>
        public int GetExchangeBadge(int rarityIndex)
            => ReadRarityValue(nameof(ClubSettingClass.EXCHANGE_BADGE),
                _setting.EXCHANGE_BADGE, rarityIndex, LegacyExchangePiece(rarityIndex));

        /// <summary>
        /// 技能版「提交下限」（枚數）。
        /// 下發值缺值／≤ 0 時退回 EXCHANGE_OFFER_MAX，再退內建 4。
        /// </summary>
        public int ExchangeOptions
            => IsServerProvided(nameof(ClubSettingClass.EXCHANGE_OPTIONS)) && _setting.EXCHANGE_OPTIONS > 0
                ? _setting.EXCHANGE_OPTIONS
                : (_setting.EXCHANGE_OFFER_MAX > 0 ? _setting.EXCHANGE_OFFER_MAX : DefaultExchangeOptions);

        /// <summary>社會交換持有上限；缺值／≤ 0 退回內建 99</summary>
        public int ExchangeBadgeMax
            => _setting.EXCHANGE_BADGE_MAX > 0 ? _setting.EXCHANGE_BADGE_MAX : DefaultExchangeBadgeMax;

        /// <summary>每支派遣對應的 R 交換證數；缺值／≤ 0 退回內建 3</summary>
        public int ExchangeRPerDispatch
            => _setting.EXCHANGE_R_PER_DISPATCH > 0 ? _setting.EXCHANGE_R_PER_DISPATCH : DefaultExchangeRPerDispatch;

        /// <summary>
        /// Shared by GetExchangePiece and GetExchangeBadge. The caller works out the fallback from
        /// the legacy fields first, so every rejected case returns that same value.
        /// </summary>
        private int ReadRarityValue(string key, int[] values, int rarityIndex, int fallback)
        {
            // Out-of-range indexes return the fallback, which for these callers is the R legacy
            // value (see LegacyExchangePiece).
            if (rarityIndex < 0 || rarityIndex >= ExchangeRarityCount)
                return fallback;
            // The delivered array is used only when its key is in _serverKeys, so the array's
            // default contents are never read. A short array falls back per slot.
            if (!IsServerProvided(key) || values == null || rarityIndex >= values.Length)
                return fallback;
            // Zero or negative slots also fall back. Example: EXCHANGE_PIECE sent as [2,0,5] with
            // index 1 returns EXCHANGE_PIECE_SR.
            return values[rarityIndex] > 0 ? values[rarityIndex] : fallback;
        }

        /// <summary>
        /// Index 1 maps to SR and 2 to SSR; every other index, including negatives and values of 3
        /// or more, maps to R. GetExchangeBadge uses these same piece fields as its fallback.
        /// </summary>
        private int LegacyExchangePiece(int rarityIndex)
            => rarityIndex == 1 ? _setting.EXCHANGE_PIECE_SR
             : rarityIndex == 2 ? _setting.EXCHANGE_PIECE_SSR
             : _setting.EXCHANGE_PIECE_R;

        /// <summary>Int100（×0.01）→ 倍數，例 110 → 1.1</summary>
        public static float ToRate(int int100)
            => int100 / (float)RateScale;

        /// <summary>創社花費</summary>
        public int CreateCost => _setting.CLUB_CREATE_COST;

        /// <summary>
        /// 交換格的初始格數；後端未下發或 ≤ 0 一律退回 3。
        /// </summary>
        public int ExchangeSlotsDefault
            => _setting.EXCHANGE_SLOTS_DEFAULT > 0 ? _setting.EXCHANGE_SLOTS_DEFAULT : 3;

        /// <summary>
        /// 交換格擴充段數，由下發的 EXCHANGE_SLOT_COST 長度決定。
        /// </summary>
        public int ExchangeSlotMaxLevel => _setting.EXCHANGE_SLOT_COST?.Length ?? 0;

        /// <summary>第 segment 段擴充花費（0 起算）。</summary>
        public int GetExchangeSlotUpCost(int segment)
        {
            // Null covers a missing array, an out-of-range segment, and a segment with fewer than
            // two entries.
            var seg = ExchangeSlotSegment(segment);
            // Entry 0 of a segment is the cost; an invalid segment reports 0.
            return seg == null ? 0 : seg[0];
        }

        /// <summary>第 segment 段擴充所需社團等級（0 起算）。</summary>
        public int GetExchangeSlotUpNeedClubLevel(int segment)
        {
            // Same lookup and validity rules as GetExchangeSlotUpCost.
            var seg = ExchangeSlotSegment(segment);
            // Entry 1 is the required club level; an invalid segment reports 0.
            return seg == null ? 0 : seg[1];
        }

        /// <summary>
        /// 擴充第 segment 段後的格數。
        /// 下發表為 [成本, 社團等級]，不存絕對格數 ──
        /// 公式「預設值 + 已解鎖段數」，此處為單一出處。
        /// </summary>
        public int GetExchangeSlotsAfter(int segment) => ExchangeSlotsDefault + segment + 1;

        /// <summary>
        /// 找出所需社團等級等於 clubLevel 的段落序號。找不到回 -1。
        /// </summary>
        public int FindExchangeSlotSegmentByClubLevel(int clubLevel)
        {
            // Reads only the live array; does not check IsServerProvided, so default contents are
            // searched too.
            var cost = _setting.EXCHANGE_SLOT_COST;
            // With no array, no level matches.
            if (cost == null)
                return -1;
            // Returns the first match only; if two segments share a level, the later one is never
            // found.
            for (int i = 0; i < cost.Length; i++)
            {
                // Skips null and short segments, matching the two-entry rule in
                // ExchangeSlotSegment.
                if (cost[i] != null && cost[i].Length >= 2 && cost[i][1] == clubLevel)
                    return i;
            }
            // -1 when no segment needs exactly this level; levels between segments do not match.
            return -1;
        }

        /// <summary>
        /// Central bounds and shape check for the two slot-cost getters.
        /// </summary>
        private int[] ExchangeSlotSegment(int segment)
        {
            // Read on every call, so a reload is seen without caching.
            var cost = _setting.EXCHANGE_SLOT_COST;
            // Negative segments and those at or past the array length are rejected.
            if (cost == null || segment < 0 || segment >= cost.Length)
                return null;
            // The inner array may itself be null in the JSON, so it is checked separately.
            var seg = cost[segment];
            // Requiring two entries makes seg[0] and seg[1] safe for the callers.
            return seg != null && seg.Length >= 2 ? seg : null;
        }

        /// <summary>
        /// 第 index 次補充週王挑戰次數的鑽石價（讀 DIAMOND_RUN_PRICE 陣列）。
        /// 無資料或序號超界時回 0。
        /// </summary>
        public int GetDiamondRunPrice(int index)
        {
            // No IsServerProvided check; whatever array _setting holds is used.
            var prices = _setting.DIAMOND_RUN_PRICE;
            // Null array and out-of-range indexes both price at 0. Example: with [10,20,30], index
            // 2 gives 30 and index 3 gives 0.
            return prices == null || index < 0 || index >= prices.Length ? 0 : prices[index];
        }

        /// <summary>社團升至 level 所需經驗（CLUB_LEVEL_EXP 下標 0＝Lv2）；無資料或超界回 0</summary>
        public int GetLevelUpExp(int level)
        {
            // CLUB_LEVEL_EXP may have been filled from a string by FixLevelExpFormat.
            var exps = _setting.CLUB_LEVEL_EXP;
            // No data means no exp requirement is reported for any level.
            if (exps == null)
                return 0;
            // Example: level 2 uses index 0 and level 5 uses index 3.
            int index = level - 2; // Lv2＝下標 0
            // Level 1 or lower gives a negative index and returns 0, as do levels past the end of
            // the array.
            return index < 0 || index >= exps.Length ? 0 : exps[index];
        }

        /// <summary>
        /// 累計至 level 之總經驗
        /// </summary>
        public int GetCumulativeExp(int level)
        {
            // Same source array as GetLevelUpExp.
            var exps = _setting.CLUB_LEVEL_EXP;
            // No data gives a total of 0.
            if (exps == null)
                return 0;
            // Sum of the per-level costs from Lv2 up to the requested level.
            int total = 0;
            // n is clamped to the last index. Example with [500,1000,1500]: level 3 gives n=1 and
            // a total of 1500; level 1 gives n=-1 and a total of 0; level 9 sums all three.
            for (int i = 0, n = Mathf.Min(level - 2, exps.Length - 1); i <= n; i++)
                total += exps[i];
            // Levels past the array return the sum of the whole array.
            return total;
        }

        /// <summary>
        /// 擷取本表參數物件。資料庫 JSON 可能被以下四種形狀之一包住：
        /// { "ClubSetting": obj }／{ "Setting": obj }／{ "Value": obj }／直接回傳 obj。
        /// 另容錯陣列形狀逐項搜尋首個可解出的物件。
        /// </summary>
        private JObject FindSettingObject(string data)
        {
            // Declared outside the try so it can be used after the catch.
            JToken root;
            try
            {
                // Accepts any JSON value; the type checks below narrow it.
                root = JToken.Parse(data);
            }
            catch (Exception e)
            {
                // Logs the parser message plus the truncated input; the caller then records the
                // "False" state.
                Debug.LogError($"[ClubSetting] JSON 格式錯誤：{e.Message}／原始資料開頭：{Head(data)}");
                // Null tells SaveData to keep the current values.
                return null;
            }

            // For an object root, Unwrap always returns an object, so parsing succeeds from here
            // on.
            if (root is JObject o)
                return Unwrap(o);
            // Array roots are searched in order; elements that are not objects are skipped.
            if (root is JArray arr)
            {
                // Stops at the first object element.
                foreach (JToken item in arr)
                {
                    // Strings, numbers and nested arrays inside the array are ignored.
                    if (item is JObject row)
                    {
                        // Unwrap never returns null, so the first object element is always used,
                        // even if it holds none of the expected keys.
                        JObject sub = Unwrap(row);
                        // Always true for the current Unwrap; kept as a guard in case no wrapper
                        // matches.
                        if (sub != null)
                            return sub;
                    }
                }
            }
            // Reached for scalar roots, empty arrays, or arrays without any object.
            return null;
        }

        /// <summary>
        /// Checks wrapper keys in a fixed order. If a row has both ClubSetting and Setting,
        /// ClubSetting wins.
        /// </summary>
        private static JObject Unwrap(JObject row)
        {
            // The wrapper must hold an object; a string or array under the same key falls through
            // to the next check.
            if (row[TableName] is JObject inner)
                return inner;
            // Same object-only rule for the "Setting" wrapper.
            if (row["Setting"] is JObject setting)
                return setting;
            // Same object-only rule for the "Value" wrapper.
            if (row["Value"] is JObject value)
                return value;
            // No wrapper matched, so the row itself is taken as the parameter object.
            return row;
        }

        /// <summary>
        /// CLUB_LEVEL_EXP 可能以字串下發（"[500,1000,…]"），
        /// 反序化後仍為空時，於此把字串轉成陣列補救；下發為陣列時此段不觸發。
        /// </summary>
        private void FixLevelExpFormat(JObject json)
        {
            // A non-empty array from populate is never replaced, so this repair only acts when
            // populate produced nothing.
            if (_setting.CLUB_LEVEL_EXP != null && _setting.CLUB_LEVEL_EXP.Length > 0)
                return;
            // Only a JSON string value qualifies; a missing key or any other token type leaves the
            // field as it is.
            if (json["CLUB_LEVEL_EXP"] is not JToken token || token.Type != JTokenType.String)
                return;

            // The string is expected to hold a JSON array literal such as "[500,1000]".
            string raw = token.Value<string>();
            // An empty string gives nothing to parse and leaves the field as it is.
            if (string.IsNullOrEmpty(raw))
                return;

            // Parse failure is caught so that one bad field does not abort loading.
            try
            {
                // Example: "[500,1000,1500]" becomes int[]{500,1000,1500}; GetLevelUpExp(3) then
                // returns 1000.
                _setting.CLUB_LEVEL_EXP = JArray.Parse(raw).ToObject<int[]>();
                // A warning, not an error, because the value was recovered.
                Debug.LogWarning($"[ClubSetting] CLUB_LEVEL_EXP 以字串下發（\"{raw}\"），已在 client 端轉成陣列；請後台確認匯出格式");
            }
            catch (Exception e)
            {
                // On failure the field keeps whatever populate left, usually null or empty.
                Debug.LogError($"[ClubSetting] CLUB_LEVEL_EXP 字串轉陣列失敗：{raw}／{e.Message}");
            }
        }

        /// <summary>
        /// Only logs; it has no effect on values or on _serverKeys.
        /// </summary>
        private void ReportMissingKeys(JObject json)
        {
            // Computed once and used to suppress both the new-key and old-key reports for
            // old-format exchange tables.
            bool legacyExchangeTable = IsLegacyExchangeTable(json);

            // 表上沒有的現行 KEY → client 預設值備援生效，提示企劃確認（不中斷）
            List<string> missing = null;
            // A current key counts as present if either it or its alias appears.
            foreach (string key in AllKeys)
            {
                // Example: a table with only DISBAND_COUNTDOWN_H does not report
                // DISBAND_COUNTDOWN_MS as missing.
                if (json[key] == null && json[AliasOf(key)] == null)
                {
                    // Legacy exchange tables are not expected to carry EXCHANGE_PIECE,
                    // EXCHANGE_BADGE or EXCHANGE_OPTIONS.
                    if (legacyExchangeTable && Array.IndexOf(ExchangeNewKeys, key) >= 0)
                        continue;
                    (missing ??= new List<string>()).Add(key);
                }
            }
            // Logged as an error listing every missing key in one line.
            if (missing != null)
                Debug.LogError($"[{TableName}] 表上缺 {missing.Count} 個現行 KEY，這些值沿用 client 預設值：{string.Join(", ", missing)}");

            // 舊有效名出現 → 後端舊表尚未清掉
            List<string> deprecated = null;
            // Walks the keys actually sent; keys in AllKeys or UnusedKeys are never flagged here.
            foreach (KeyValuePair<string, JToken> pair in json)
            {
                // Alias matching makes the hour fields count as current keys, not deprecated ones.
                if (Array.IndexOf(AllKeys, pair.Key) >= 0 || Array.IndexOf(AllKeys, AliasOf(pair.Key)) >= 0)
                    continue;
                // Keys listed as unused are skipped without any log.
                if (Array.IndexOf(UnusedKeys, pair.Key) >= 0)
                    continue;
                // Only keys on the deprecated list are collected here; unlisted keys go to the
                // unknown report below.
                if (Array.IndexOf(DeprecatedKeys, pair.Key) >= 0)
                {
                    // In a legacy exchange table the old piece keys are the active source, so they
                    // are not flagged.
                    if (legacyExchangeTable && Array.IndexOf(ExchangeLegacyKeys, pair.Key) >= 0)
                        continue;
                    (deprecated ??= new List<string>()).Add(pair.Key);
                }
            }
            // A warning because these values are still read into _setting.
            if (deprecated != null)
                Debug.LogWarning($"[{TableName}] 表上出現已移轉／已停用的舊 KEY（值仍會讀入，但功能已改制，請與後端確認）：{string.Join(", ", deprecated)}");

            // 完全不認得的 KEY → 提示需補進 ClubSettingClass
            List<string> unknown = null;
            // Keys on none of the three lists are collected as unknown.
            foreach (KeyValuePair<string, JToken> pair in json)
            {
                // Same membership tests as above, with deprecated keys also excluded, so each key
                // lands in at most one report.
                if (Array.IndexOf(AllKeys, pair.Key) >= 0 || Array.IndexOf(AllKeys, AliasOf(pair.Key)) >= 0
                    || Array.IndexOf(UnusedKeys, pair.Key) >= 0 || Array.IndexOf(DeprecatedKeys, pair.Key) >= 0)
                    continue;
                (unknown ??= new List<string>()).Add(pair.Key);
            }
            // A warning; the value was not applied to any ClubSettingClass field, which is why the
            // message says it was skipped.
            if (unknown != null)
                Debug.LogWarning($"[{TableName}] 表上有 client 未定義的 KEY（已略過，需補進 ClubSettingClass）：{string.Join(", ", unknown)}");
        }

        /// <summary>
        /// Runs after ReportMissingKeys. Most helpers check IsServerProvided themselves, so default
        /// values are not judged.
        /// </summary>
        private void Verify()
        {
            // A value below 1 is logged as locking the feature; the stored value is not changed.
            VerifyPositive(nameof(ClubSettingClass.CLUB_MEMBER_MAX),     _setting.CLUB_MEMBER_MAX);
            VerifyPositive(nameof(ClubSettingClass.CLUB_BADGE_COUNT),    _setting.CLUB_BADGE_COUNT);
            VerifyPositive(nameof(ClubSettingClass.DISPATCH_EXP),        _setting.DISPATCH_EXP);
            VerifyPositive(nameof(ClubSettingClass.DISPATCH_FUND),       _setting.DISPATCH_FUND);
            VerifyPositive(nameof(ClubSettingClass.DISPATCH_TRAIN),      _setting.DISPATCH_TRAIN);
            // VerifyMilliseconds has no IsServerProvided check of its own, so every caller adds
            // one.
            if (IsServerProvided(nameof(ClubSettingClass.DISPATCH_DURATION_MS)))
                VerifyMilliseconds(nameof(ClubSettingClass.DISPATCH_DURATION_MS), _setting.DISPATCH_DURATION_MS);
            VerifyPositive(nameof(ClubSettingClass.EXCHANGE_DAILY_PER_SLOT), _setting.EXCHANGE_DAILY_PER_SLOT);
            VerifyPositive(nameof(ClubSettingClass.EXCHANGE_R_PER_DISPATCH), _setting.EXCHANGE_R_PER_DISPATCH);
            // Checks length 3 and positive entries, because the getters silently fall back to
            // legacy fields otherwise.
            VerifyRarityTriple(nameof(ClubSettingClass.EXCHANGE_PIECE), _setting.EXCHANGE_PIECE, "一筆交換的技能碎片數");
            VerifyRarityTriple(nameof(ClubSettingClass.EXCHANGE_BADGE), _setting.EXCHANGE_BADGE, "一筆交換各方消耗的技能交換證");
            VerifyPositive(nameof(ClubSettingClass.EXCHANGE_OPTIONS),        _setting.EXCHANGE_OPTIONS);

            // This field is a float fraction, not Int100, so it gets its own zero check instead of
            // VerifyRate.
            if (IsServerProvided(nameof(ClubSettingClass.EVAL_EXCHANGE_TARGET_RATE)) && _setting.EVAL_EXCHANGE_TARGET_RATE <= 0f)
                Debug.LogError($"[{TableName}] EVAL_EXCHANGE_TARGET_RATE = {_setting.EVAL_EXCHANGE_TARGET_RATE}，此欄位是真 float（0.2 = 20%），不可為 0");

            VerifyPositive(nameof(ClubSettingClass.MINOR_DAILY_FREE),    _setting.MINOR_DAILY_FREE);
            VerifyPositive(nameof(ClubSettingClass.TICKET_WEEKLY_FREE),  _setting.TICKET_WEEKLY_FREE);
            // Four entries are expected, one per grade.
            VerifyArrayLength(nameof(ClubSettingClass.MINOR_GRADE_DMG_PCT), _setting.MINOR_GRADE_DMG_PCT?.Length ?? 0, 4, "C／B／A／S 四檔評級的 BOSS 剩餘血量門檻");

            // 陣列長度與次數上限必須吻合，否則第 DIAMOND_RUN_MAX 次查不到價格
            if (IsServerProvided(nameof(ClubSettingClass.DIAMOND_RUN_PRICE)))
            {
                // A null array counts as zero prices.
                int priceCount = _setting.DIAMOND_RUN_PRICE?.Length ?? 0;
                // Example: 3 prices with DIAMOND_RUN_MAX 5 logs that the 4th purchase has no
                // price; GetDiamondRunPrice(3) would return 0.
                if (priceCount != _setting.DIAMOND_RUN_MAX)
                    Debug.LogError($"[{TableName}] DIAMOND_RUN_PRICE 有 {priceCount} 筆價格，與 DIAMOND_RUN_MAX({_setting.DIAMOND_RUN_MAX}) 不符，第 {priceCount + 1} 次加場會查不到價格");
            }

            VerifyPositive(nameof(ClubSettingClass.KING_TARGET_LV), _setting.KING_TARGET_LV);

            // 里程碑門檻必須嚴格遞增，否則里程碑進度條會出現負長度或重複階
            if (IsServerProvided(nameof(ClubSettingClass.MILESTONE_D)))
            {
                // The thresholds are doubles, so the comparisons below are floating-point.
                double[] ms = _setting.MILESTONE_D;
                // A null array gives zero iterations.
                int msLen = ms != null ? ms.Length : 0;
                // Each step is checked against its predecessor. A non-positive step reports only
                // that fault and skips the order check.
                for (int i = 0; i < msLen; i++)
                {
                    // Example: [100, 300, 200] passes steps 1 and 2 and flags step 3 as not
                    // greater than step 2.
                    if (ms[i] <= 0)
                        Debug.LogError($"[{TableName}] MILESTONE_D 第 {i + 1} 階 = {ms[i]}，門檻是傷害值不可為 0 或負數，該階會顯示成沒門檻");
                    else if (i > 0 && ms[i] <= ms[i - 1])
                        Debug.LogError($"[{TableName}] MILESTONE_D 第 {i + 1} 階({ms[i]})沒有大於第 {i} 階({ms[i - 1]})，里程碑門檻必須遞增");
                }
            }

            // The lengths are compared only when both arrays were delivered.
            if (IsServerProvided(nameof(ClubSettingClass.TRAIN_THRESHOLDS)) && IsServerProvided(nameof(ClubSettingClass.TRAIN_DMG_BONUS)))
            {
                // Null arrays count as length 0, so one null array and one non-empty array
                // mismatch.
                int th = _setting.TRAIN_THRESHOLDS?.Length ?? 0;
                // The two arrays are expected to pair up index by index.
                int bn = _setting.TRAIN_DMG_BONUS?.Length ?? 0;
                // Only the length is compared; values are not checked.
                if (th != bn)
                    Debug.LogError($"[{TableName}] TRAIN_THRESHOLDS({th} 筆)與 TRAIN_DMG_BONUS({bn} 筆)長度不符，訓練值加成查不到對應級距");
            }

            // Four entries are expected, one per grade.
            VerifyArrayLength(nameof(ClubSettingClass.EVAL_GRADE_MIN), _setting.EVAL_GRADE_MIN?.Length ?? 0, 4, "S／A／B／C 四檔評級分數門檻");
            // Six weights are expected.
            VerifyArrayLength(nameof(ClubSettingClass.EVAL_WEIGHTS),   _setting.EVAL_WEIGHTS?.Length   ?? 0, 6, "評分六項權重");

            // Shared by the length check and the all-zero check below.
            int weekDays = _setting.CLUB_WEEK_DAYS?.Length ?? 0;
            // Length seven matches the Monday-first indexing in IsWeekBossOpenDay.
            VerifyArrayLength(nameof(ClubSettingClass.CLUB_WEEK_DAYS), weekDays, WeekDayCount, "週王開放星期（index 0＝週一）");
            // The all-zero check runs only on a delivered, correctly sized array; other sizes
            // already fall back to the weekend.
            if (IsServerProvided(nameof(ClubSettingClass.CLUB_WEEK_DAYS)) && weekDays == WeekDayCount)
            {
                // Stays false only if every slot is zero.
                bool anyDay = false;
                // Scans all seven slots, with no early exit.
                for (int i = 0; i < weekDays; i++)
                {
                    // Any non-zero value counts as open, the same as in IsWeekBossOpenDay.
                    if (_setting.CLUB_WEEK_DAYS[i] != 0)
                        anyDay = true;
                }
                // All zeros passes the length check but closes every day in IsWeekBossOpenDay.
                if (!anyDay)
                    Debug.LogError($"[{TableName}] CLUB_WEEK_DAYS 全為 0，週王將永遠不開放（企劃填表有誤？）");
            }

            // Must be at least 1 when delivered.
            VerifyPositive(nameof(ClubSettingClass.BOSS_RANK_MIN_RUNS), _setting.BOSS_RANK_MIN_RUNS);
            // Prize IDs are checked in their own method because it depends on the prize table
            // being loaded.
            VerifyClubRankPrize();

            // Either the MS or the H key passes this test through the alias.
            if (IsServerProvided(nameof(ClubSettingClass.DISBAND_COUNTDOWN_MS)))
                VerifyMilliseconds("DISBAND_COUNTDOWN", (long)DisbandCountdown.TotalMilliseconds);

            // The whole block is skipped when the cost array was not delivered.
            if (IsServerProvided(nameof(ClubSettingClass.EXCHANGE_SLOT_COST)))
            {
                // Each entry is expected to be [cost, required club level].
                int[][] slotCost = _setting.EXCHANGE_SLOT_COST;
                // A null array gives zero iterations.
                int slotLen = slotCost != null ? slotCost.Length : 0;

                // Starting at 0 means the first segment must need club level 1 or higher.
                int prevClubLevel = 0;
                // Walks each segment, carrying the previous valid level forward.
                for (int i = 0; i < slotLen; i++)
                {
                    // The inner array may be null in the data.
                    int[] seg = slotCost[i];
                    // Same two-entry rule that ExchangeSlotSegment applies.
                    if (seg == null || seg.Length < 2)
                    {
                        // Malformed segments are skipped, so they do not update prevClubLevel.
                        Debug.LogError($"[{TableName}] EXCHANGE_SLOT_COST 第 {i + 1} 段不是 [成本, 社團等級] 兩格，該段會查不到花費與門檻");
                        // The next segment is compared with the last well-formed one.
                        continue;
                    }
                    // A cost of 0 or less is flagged as a free expansion.
                    if (seg[0] <= 0)
                        Debug.LogError($"[{TableName}] EXCHANGE_SLOT_COST 第 {i + 1} 段成本 = {seg[0]}，擴充不該免費");
                    // Levels must strictly increase. Example: levels 3, 3 flag segment 2.
                    if (seg[1] <= prevClubLevel)
                        Debug.LogError($"[{TableName}] EXCHANGE_SLOT_COST 第 {i + 1} 段需社團 Lv{seg[1]}，沒有大於前一段 Lv{prevClubLevel}，段落順序有誤");
                    // Updated even after an ordering error, so each segment is compared only with
                    // its direct predecessor.
                    prevClubLevel = seg[1];

                    // A null instance or a max level of 0 gives 0, and the cap check below is
                    // skipped.
                    int maxLevel = ClubUpLvTable.Inst?.MaxLevel ?? 0;
                    // A segment whose level is above the highest level can never unlock.
                    if (maxLevel > 0 && seg[1] > maxLevel)
                        Debug.LogError($"[{TableName}] EXCHANGE_SLOT_COST 第 {i + 1} 段需社團 Lv{seg[1]}，但 ClubUpLvs 最高只到 Lv{maxLevel}，該段永遠解不開");
                }
            }

            // The getter falls back to 3 for non-positive values, but a delivered bad value is
            // still flagged.
            if (IsServerProvided(nameof(ClubSettingClass.EXCHANGE_SLOTS_DEFAULT)))
                VerifyPositive(nameof(ClubSettingClass.EXCHANGE_SLOTS_DEFAULT), _setting.EXCHANGE_SLOTS_DEFAULT);

            // Either the MS or the H key passes this test; the derived span is checked, as with
            // the disband countdown.
            if (IsServerProvided(nameof(ClubSettingClass.EXCHANGE_ORDER_EXPIRE_MS)))
                VerifyMilliseconds("EXCHANGE_ORDER_EXPIRE", (long)ExchangeOrderExpire.TotalMilliseconds);

            // Int100 rate check, stricter than VerifyPositive.
            VerifyRate(nameof(ClubSettingClass.EVENT_QUEST_MULT), _setting.EVENT_QUEST_MULT);
            // The legacy piece fields are checked only when delivered, since they are the fallback
            // for both rarity getters.
            VerifyPositive(nameof(ClubSettingClass.EXCHANGE_PIECE_R),    _setting.EXCHANGE_PIECE_R);
            VerifyPositive(nameof(ClubSettingClass.EXCHANGE_PIECE_SR),   _setting.EXCHANGE_PIECE_SR);
            VerifyPositive(nameof(ClubSettingClass.EXCHANGE_PIECE_SSR),  _setting.EXCHANGE_PIECE_SSR);
            VerifyPositive(nameof(ClubSettingClass.BOSS_TEAM_SIZE),      _setting.BOSS_TEAM_SIZE);
            VerifyPositive(nameof(ClubSettingClass.BOSS_DIFFICULTY_COUNT), _setting.BOSS_DIFFICULTY_COUNT);

            VerifyPositive(nameof(ClubSettingClass.CLUB_LEVEL_MAX), _setting.CLUB_LEVEL_MAX);

            // 倍率為 0 會讓資格分母歸零
            VerifyPlainMultiplier("QUEST_MULT_LOGIN", _setting.QUEST_MULT_LOGIN);
            // Plain integer multiplier, not Int100; see VerifyPlainMultiplier.
            VerifyPlainMultiplier("QUEST_MULT_DRILL", _setting.QUEST_MULT_DRILL);

            // Runs if either field was delivered, because changing one without the other breaks
            // the length pairing.
            if (IsServerProvided(nameof(ClubSettingClass.CLUB_LEVEL_EXP)) || IsServerProvided(nameof(ClubSettingClass.CLUB_LEVEL_MAX)))
            {
                // Example: CLUB_LEVEL_MAX 10 needs 9 entries, Lv2 through Lv10, matching
                // GetLevelUpExp's level-2 indexing.
                int required = _setting.CLUB_LEVEL_MAX - 1;
                // A null array counts as 0 entries.
                int actual = _setting.CLUB_LEVEL_EXP?.Length ?? 0;
                // Any difference is logged, whether the array is too long or too short.
                if (actual != required)
                    Debug.LogError($"[{TableName}] CLUB_LEVEL_EXP 長度 {actual} 與 CLUB_LEVEL_MAX({_setting.CLUB_LEVEL_MAX}) 不符，應為 {required} 筆（LV2~LV{_setting.CLUB_LEVEL_MAX}）");
            }
        }

        /// <summary>
        /// Default values are skipped; only delivered keys are judged.
        /// </summary>
        private void VerifyPositive(string key, int value)
        {
            // Includes the alias, so a paired key counts as delivered through its partner.
            if (!IsServerProvided(key))
                return;
            // Zero and negative values are both rejected.
            if (value <= 0)
                Debug.LogError($"[{TableName}] {key} = {value}，非正數會直接鎖死對應功能，請確認表上有這格且值正確");
        }

        /// <summary>
        /// For Int100 fields where 100 means 1x.
        /// </summary>
        private void VerifyRate(string key, int value)
        {
            // Default values are skipped.
            if (!IsServerProvided(key))
                return;
            // Values 1 to 9 are flagged as a scale mistake; 10 to 99 pass without a log.
            if (value <= 0)
                Debug.LogError($"[{TableName}] {key} = {value}，倍率不可為 0（Int100：100 = 1 倍）");
            else if (value < 10)
                // Int100 慣例下平時值不會小於 ~100；小值幾乎一定是刻度弄錯
                Debug.LogError($"[{TableName}] {key} = {value}，倍率刻度疑似寫錯：Int100 慣例下平時應為 {RateScale}，填 1 會變成 0.01 倍");
        }

        /// <summary>
        /// Not gated by IsServerProvided; callers decide when it runs.
        /// </summary>
        private void VerifyMilliseconds(string key, long value)
        {
            // Zero and negative spans are both flagged.
            if (value <= 0)
                Debug.LogError($"[{TableName}] {key} = {value}，毫秒欄位不可為 0");
        }

        /// <summary>QUEST_MULT_* 為「社課任務目標倍數」純整數，非 Int100</summary>
        private void VerifyPlainMultiplier(string key, int value)
        {
            // Default values are skipped.
            if (!IsServerProvided(key))
                return;
            // Zero or negative values log an error and skip the scale warning.
            if (value <= 0)
            {
                Debug.LogError($"[{TableName}] {key} = {value}，社課任務目標倍數不可為 0");
                // Returns early so one value gets at most one log.
                return;
            }
            // 若實際為 Int100 刻度，104 會被當成倍數 104 → 目標爆量且看似合法，事先以警告提示
            if (value >= RateScale)
                Debug.LogWarning($"[{TableName}] {key} = {value}，數值偏大疑似改走 Int100 刻度；本表目前當純整數倍數用，請與企劃／後端確認");
        }

        /// <summary>
        /// Gated on delivery; a default array of any length is never reported.
        /// </summary>
        private void VerifyArrayLength(string key, int actual, int expect, string usage)
        {
            // A key not in _serverKeys or its alias is skipped.
            if (!IsServerProvided(key))
                return;
            // Exact match required; both longer and shorter arrays are logged.
            if (actual != expect)
                Debug.LogError($"[{TableName}] {key} 有 {actual} 筆，預期 {expect} 筆（{usage}）");
        }

        /// <summary>
        /// 稀有度陣列（索引 0／1／2 ＝ R／SR／SSR）的值域檢查。
        /// 只在下發欄位有效時才驗：未下發時 client 已讀舊欄位備援；
        /// 一旦下發卻長度不符或有非正數，getter 會靜默退回舊欄位，故以 ERROR 告警。
        /// </summary>
        private void VerifyRarityTriple(string key, int[] values, string usage)
        {
            // Undelivered arrays are skipped because the getters use the legacy fields instead.
            if (!IsServerProvided(key))
                return;

            // A null array counts as length 0 and fails the length check.
            int actual = values != null ? values.Length : 0;
            // Logs a length mismatch first, then checks each entry.
            VerifyArrayLength(key, actual, ExchangeRarityCount, $"{usage}，順序固定 [R, SR, SSR]");

            // Bounded by both lengths, so a short array is not indexed past its end and a long one
            // is not indexed past SSR. Example: [3,0] logs the length error and a zero in the SR
            // slot.
            for (int i = 0; i < actual && i < ExchangeRarityCount; i++)
            {
                // Non-positive entries are logged because ReadRarityValue would replace them with
                // the legacy field.
                if (values[i] <= 0)
                    Debug.LogError($"[{TableName}] {key} 第 {i + 1} 格（{ExchangeRarityNames[i]}）= {values[i]}，非正數會讓該稀有度退回舊欄位／預設值，請確認表上有這格且值正確");
            }
        }

        /// <summary>
        /// 名次獎勵兩格的檢查（查不到會悄悄少獎勵，一律提示）。
        /// PRIZE_ID 查表依賴獎勵表是否已載入，未載入時略過不誤報。
        /// </summary>
        private void VerifyClubRankPrize()
        {
            // The prize-existence checks run only when PrizeTable has an instance with at least
            // one parsed prize. Otherwise only the positive-ID checks run.
            bool checkPrizeTable = PrizeTable.Inst != null
                && PrizeTable.Inst.PrizeParses != null
                && PrizeTable.Inst.PrizeParses.Count > 0;

            // Skipped entirely when the top-prize list was not delivered.
            if (IsServerProvided(nameof(ClubSettingClass.BOSS_RANK_CLUB_TOP_PRIZE_ID)))
            {
                // Position i holds the prize for rank i+1.
                int[] ids = _setting.BOSS_RANK_CLUB_TOP_PRIZE_ID;
                // A null array gives zero length and no per-rank checks.
                int len = ids != null ? ids.Length : 0;
                // Exactly ClubTopPrizeCount entries are expected.
                VerifyArrayLength(nameof(ClubSettingClass.BOSS_RANK_CLUB_TOP_PRIZE_ID), len, ClubTopPrizeCount, "全服社團榜前 50 名的名次獎勵（第 N 格＝第 N 名）");

                // Collects IDs that pass the positive check but are not found in the prize table.
                List<int> missing = null;
                // Each rank is checked in turn.
                for (int i = 0; i < len; i++)
                {
                    // An ID of 0 or less is logged per rank, not collected.
                    if (ids[i] <= 0)
                        Debug.LogError($"[{TableName}] BOSS_RANK_CLUB_TOP_PRIZE_ID 第 {i + 1} 名沒填 PRIZE_ID，該名次會發空獎");
                    else if (checkPrizeTable && PrizeTable.Inst.FindDataByID(ids[i]) == null)
                    {
                        // Created only when the first missing ID is found.
                        missing ??= new List<int>();
                        // Duplicate IDs are reported once even if several ranks share them.
                        if (!missing.Contains(ids[i]))
                            missing.Add(ids[i]);
                    }
                }
                // One combined error for all unknown IDs.
                if (missing != null)
                    Debug.LogError($"[{TableName}] BOSS_RANK_CLUB_TOP_PRIZE_ID 以下 PRIZE_ID 在獎勵表查不到（該名次會發空獎）：{string.Join(", ", missing)}");
            }

            // Skipped when the join prize was not delivered.
            if (IsServerProvided(nameof(ClubSettingClass.BOSS_RANK_CLUB_JOIN_PRIZE_ID)))
            {
                // Single ID used for every rank after ClubTopPrizeCount.
                int id = _setting.BOSS_RANK_CLUB_JOIN_PRIZE_ID;
                // Example: with 50 top ranks, the message refers to rank 51 and below.
                if (id <= 0)
                    Debug.LogError($"[{TableName}] BOSS_RANK_CLUB_JOIN_PRIZE_ID = {id}，第 {ClubTopPrizeCount + 1} 名以後會發空獎");
                else if (checkPrizeTable && PrizeTable.Inst.FindDataByID(id) == null)
                    Debug.LogError($"[{TableName}] BOSS_RANK_CLUB_JOIN_PRIZE_ID = {id} 在獎勵表查不到，第 {ClubTopPrizeCount + 1} 名以後會發空獎");
            }
        }

        /// <summary>
        /// 單位不同的同義欄位互為備援（毫秒優先，無則退回舊小時欄位）
        /// </summary>
        private static string AliasOf(string key)
            => key switch
            {
                "DISBAND_COUNTDOWN_MS" => "DISBAND_COUNTDOWN_H",
                "DISBAND_COUNTDOWN_H" => "DISBAND_COUNTDOWN_MS",
                "EXCHANGE_ORDER_EXPIRE_MS" => "EXCHANGE_ORDER_EXPIRE_H",
                "EXCHANGE_ORDER_EXPIRE_H" => "EXCHANGE_ORDER_EXPIRE_MS",
                _ => key
            };

        /// <summary>
        /// Truncates to 120 characters for log output; shorter input is returned as-is.
        /// </summary>
        private static string Head(string data)
            => data.Length <= 120 ? data : data.Substring(0, 120);

        /// <summary>
        /// 表上只有舊交換欄位（EXCHANGE_PIECE_R…）而無新欄位 EXCHANGE_PIECE 時視為舊版交換表，
        /// 此時不回報缺新 KEY，也不把舊交換 KEY 當成停用欄位。
        /// </summary>
        private static bool IsLegacyExchangeTable(JObject json)
            => json[nameof(ClubSettingClass.EXCHANGE_PIECE)] == null
               && json[nameof(ClubSettingClass.EXCHANGE_PIECE_R)] != null;

        #endregion
    }
}
