/*
 * Builds the sorted daily and weekly club boss target lists from static tables and looks up the
 * damage records for each. Enabled rows are merged by monster name, so each name yields one row
 * whose SortID is the smallest boss ID seen for it. Sort then orders the rows by that ID. BestOf
 * and WorldOf read the records by the same name key.
 */
using System.Collections.Generic;
using Utility;

namespace Lobby
{
    /// <summary>一個去重後的 BOSS 目標：BossKey 作紀錄的查找 key。</summary>
    public class AcademyBossRow
    {
        public string BossKey;
        public int SortID;

        /// <summary>顯示名：以 BossKey 查在地化字串，查無則用 BossKey。</summary>
        public string DisplayName
        {
            get
            {
                // Without a localization manager, or when the lookup is empty, the name falls back
                // to BossKey.
                var s = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst != null
                    ? Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(BossKey)
                    : null;
                return string.IsNullOrEmpty(s) ? BossKey : s;
            }
        }
    }

    /// <summary>
    /// 日王／週王的目標列表。
    ///
    /// 規則：
    /// - 來源只取靜態表 ENABLED == 1 的列。
    /// - 同一個 MONSTER_NAME 只留一個目標；撞名合併，取其中最小的 BOSS ID 作排序依據。
    /// - MONSTER_ID 查不到怪物名稱 → 略過並記 warn。
    /// </summary>
    public static class AcademyBossList
    {
        public static List<AcademyBossRow> DayBosses()
        {
            List<AcademyBossRow> rows = new List<AcademyBossRow>();
            List<ClubDayBossClass> all = Utility.Singleton.Singleton<ClubDayBossTable>.Inst.GetAll();
            // A null table is treated as empty.
            foreach (ClubDayBossClass boss in all ?? new List<ClubDayBossClass>())
            {
                if (boss != null && boss.ENABLED == 1) Merge(rows, boss.MONSTER_ID, boss.DAY_BOSS_ID);
            }
            return Sort(rows);
        }

        public static List<AcademyBossRow> WeekBosses()
        {
            List<AcademyBossRow> rows = new List<AcademyBossRow>();
            List<ClubWeekBossClass> all = Utility.Singleton.Singleton<ClubWeekBossTable>.Inst.GetAll();
            foreach (ClubWeekBossClass boss in all ?? new List<ClubWeekBossClass>())
            {
                if (boss != null && boss.ENABLED == 1) Merge(rows, boss.MONSTER_ID, boss.WEEK_BOSS_ID);
            }
            return Sort(rows);
        }

        /// <summary>個人最高傷害。0 = 該 key 無紀錄。</summary>
        public static long BestOf(List<AcademyBossBest> records, string bossKey)
        {
            // The first record with the key wins; a null list also gives 0.
            AcademyBossBest hit = records?.Find(_ => _.BossKey == bossKey);
            return hit == null ? 0L : hit.Best;
        }

        /// <summary>全服最高傷害。0 = 該 key 無紀錄。</summary>
        public static long WorldOf(List<AcademyBossBest> records, string bossKey)
        {
            AcademyBossBest hit = records?.Find(_ => _.BossKey == bossKey);
            return hit == null ? 0L : hit.World;
        }

        private static void Merge(List<AcademyBossRow> rows, int monsterID, int bossID)
        {
            MonsterClass monster = Utility.Singleton.Singleton<MonsterTable>.Inst.FindDataByID(monsterID);
            if (monster == null || string.IsNullOrEmpty(monster.MONSTER_NAME))
            {
                UnityEngine.Debug.LogWarning($"[AcademyInfo] 怪物表查無 MONSTER_ID={monsterID}（BOSS ID {bossID}），略過");
                return;
            }
            // Rows are matched by monster name, so different monster IDs that share a name
            // collapse into one row.
            AcademyBossRow hit = rows.Find(_ => _.BossKey == monster.MONSTER_NAME);
            if (hit == null)
            {
                rows.Add(new AcademyBossRow { BossKey = monster.MONSTER_NAME, SortID = bossID });
                return;
            }
            // Example: boss IDs 12 and 7 for the same name leave one row with SortID 7, whatever
            // the table order.
            hit.SortID = UnityEngine.Mathf.Min(hit.SortID, bossID);
        }

        private static List<AcademyBossRow> Sort(List<AcademyBossRow> rows)
        {
            // Sorts ascending by SortID in place and returns the same list.
            rows.Sort((a, b) => a.SortID.CompareTo(b.SortID));
            return rows;
        }
    }
}
