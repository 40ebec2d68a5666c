using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 怪物顯示名稱小工具，目前主要用途在俱樂部每日/每週 Boss 戰鬥：
    /// 1. 若當前對戰為每日/每週 BOSS（SC_ROLE_TYPE_DAY=6 / SC_ROLE_TYPE_WEEK=7），
    ///    依 GameData 記下的 ClubDayBossID/ClubWeekBossID 查詢 MONSTER_ID，
    ///    再以怪物表 MONSTER_NAME 的多語言 key 取出本地化名稱。
    /// 2. 怪物表查無或 MONSTER_NAME 未填時，回傳空字串，由呼叫端保留原封包內的名稱，
    ///    確保原有行為不退化。
    /// </summary>
    public static class MonsterNameTool
    {
        /// <summary>
        /// 定時賽每日／每週 BOSS 戰鬥中，對手血條容器需額外下移的距離
        /// （SC_ROLE_TYPE_DAY=6、SC_ROLE_TYPE_WEEK=7）。
        /// </summary>
        public const float ClubBossLayoutOffsetY = 100f;

        /// <summary>
        /// 目前戰鬥是否為俱樂部每日/每週 BOSS（定時賽）。
        /// </summary>
        public static bool IsClubBossBattle()
        {
            int type = CacheData.Inst.GetCardGameType();
            return type == (int)GameType.ClubDayBoss ||
                   type == (int)GameType.ClubWeekBoss;
        }

        /// <summary>
        /// 取得血條容器的額外 Y 位移量，僅定時賽 BOSS 戰鬥時返回 100，
        /// 其餘戰鬥一律返回 0，由呼叫端保留原行為。
        /// </summary>
        public static float GetLayoutOffsetY()
        {
            return IsClubBossBattle()
                ? ClubBossLayoutOffsetY
                : 0f;
        }

        /// <summary>
        /// 若目前戰鬥為俱樂部每日/每週 BOSS，回傳該 BOSS 於怪物表中的本地化名稱；
        /// 否則回傳空字串，由呼叫端保留原行為（顯示封包內的名稱）。
        /// </summary>
        public static string GetClubBossName()
        {
            int monsterID = GetClubBossMonsterID();
            // 0 or less covers a non-boss battle, a missing boss ID and a missing table entry.
            if (monsterID <= 0)
            {
                return "";
            }

            MonsterClass monster = MonsterTable.Inst?.FindDataByID(monsterID);
            if (monster == null || string.IsNullOrEmpty(monster.MONSTER_NAME))
            {
                UnityEngine.Debug.LogWarning(
                    $"[MonsterNameTool] 怪物表查無 ID={monsterID} 或未填 MONSTER_NAME，對手名保留封包值");
                return "";
            }

            return LocalizationMGR.Inst.GetLocalizedString(monster.MONSTER_NAME);
        }

        /// <summary>
        /// 依 gameType 與 GameData 內記錄的 BOSS ID 組合，回傳本場俱樂部 BOSS 的 MONSTER_ID；
        /// 非俱樂部 BOSS 戰鬥或查無資料時回傳 0。
        /// </summary>
        static int GetClubBossMonsterID()
        {
            int gameType = CacheData.Inst.GetCardGameType();
            int monsterID = 0;

            switch (gameType)
            {
                case (int)GameType.ClubDayBoss:
                {
                    // The (int) cast keeps only the low 32 bits in an unchecked context, so an
                    // out-of-range ID can come out non-positive and be treated as missing.
                    int bossID = (int)GameData.Inst.ClubDayBossID;
                    if (bossID > 0)
                    {
                        monsterID = ClubDayBossTable.Inst?.FindByID(bossID)?.MONSTER_ID ?? 0;
                    }

                    break;
                }
                case (int)GameType.ClubWeekBoss:
                {
                    int bossID = (int)GameData.Inst.ClubWeekBossID;
                    if (bossID > 0)
                    {
                        monsterID = ClubWeekBossTable.Inst?.FindByID(bossID)?.MONSTER_ID ?? 0;
                    }

                    break;
                }
                default:
                    return 0;
            }

            // The SceneTable fallback is also reached when the boss ID is 0. ClearData does not
            // reset the boss IDs.
            if (monsterID > 0)
            {
                return monsterID;
            }

            // ClubDayBossID / ClubWeekBossID 查無 MONSTER_ID 時，
            // 以 SceneTable.SCENE_MONSTER 作為對應俱樂部 BOSS 戰役的 fallback。
            int sceneID = GameData.Inst.SceneID;
            // ClearData sets SceneID to 0, so no fallback is tried before a scene is set.
            if (sceneID <= 0)
            {
                return 0;
            }

            return SceneTable.Inst?.FindDataByID(sceneID)?.SCENE_MONSTER ?? 0;
        }
    }
}
