/*
 * Holds the rules and text for the relay event. Lap math derives laps and the current lap's
 * progress from a running baton total at four batons per lap. Reason strings map to and from
 * RelayBatonState, and the current season's relay event is looked up by template type. RelayText
 * gives each display string as a localization key with three fallback texts, some formatted with
 * counts. RelayCharacter resolves display names and default skin IDs from the character table,
 * with fallbacks when data is missing.
 */
using Utility.Localization;
using Utility.Singleton;

namespace Utility {
    public static class RelayDefine {
        public const string TemplateType = "RELAY";
        /// <summary>
        /// Mission condition value that marks a mission as a lap milestone on the page.
        /// </summary>
        public const string ConditionLaps = "接力圈數";

        /// <summary>
        /// Wire values of RelayBaton.Reason. StateOf and ReasonOf translate them both ways.
        /// </summary>
        private const string REASON_COUNTED = "COUNTED";
        private const string REASON_ALREADY_TODAY = "ALREADY_TODAY";
        private const string REASON_DAILY_LIMIT = "DAILY_LIMIT";

        /// <summary>
        /// A lap fills at four batons, and a day allows four. The two limits are separate
        /// constants, though the stamp and runner rows both size their loops from them.
        /// </summary>
        public const int BatonsPerLap = 4;
        public const int DailyBatonLimit = 4;

        /// <summary>
        /// Whole laps done. E.g. 10 batons give 10 / 4 = 2. A negative total gives 0.
        /// </summary>
        public static int LapsOf(int totalBatons) { return totalBatons >= 0 ? totalBatons / BatonsPerLap : 0; }
        /// <summary>
        /// Batons into the current lap. E.g. 10 batons give 10 % 4 = 2. A negative total gives 0.
        /// </summary>
        public static int LapProgressOf(int totalBatons) { return totalBatons >= 0 ? totalBatons % BatonsPerLap : 0; }

        /// <summary>
        /// Any other string, including null or empty, maps to Unknown.
        /// </summary>
        public static RelayBatonState StateOf(string reason) {
            switch (reason) {
                case REASON_COUNTED: return RelayBatonState.Counted;
                case REASON_ALREADY_TODAY: return RelayBatonState.AlreadyRanToday;
                case REASON_DAILY_LIMIT: return RelayBatonState.DailyFull;
                default: return RelayBatonState.Unknown;
            }
        }

        /// <summary>
        /// The inverse of StateOf for the three known states. Unknown maps to an empty string,
        /// which StateOf turns back into Unknown.
        /// </summary>
        public static string ReasonOf(RelayBatonState state) {
            switch (state) {
                case RelayBatonState.Counted: return REASON_COUNTED;
                case RelayBatonState.AlreadyRanToday: return REASON_ALREADY_TODAY;
                case RelayBatonState.DailyFull: return REASON_DAILY_LIMIT;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Returns null when there is no current season or none of its events has the relay
        /// template type. Otherwise it returns the first match.
        /// </summary>
        public static SeasonEventClass FindCurrentEvent() {
            SeasonClass season = Singleton<SeasonTable>.Inst.GetCurrent();
            if (season == null) return null;
            return Singleton<SeasonEventTable>.Inst.FindBySeason(season.SEASON_ID)
                .Find(row => row.TEMPLATE_TYPE == TemplateType);
        }
    }

    /// <summary>
    /// Properties are read again on each access, so text follows the current language at render
    /// time.
    /// </summary>
    public static class RelayText {
        private const string KEY_UNIT_BATON = "42001";
        private const string KEY_UNIT_LAP = "42002";
        private const string KEY_CURRENT_LAP = "42003";
        private const string KEY_LAP_PROGRESS = "42004";
        private const string KEY_TODAY_PROGRESS = "42005";
        private const string KEY_TODAY_FULL = "42006";
        private const string KEY_RAN_TODAY_MARK = "42007";
        private const string KEY_OVER_MAX_LAP = "42008";
        private const string KEY_GAIN = "42023";
        private const string KEY_COUNTED = "42024";
        private const string KEY_DAILY_FULL = "42026";
        private const string KEY_NOT_PLAYED = "42025";
        private const string KEY_MILESTONE = "42014";
        private const string KEY_TITLE = "42015";
        private const string KEY_SHORT_NAME = "42016";
        private const string KEY_LAP_NAME = "42017";
        private const string KEY_BANNER = "42018";
        private const string KEY_TODAY_RUNNERS = "42019";
        private const string KEY_RULE = "42020";
        private const string KEY_LOCKED = "42021";
        private const string KEY_REWARD = "42022";
        private const string KEY_CLAIM = "81";
        private const string KEY_CLAIMED = "79";

        /// <summary>
        /// Units and names used in event text. Banner is the subtitle the page passes to SetHeader.
        /// </summary>
        public static string UnitBaton { get { return FallbackText.Get(KEY_UNIT_BATON, "章", "章", "stamp"); } }
        public static string UnitLap { get { return FallbackText.Get(KEY_UNIT_LAP, "張", "张", "card"); } }
        public static string Title { get { return FallbackText.Get(KEY_TITLE, "新生報到集章", "新生报到集章", "New Student Check-in"); } }
        public static string ShortName { get { return FallbackText.Get(KEY_SHORT_NAME, "報到集章", "报到集章", "Check-in Stamps"); } }
        public static string LapName { get { return FallbackText.Get(KEY_LAP_NAME, "集章卡", "集章卡", "Stamp Card"); } }
        public static string Banner { get { return FallbackText.Get(KEY_BANNER, "每位角色報到蓋 1 章，4 章集滿 1 張集章卡", "每位角色报到盖 1 章，4 章集满 1 张集章卡", "Each character who checks in earns 1 Stamp. 4 Stamps fill 1 Stamp Card."); } }

        /// <summary>
        /// Formats the batons gained into the settlement text, e.g. Gain(3) gives "Checked in!
        /// Stamps +3" in the English fallback.
        /// </summary>
        public static string Gain(int batons) {
            return string.Format(FallbackText.Get(KEY_GAIN, "報到成功！蓋章 +{0}", "报到成功！盖章 +{0}", "Checked in! Stamps +{0}"), batons);
        }

        public static string Counted(string characterName) {
            return string.Format(FallbackText.Get(KEY_COUNTED, "{0} 完成今日報到", "{0} 完成今日报到", "{0} checked in today"), characterName);
        }

        /// <summary>
        /// The limit shown comes from RelayDefine.DailyBatonLimit rather than being written into
        /// the text.
        /// </summary>
        public static string DailyFull {
            get { return string.Format(FallbackText.Get(KEY_DAILY_FULL, "今天的 {0} 章都蓋滿了，明天再來報到吧！", "今天的 {0} 章都盖满了，明天再来报到吧！", "All {0} stamps for today are done. Come back tomorrow!"), RelayDefine.DailyBatonLimit); }
        }
        public static string NotPlayed { get { return FallbackText.Get(KEY_NOT_PLAYED, "（沒上場也算）", "（没上场也算）", " (counts even without playing)"); } }

        /// <summary>
        /// The page passes CurrentLap, which is Laps + 1, so 8 batons read as card 3.
        /// </summary>
        public static string CurrentLap(int lap) { return string.Format(FallbackText.Get(KEY_CURRENT_LAP, "第 {0} 張", "第 {0} 张", "Card {0}"), lap); }
        public static string LapProgress(int progress) { return string.Format(FallbackText.Get(KEY_LAP_PROGRESS, "本張 {0}／4", "本张 {0}／4", "This card {0}/4"), progress); }
        /// <summary>
        /// Today count shown beside the daily-full note when IsTodayFull holds.
        /// </summary>
        public static string TodayProgress(int today) { return string.Format(FallbackText.Get(KEY_TODAY_PROGRESS, "今日 {0}／4", "今日 {0}／4", "Today {0}/4"), today); }
        public static string TodayFull { get { return FallbackText.Get(KEY_TODAY_FULL, "今日已滿", "今日已满", "Full today"); } }
        public static string RanTodayMark { get { return FallbackText.Get(KEY_RAN_TODAY_MARK, "今天已報到", "今天已报到", "Checked in"); } }
        public static string OverMaxLap { get { return FallbackText.Get(KEY_OVER_MAX_LAP, "照樣蓋章，沒有更多獎勵", "照样盖章，没有更多奖励", "Stamps still count, no more rewards"); } }
        public static string TodayRunners { get { return FallbackText.Get(KEY_TODAY_RUNNERS, "今天已報到（灰＝今天不再蓋章）", "今天已报到（灰＝今天不再盖章）", "Checked in today (grayed out = no more Stamps today)"); } }

        /// <summary>
        /// Milestone and claim texts for lap missions.
        /// </summary>
        public static string Milestone(int laps) { return string.Format(FallbackText.Get(KEY_MILESTONE, "集滿第 {0} 張", "集满第 {0} 张", "Complete card {0}"), laps); }
        public static string Claim { get { return FallbackText.Get(KEY_CLAIM, "領取", "领取", "Claim"); } }
        public static string Claimed { get { return FallbackText.Get(KEY_CLAIMED, "已領取", "已领取", "Received"); } }
        /// <summary>
        /// The amount uses invariant "N0" grouping, so 12345 becomes "12,345" in any culture.
        /// </summary>
        public static string Reward(string rewardName, int amount) { return string.Format(FallbackText.Get(KEY_REWARD, "{0} ×{1}", "{0} ×{1}", "{0} ×{1}"), rewardName, amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)); }
        public static string Locked { get { return FallbackText.Get(KEY_LOCKED, "未達成", "未达成", "Not Reached"); } }
        public static string Rule { get { return FallbackText.Get(KEY_RULE, "每位角色打一場有效戰鬥（PvP、PvE，勝／敗／平手都算）＝去報到蓋 1 章（3v3＝選進陣容的 3 位都蓋，2-0 提前結束也算）；同一位角色每天 1 章、每天最多 4 章；任意 4 章集滿 1 張集章卡。角色少也能集，只是慢一點。", "每位角色打一场有效战斗（PvP、PvE，胜／败／平手都算）＝去报到盖 1 章（3v3＝选进阵容的 3 位都盖，2-0 提前结束也算）；同一位角色每天 1 章、每天最多 4 章；任意 4 章集满 1 张集章卡。角色少也能集，只是慢一点。", "Each character earns 1 Stamp per valid battle (PvP or PvE; win, lose, or draw). In 3v3, all 3 characters on your roster earn a Stamp, even if the match ends 2-0. Each character can earn 1 Stamp per day, up to 4 Stamps per day. Any 4 Stamps fill 1 Stamp Card. Fewer characters just means slower progress."); } }
    }

    // 面板上顯示角色名/頭像用。
    public static class RelayCharacter {
        /// <summary>
        /// Falls back to "#" plus the ID, e.g. "#1007", when the character is missing, has no name
        /// ID, or its localized name is empty.
        /// </summary>
        public static string Name(int characterID) {
            CharacterClass config = Singleton<CharacterTable>.Inst.FindDataByID(characterID);
            if (config == null || config.CHARACTERS_NAME_ID <= 0) return string.Format("#{0}", characterID);
            string name = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(config.CHARACTERS_NAME_ID.ToString());
            return string.IsNullOrEmpty(name) ? string.Format("#{0}", characterID) : name;
        }

        /// <summary>
        /// Returns the first listed skin, or 0 when there is no config or no skins. RenderRunners
        /// skips the icon load on 0.
        /// </summary>
        public static int DefaultSkinID(int characterID) {
            CharacterClass config = Singleton<CharacterTable>.Inst.FindDataByID(characterID);
            return config == null || config.CHARACTERS_SKINS == null || config.CHARACTERS_SKINS.Count == 0 ? 0 : config.CHARACTERS_SKINS[0];
        }
    }
}
