/*
 * Supplies two extra match-effect entries and remembers which one is equipped for each player and
 * character in PlayerPrefs, without sending anything to the server. ID 990101 is marked owned and
 * 990102 is locked. AppearanceService checks IsEnabled before it calls in here. It adds these
 * entries to its list, reads the stored choice when the server reports no effect, and writes the
 * choice here when equipping.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 外觀假資料（僅開發環境）
    ///   - 對戰特效：追加測試項目 ID 990101（已解鎖）/ 990102（未解鎖）
    ///   - 佩戴狀態存於 PlayerPrefs，不發協定
    /// </summary>
    public static class AppearanceFakeServer
    {
        private const string PREFS_PREFIX = "AppearanceFake";
        private const int TestOwnedId = 990101;
        private const int TestMasteryId = 990102;

        /// <summary>
        /// False when the StaticData singleton is missing, so callers can check this before
        /// StaticData exists without a null error.
        /// </summary>
        public static bool IsEnabled => Singleton<StaticData>.Inst != null
            && Singleton<StaticData>.Inst.Environment == Environment.DEV;

        /// <summary>取假對戰特效清單（含一筆未解鎖項目）。</summary>
        public static List<AppearanceItemData> GetMatchEffectItems()
        {
            // Builds a new list on each call, so callers may add to or change it without affecting
            // later calls.
            List<AppearanceItemData> list = new List<AppearanceItemData>();
            list.Add(new AppearanceItemData
            {
                Id = TestOwnedId,
                Name = FallbackText.Get("", "環繞特效（測試）", "环绕特效（测试）", "Aura (Test)"),
                Owned = true
            });
            // This entry is not owned, so SetEquippedMatchEffect refuses it.
            list.Add(new AppearanceItemData
            {
                Id = TestMasteryId,
                Name = FallbackText.Get("", "專精環繞特效", "专精环绕特效", "Mastery Aura"),
                Owned = false,
                ObtainText = FallbackText.Get("", "專精階 8 解鎖", "专精阶 8 解锁", "Mastery Rank 8")
            });
            return list;
        }

        public static bool IsFakeMatchEffect(int itemId)
        {
            // Matches only the two test IDs; 0 and every server-side effect ID return false.
            return itemId == TestOwnedId || itemId == TestMasteryId;
        }

        public static int GetEquippedMatchEffect(int characterId)
        {
            int playerId = SelfPlayerId();
            // With no known player there is no key to read, so the result is 0, meaning
            // unequipped.
            if (playerId == 0)
            {
                return 0;
            }

            int saved = PlayerPrefs.GetInt(PrefsKey(playerId, characterId), 0);
            // A stored 0 (cleared slot), a missing key, or any ID that is not a test ID all read
            // back as 0.
            if (!IsFakeMatchEffect(saved))
            {
                return 0;
            }

            return saved;
        }

        /// <summary>佩戴假對戰特效；非假項目視為取消。假項目須已解鎖。</summary>
        public static bool SetEquippedMatchEffect(int characterId, int itemId)
        {
            int playerId = SelfPlayerId();
            if (playerId == 0)
            {
                return false;
            }

            // Test IDs must be owned: 990101 is stored, 990102 returns false and leaves the
            // previous value stored.
            if (IsFakeMatchEffect(itemId))
            {
                List<AppearanceItemData> items = GetMatchEffectItems();
                AppearanceItemData match = items.Find((AppearanceItemData x) => { return x.Id == itemId; });
                if (match == null || !match.Owned)
                {
                    return false;
                }
            }
            else
            {
                // Any other ID clears the local slot, so a server-side effect no longer shows a
                // test effect as equipped.
                itemId = 0;
            }

            PlayerPrefs.SetInt(PrefsKey(playerId, characterId), itemId);
            PlayerPrefs.Save();
            return true;
        }

        private static string PrefsKey(int playerId, int characterId)
        {
            // Player 42 with character 7 gives "AppearanceFake_42_3_7", so each character of each
            // player has its own slot.
            return string.Format("{0}_{1}_{2}_{3}", PREFS_PREFIX, playerId, 3, characterId);
        }

        private static int SelfPlayerId()
        {
            // Yields 0 when CacheData or SelfInfo is missing; callers treat 0 as no signed-in
            // player.
            return Singleton<CacheData>.Inst?.SelfInfo?.ID ?? 0;
        }
    }
}
