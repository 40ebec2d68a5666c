/*
 * Decides which main-story levels show a reward preview and resolves what that preview shows, with
 * PreviewInfo carrying the result. ShouldShow picks the levels. Resolve finds the reward item for
 * a chapter key and a 1-based level index. ResolveTitle, ResolveDisplayName and
 * GetCharacterSpineKey then turn that result into the two text lines and, for character rewards, a
 * Spine key. Lookups go through ChapterMainsTable, ItemTable, CharacterTable and LocalizationMGR,
 * and missing data leads to a null result, meaning no preview.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 關卡預覽格資料結構（由 <see cref="MainStoryRewardPreview.Resolve"/> 產生）
    /// </summary>
    public class PreviewInfo
    {
        public string PrizeType;
        public string TargetID;
        public ItemClass Item;
        /// <summary>
        /// The raw reward item key, used as the display name when no localized name is found.
        /// </summary>
        public string FallbackName;
        /// <summary>
        /// The second element of the reward entry as text, empty when absent; only a parsed value
        /// above 1 is shown.
        /// </summary>
        public string Quantity;
    }

    /// <summary>
    /// 主線關卡右側「通關即可獲得」的獎勵預覽。
    /// 第 10 關，以及第 1 章的第 5 關會顯示預覽。
    /// </summary>
    public static class MainStoryRewardPreview
    {
        // 里程碑關：必定顯示預覽
        private const int MilestoneLevelIndex = 10;
        // 章節 1 的特例關：idx 5 顯示預覽
        private const int ExceptionChapterNumber = 1;
        private const int ExceptionLevelIndex = 5;

        // 預覽小標題（上行）：本地化字串 Key（"通關即可獲得"，7226）。
        // 本地化查不到時顯示 FallbackTitle
        private const string TitleLocKey = "7226";
        private const string FallbackTitle = "通關即可獲得";

        // 角色解鎖顯示該角色 spine：依 CharacterTable 的預設 skin（CHARACTERS_SKINS[0]）
        // 組合 "{skinID}_character"（例：270400_character）
        private const string CharacterSpineKeyFormat = "{0}_character";
        // 角色 spine 使用的動畫名稱
        public const string CharacterWinAnimation = "2p_win_loop";

        // 匹配 "C1S1_full" 內的章節編號，例：C1S1_full → 1
        private static readonly Regex ChapterNumberPattern = new Regex(@"C(\d+)");

        /// <summary>判斷此關是否要顯示獎勵預覽。</summary>
        public static bool ShouldShow(string chapterKey, int levelIndex)
        {
            // Level 10 of any chapter shows a preview, but level 5 only in chapter 1:
            // ("C1S1_full", 5) is true and ("C2S1_full", 5) is false.
            if (levelIndex == MilestoneLevelIndex) return true;

            return levelIndex == ExceptionLevelIndex
                   && ParseChapterNumber(chapterKey) == ExceptionChapterNumber;
        }

        /// <summary>從章節 key（如 "C1S1_full"）抽出章節編號；抽不到回傳 -1。</summary>
        private static int ParseChapterNumber(string chapterKey)
        {
            if (string.IsNullOrEmpty(chapterKey)) return -1;
            Match match = ChapterNumberPattern.Match(chapterKey);
            // Digits that overflow int fail TryParse and also give -1.
            return match.Success && int.TryParse(match.Groups[1].Value, out int n) ? n : -1;
        }

        /// <summary>預覽小標題：本地化字串，查不到時退回 FallbackTitle。</summary>
        public static string ResolveTitle()
        {
            if (string.IsNullOrEmpty(TitleLocKey)) return FallbackTitle;

            string title = Loc(TitleLocKey);
            // A null or empty localization result falls back to the fixed title.
            return string.IsNullOrEmpty(title) ? FallbackTitle : title;
        }

        /// <summary>
        /// 依主線章節 key + 關卡 index 找出該關的通關獎勵。
        /// 對 Reward list 由後往前遍歷，跳過 ItemTable 查無結果的項目，取第一個可用的。
        /// 找不到章節、關卡索引越界、或全部 reward 都查不到時回傳 null（不顯示預覽）。
        /// </summary>
        public static PreviewInfo Resolve(string chapterKey, int levelIndex)
        {
            List<ChapterSceneData> scenes = ChapterMainsTable.Inst.FindAllScenesByKey(chapterKey);
            // levelIndex is 1-based, so level 3 reads scenes[2]; level 0 or an index past the end
            // gives null.
            int idx = levelIndex - 1;
            if (scenes == null || idx < 0 || idx >= scenes.Count) return null;

            List<List<string>> rewards = scenes[idx].Reward;
            if (rewards == null || rewards.Count == 0) return null;

            // Each reward entry is a string list, with [0] the item key and [1] an optional
            // quantity. Scanning from the end, the last entry whose key exists in ItemTable wins,
            // so an unknown last key lets the entry before it show.
            for (int i = rewards.Count - 1; i >= 0; i--)   // 由後往前：跳過無法顯示的 reward
            {
                List<string> reward = rewards[i];
                if (reward == null || reward.Count == 0) continue;

                string itemName = reward[0];
                if (string.IsNullOrEmpty(itemName)) continue;

                ItemClass data = ItemTable.Inst.FindDataByName(itemName);
                if (data == null) continue;   // 查無道具資料自動略過

                return new PreviewInfo { PrizeType = data.PRIZE_TYPE, TargetID = data.TARGET_ID, Item = data, FallbackName = itemName, Quantity = reward.Count > 1 ? reward[1] : string.Empty };
            }
            return null;
        }

        /// <summary>
        /// 實際獎勵名稱（下行顯示）：道具 MESSAGE_ID → （角色專用）角色表名稱 → 原始道具 key；
        /// 數量 &gt; 1 時尾端加 " x數量"。
        /// </summary>
        public static string ResolveDisplayName(PreviewInfo info)
        {
            if (info == null) return string.Empty;

            string title = null;
            if (info.Item != null && !string.IsNullOrEmpty(info.Item.MESSAGE_ID))
                title = Loc(info.Item.MESSAGE_ID);

            // A character reward without a usable MESSAGE_ID falls back to the character's own
            // name before the raw key.
            if (string.IsNullOrEmpty(title) && IsCharacterReward(info))
                title = ResolveCharacterName(info.TargetID);

            if (string.IsNullOrEmpty(title)) title = info.FallbackName ?? string.Empty;

            // Quantity "3" gives "Name x3"; "1", empty or non-numeric text leaves the name
            // unchanged.
            return int.TryParse(info.Quantity, out int qty) && qty > 1 ? $"{title} x{qty}" : title;
        }

        /// <summary>角色 TARGET_ID → 角色表本地化名稱；查不到回傳 null。</summary>
        private static string ResolveCharacterName(string targetID)
        {
            if (!int.TryParse(targetID, out int characterID)) return null;
            CharacterClass character = CharacterTable.Inst.FindDataByID(characterID);
            // A CHARACTERS_NAME_ID of 0 or less counts as no name; otherwise the number as text is
            // the localization key.
            return character != null && character.CHARACTERS_NAME_ID > 0
                ? Loc(string.Format("{0}", character.CHARACTERS_NAME_ID))
                : null;
        }

        private static string Loc(string key)
        {
            return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key);
        }

        /// <summary>是否為「解鎖角色」獎勵（PRIZE_TYPE = CharacterID）。</summary>
        public static bool IsCharacterReward(PreviewInfo info)
        {
            // An exact, case-sensitive match on the prize type string.
            return info != null && info.PrizeType == "CharacterID";
        }

        /// <summary>角色獎勵的 spine key = "{預設 skinID}_character"；抽不到 skin 回傳 null。</summary>
        public static string GetCharacterSpineKey(PreviewInfo info)
        {
            if (info == null || !int.TryParse(info.TargetID, out int characterID)) return null;

            int skinID = ResolveDefaultSkinId(characterID);
            // A skin ID of 0 from ResolveDefaultSkinId, or any non-positive ID, yields null, so no
            // Spine key is produced.
            return skinID > 0 ? string.Format(CharacterSpineKeyFormat, skinID) : null;
        }

        /// <summary>預設 skin = CharacterTable.CHARACTERS_SKINS[0]；查不到回傳 0。</summary>
        private static int ResolveDefaultSkinId(int characterID)
        {
            CharacterClass character = CharacterTable.Inst.FindDataByID(characterID);
            // The first listed skin is taken as the default.
            return character == null || character.CHARACTERS_SKINS == null || character.CHARACTERS_SKINS.Count == 0
                ? 0
                : character.CHARACTERS_SKINS[0];
        }
    }
}
