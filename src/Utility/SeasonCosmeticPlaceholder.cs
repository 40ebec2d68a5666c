using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 賽季扮相佔位值 — 給結算 / 配對列表用。
    /// bot (Monster / Faker) 一律回 0（不顯示稱號、不播特效、不放勝利姿態）；玩家沿用原值。
    /// </summary>
    public static class SeasonCosmeticPlaceholder
    {
        /// <summary>
        /// 對戰效果佔位 animation 名稱。
        /// </summary>
        public const string PlaceholderMatchEffectAnimation = "vs_loop2";

        private const string MonsterAccount = "Monster";
        private const string FakerAccount = "Faker";

        /// <summary>
        /// account 字串是否屬 server bot（Monster 新手 / Faker 隨機 NPC）。
        /// </summary>
        public static bool IsBot(string account)
        {
            // Exact, case-sensitive comparison, so a null or differently cased account counts as a
            // player.
            return account == MonsterAccount || account == FakerAccount;
        }

        /// <summary>
        /// 稱號 ID 解析。bot → 0（留白不顯示）；玩家 → 原值。
        /// </summary>
        public static int ResolveTitleID(int raw, string account)
        {
            if (IsBot(account)) return 0;
            return raw;
        }

        /// <summary>
        /// 對戰效果 ID 解析。bot → 0（上層 UI 跳過播放）；玩家 → 原值。
        /// </summary>
        public static int ResolveMatchEffectID(int raw, string account)
        {
            if (IsBot(account)) return 0;
            return raw;
        }

        /// <summary>
        /// 勝利姿態 ID 解析。bot → 0（上層 UI 跳過姿態播放）；玩家 → 原值。
        /// </summary>
        public static int ResolveVictoryPoseID(int raw, string account)
        {
            if (IsBot(account)) return 0;
            return raw;
        }

        #region 對外佔位查詢 helpers

        /// <summary>
        /// 依 titleID 從 ItemTable 取在地化稱號；titleID 無效回 null，找不到字串時回 <c>"稱號{titleID}"</c> 佔位。
        /// </summary>
        public static string GetTitleText(int titleID)
        {
            // Null means show no title. This differs from the placeholder text returned for a
            // positive ID with no string.
            if (titleID <= 0) return null;

            // ItemTable 含 TitleID 欄；MESSAGE_ID → LocalizationMGR 走在地化字串
            ItemClass item = Singleton<ItemTable>.Inst.FindDataByType("TitleID", titleID.ToString());
            // An item without MESSAGE_ID, or with an empty translation, falls through to the
            // placeholder. Example: titleID 12 gives "稱號12".
            if (item != null && !string.IsNullOrEmpty(item.MESSAGE_ID))
            {
                string localized = LocalizationMGR.Inst.GetLocalizedString(item.MESSAGE_ID);
                if (!string.IsNullOrEmpty(localized)) return localized;
            }

            // 找不到對應字串 → 落回佔位
            return $"稱號{titleID}";
        }

        /// <summary>
        /// 依 effectID 取 animation 名稱。回 bool 表「應播效果」，false 表略過。
        /// 目前回固定 placeholder animation 名稱。
        /// </summary>
        public static bool TryGetMatchEffect(int effectID, out string animation)
        {
            animation = null;
            // A non-positive ID, including the 0 given to bots, means skip. Every positive ID
            // shares one animation.
            if (effectID <= 0) return false;
            animation = PlaceholderMatchEffectAnimation;
            return true;
        }

        /// <summary>
        /// 依 poseID 取開始姿態 / 循環姿態名稱。回 bool 表「應播姿態」。
        /// 目前回以 target 組成的佔位姿態名稱。
        /// </summary>
        public static bool TryGetVictoryPose(int poseID, string target, out string start, out string loop)
        {
            start = null;
            loop = null;
            if (poseID <= 0) return false;

            // Example: target "hero" gives "hero_game_start" and "hero_win_loop". A null target
            // yields the bare suffixes.
            start = target + "_game_start";
            loop = target + "_win_loop";
            return true;
        }

        #endregion
    }
}
