/*
 * Holds the weekly boss state as serializable data, with read-only properties that resolve table
 * rows through the table singletons and derive display values. Row, Level, MonsterID and HpMax
 * chain from WeekBossID to the monster table, each returning null or 0 when a link is missing.
 * DisplayRow substitutes the first row of the preview season when no weekly boss is set. The
 * remaining classes carry damage history, prize states and ticket counters, whose properties only
 * compare stored counts.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Lobby
{
    [System.Serializable]
    public class SocietiesWeekBossInfo
    {
        public int e;
        public long StartTime;
        public long EndTime;
        public long WeekID;
        public long SeasonID;
        public long WeekBossID;
        public long BossHp;

        public string ErrString = "";
        public string s = "";
        public SocietiesWeekTicket WeekTicket = new SocietiesWeekTicket();
        public List<SocietiesWeekBossHistory> Historys = new List<SocietiesWeekBossHistory>();

        /// <summary>
        /// Null when WeekBossID is not positive or when the table singleton or row is missing.
        /// </summary>
        public Utility.ClubWeekBossClass Row
        {
            get
            {
                if (WeekBossID <= 0)
                {
                    return null;
                }
                return Utility.Singleton.Singleton<Utility.ClubWeekBossTable>.Inst?.FindByID((int)WeekBossID);
            }
        }

        public int Level
        {
            get
            {
                if (WeekBossID <= 0)
                {
                    return 0;
                }
                // 0 in the same missing cases as Row.
                return Utility.Singleton.Singleton<Utility.ClubWeekBossTable>.Inst?.GetLevel((int)WeekBossID) ?? 0;
            }
        }

        public long MonsterID
        {
            get
            {
                return Row?.MONSTER_ID ?? 0;
            }
        }

        /// <summary>
        /// 0 when no monster id resolves or the monster row is missing.
        /// </summary>
        public long HpMax
        {
            get
            {
                long id = MonsterID;
                if (id <= 0)
                {
                    return 0;
                }
                Utility.MonsterClass row = Utility.Singleton.Singleton<Utility.MonsterTable>.Inst?.FindDataByID((int)id);
                return row != null ? row.MONSTER_HP : 0;
            }
        }

        /// <summary>
        /// Returns 1 when the maximum is unknown. Example: BossHp 250 of 1000 gives 0.25, and a
        /// BossHp above the maximum clamps to 1.
        /// </summary>
        public float HpPercent
        {
            get
            {
                long max = HpMax;
                if (max <= 0)
                {
                    return 1f;
                }
                return Mathf.Clamp01((float)BossHp / max);
            }
        }

        // 週王目標等級取自 CLUB_SETTING.KING_TARGET_LV.
        public int TargetLevel
        {
            get
            {
                return Utility.Singleton.Singleton<Utility.ClubSettingTable>.Inst?.Setting?.KING_TARGET_LV ?? 0;
            }
        }

        // 推薦角色取自展示用週王列.
        public List<int> RecommendCharacterIDs
        {
            get
            {
                return Utility.ClubWeekBossTable.GetRecommendCharacters(DisplayRow);
            }
        }

        // 推薦攻略文案 id, 取自展示用週王列.
        // 缺列給 0.
        public long RecommendMsgID
        {
            get
            {
                return DisplayRow?.RECOMMEND_MSG_ID ?? 0;
            }
        }

        // 用伺服器時間判定開放.
        // 伺服器時間尚未取得時退回裝置時間.
        public bool IsOpen
        {
            get
            {
                // Both times must be set. The window includes StartTime and excludes EndTime, so
                // with StartTime 1000 and EndTime 2000, a now of 2000 is closed.
                if (StartTime <= 0 || EndTime <= 0)
                {
                    return false;
                }
                long now = SocietiesBossDefine.ServerNowMs();
                if (now <= 0)
                {
                    now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }
                if (now < StartTime || now >= EndTime)
                {
                    return false;
                }
                // 本週設定為關閉時判未開放, 取不到設定則放行.
                return !SocietiesBossDefine.TryGetWeekOpen(this, now, out bool weekOpen, out _) || weekOpen;
            }
        }

        // 本期個人總傷害.
        public long MyRankDamage
        {
            get
            {
                // A null list counts as zero, and null entries are skipped.
                if (Historys == null)
                {
                    return 0;
                }
                // 本期各筆紀錄累加.
                long total = 0;
                for (int i = 0; i < Historys.Count; i++)
                {
                    SocietiesWeekBossHistory entry = Historys[i];
                    if (entry != null)
                    {
                        total += entry.TotalDamage;
                    }
                }
                return total;
            }
        }

        // 依本期總傷害換算的段位級數.
        public int MyTier
        {
            get
            {
                return SocietiesMilestoneDefine.TierOf(MyRankDamage);
            }
        }

        // 取 RoundID 最大的一筆作本週代表列.
        public SocietiesWeekBossHistory LatestHistory
        {
            // The strict comparison keeps the first entry among equal RoundIDs. The result is null
            // when the list is null or holds only nulls.
            get
            {
                if (Historys == null)
                {
                    return null;
                }
                SocietiesWeekBossHistory latest = null;
                for (int i = 0; i < Historys.Count; i++)
                {
                    SocietiesWeekBossHistory entry = Historys[i];
                    if (entry == null)
                    {
                        continue;
                    }
                    if (latest == null || entry.RoundID > latest.RoundID)
                    {
                        latest = entry;
                    }
                }
                return latest;
            }
        }

        // 本週尚無週王時, 預覽列展示用的等級.
        public const int PreviewLevel = 1;

        // 面板展示用等級: 有週王取其等級, 只有預覽列時為 PreviewLevel, 否則 0.
        public int DisplayLevel
        {
            get
            {
                // A set WeekBossID uses the table level even when its row is missing, which then
                // yields 0.
                if (WeekBossID > 0)
                {
                    return Level;
                }
                return DisplayRow != null ? PreviewLevel : 0;
            }
        }

        // 預覽用季別: 未帶季別時依週次推算.
        public int PreviewSeason
        {
            get
            {
                // Returns 0 when the table singleton is missing. A positive SeasonID is used as
                // is, narrowed to int.
                if (SeasonID <= 0)
                {
                    return Utility.Singleton.Singleton<Utility.ClubWeekBossTable>.Inst?.ResolveSeason(WeekID) ?? 0;
                }
                return (int)SeasonID;
            }
        }

        // 面板展示用週王 Row. 本週無週王時取該季目錄第一列作預覽.
        public Utility.ClubWeekBossClass DisplayRow
        {
            get
            {
                Utility.ClubWeekBossClass row = Row;
                // A positive WeekBossID with no row returns null rather than a preview row; only
                // an unset id falls back to the season catalog.
                if (row != null || WeekBossID > 0)
                {
                    return row;
                }
                List<Utility.ClubWeekBossClass> season = Utility.Singleton.Singleton<Utility.ClubWeekBossTable>.Inst?.FindBySeason(PreviewSeason);
                return season != null && season.Count > 0 ? season[0] : null;
            }
        }
    }

    /// <summary>
    /// One damage record. LatestHistory picks the entry with the largest RoundID, and MyRankDamage
    /// sums TotalDamage over all entries.
    /// </summary>
    [System.Serializable]
    public class SocietiesWeekBossHistory
    {
        public long RoundID;
        public long WeekBossID;
        public long TotalDamage;
    }

    [System.Serializable]
    public class SocietiesWeekBossPrizeItem
    {
        public long ClubPrizeID;
        public bool IsDone;
        public bool IsGeted;
    }

    /// <summary>
    /// Prize states of one past week, carrying the same time and id fields as the weekly info.
    /// </summary>
    [System.Serializable]
    public class SocietiesWeekBossPrizePast
    {
        public long StartTime;
        public long EndTime;
        public long WeekID;
        public long SeasonID;
        public List<SocietiesWeekBossPrizeItem> List = new List<SocietiesWeekBossPrizeItem>();
    }

    [System.Serializable]
    public class SocietiesWeekBossPrizeGetResult
    {
        public int e;
        public string ErrString = "";
        public string s = "";
        public List<SocietiesAwardInfo> Awards = new List<SocietiesAwardInfo>();
    }

    [System.Serializable]
    public class SocietiesWeekTicket
    {
        public long PeriodLeft;
        public long CompensateLeft;
        // 鑽石購券的已用次數、上限與單價.
        public long DiamondUsed;
        public long DiamondMax;
        public long DiamondCost;

        /// <summary>
        /// True when either period or compensation tickets remain. HasNormalTicket counts only
        /// period tickets.
        /// </summary>
        public bool HasFreeTicket
        {
            get
            {
                return PeriodLeft > 0 || CompensateLeft > 0;
            }
        }

        public bool HasNormalTicket
        {
            get
            {
                return PeriodLeft > 0;
            }
        }

        /// <summary>
        /// Never negative. Example: Max 5 with Used 7 gives 0, and Max 5 with Used 2 gives 3.
        /// </summary>
        public long DiamondLeft
        {
            get
            {
                if (DiamondMax <= DiamondUsed)
                {
                    return 0;
                }
                return DiamondMax - DiamondUsed;
            }
        }

        /// <summary>
        /// Also requires a positive price, so a zero DiamondCost blocks diamond use even when uses
        /// remain.
        /// </summary>
        public bool CanUseDiamond
        {
            get
            {
                return DiamondUsed < DiamondMax && DiamondCost > 0;
            }
        }
    }

    // 萬象之匣頭目挑戰券.
    [System.Serializable]
    public class SocietiesBossTicket
    {
        public int PeriodLeft;
        public int CompensateLeft;
        public int DiamondUsed;
        public int DiamondMax;
        public int DiamondCost;
        // 已用與上限戰鬥次數.
        public int RunsUsed;
        public int RunsMax;

        public bool HasFreeTicket
        {
            get
            {
                return PeriodLeft > 0 || CompensateLeft > 0;
            }
        }

        /// <summary>
        /// Same rule as the weekly ticket: uses must remain and the price must be positive.
        /// </summary>
        public bool CanUseDiamond
        {
            get
            {
                return DiamondUsed < DiamondMax && DiamondCost > 0;
            }
        }
    }
}
