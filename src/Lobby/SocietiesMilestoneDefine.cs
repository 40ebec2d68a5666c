/*
 * Builds the milestone view data for the club weekly boss. It turns the cached server prize
 * records in SocietiesCache.MilestonePrizeRecord, the MILESTONE_D damage thresholds and the club
 * prize and prize tables into per-tier SocietiesMilestoneInfo lists, one list per week. BuildWeeks
 * puts the current week first and follows it with at most one past week. HasUnclaimedMilestone
 * scans that result for redeemable tiers. The current week uses its matching record when that
 * record has items, and otherwise falls back to tiers derived only from the player's damage. The
 * static helpers at the end handle target rounding, settlement time and progress rate.
 */
using System;
using System.Collections.Generic;
using Utility.Singleton;
using Utility;
using UnityEngine;

namespace Lobby
{
    /// <summary>社團里程碑一期（週榜畫面）：傷害里程碑項（MILESTONE_D 索引對應 Tier N）。</summary>
    [Serializable]
    public class SocietiesMilestoneWeekInfo
    {
        /// <summary>
        /// Set only by BuildCurrentWeek; CanRedeem depends solely on this flag, so the current week
        /// never offers redemption.
        /// </summary>
        public bool IsCurrentWeek;
        public long StartTime;
        public long EndTime;
        public long WeekID;
        public long SeasonID;
        /// <summary>
        /// Past weeks built here carry MyDamage 0 with HasMyDamage false, so MyDamage is meaningful
        /// only when HasMyDamage is set.
        /// </summary>
        public long MyDamage;
        public bool HasMyDamage;

        /// <summary>
        /// True once server time reaches EndTime; a non-positive EndTime or unknown server time
        /// reads as not settled.
        /// </summary>
        public bool Settled
        {
            get { return SocietiesMilestoneDefine.IsSettled(EndTime); }
        }

        /// <summary>
        /// True when at least one tier uses the COMPLETE prize variant; a null list or a list of
        /// only non-complete tiers gives false.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                if (Tiers == null)
                {
                    return false;
                }
                for (int i = 0; i < Tiers.Count; i++)
                {
                    var tier = Tiers[i];
                    if (tier != null && tier.IsCompleteVariant)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool CanRedeem
        {
            get { return !IsCurrentWeek; }
        }

        /// <summary>
        /// Stops at the first tier whose Redeemable flag is set; null tiers are skipped, and the
        /// current week always returns false.
        /// </summary>
        public bool HasRedeemable
        {
            get
            {
                if (!CanRedeem || Tiers == null)
                {
                    return false;
                }
                for (int i = 0; i < Tiers.Count; i++)
                {
                    var tier = Tiers[i];
                    if (tier == null) continue;
                    if (tier.Redeemable)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Builds a new list on every read, holding the ClubPrizeID of each redeemable tier in tier
        /// order; it is empty for the current week.
        /// </summary>
        public List<long> RedeemableIDs
        {
            get
            {
                var result = new List<long>();
                if (!CanRedeem || Tiers == null)
                {
                    return result;
                }
                for (int i = 0; i < Tiers.Count; i++)
                {
                    var tier = Tiers[i];
                    if (tier == null || !tier.Redeemable) continue;
                    result.Add(tier.ClubPrizeID);
                }
                return result;
            }
        }

        public List<SocietiesMilestoneInfo> Tiers = new List<SocietiesMilestoneInfo>();
    }

    public static class SocietiesMilestoneDefine
    {
        /// <summary>
        /// Used whenever MILESTONE_D is missing or empty.
        /// </summary>
        public const int DefaultTierCount = 5;

        /// <summary>
        /// Follows the threshold array length, so three thresholds give 3, while a missing table or
        /// empty array gives DefaultTierCount.
        /// </summary>
        public static int TierCount
        {
            get
            {
                var tiers = ClubSettingTable.Inst?.Setting?.MILESTONE_D;
                if (tiers == null || tiers.Length == 0)
                {
                    return DefaultTierCount;
                }
                return tiers.Length;
            }
        }

        /// <summary>
        /// Index 0 always holds the current week and BuildPastWeeks adds zero or one entry, so the
        /// result has 0 entries for null input and otherwise 1 or 2.
        /// </summary>
        public static List<SocietiesMilestoneWeekInfo> BuildWeeks(SocietiesWeekBossInfo week)
        {
            var weeks = new List<SocietiesMilestoneWeekInfo>();
            if (week == null)
            {
                return weeks;
            }
            weeks.Add(BuildCurrentWeek(week));
            weeks.AddRange(BuildPastWeeks(week));
            return weeks;
        }

        /// <summary>
        /// Starts at index 1 to skip the current week. Each call rebuilds every week from the cache
        /// and tables.
        /// </summary>
        public static bool HasUnclaimedMilestone(SocietiesWeekBossInfo week)
        {
            if (week == null)
            {
                return false;
            }
            var weeks = BuildWeeks(week);
            for (int i = 1; i < weeks.Count; i++)
            {
                if (weeks[i] != null && weeks[i].HasRedeemable)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Claim flags come from the server record whose WeekID matches, but only when it has
        /// items. Otherwise tiers come from BuildList using MyRankDamage alone, with Geted false.
        /// HasMyDamage is always true for this entry.
        /// </summary>
        public static SocietiesMilestoneWeekInfo BuildCurrentWeek(SocietiesWeekBossInfo week)
        {
            if (week == null)
            {
                return null;
            }
            var myDamage = week.MyRankDamage;
            var now = FindRecordWeek(week.WeekID);
            var prizeList = now?.List;
            var tiers = prizeList != null && prizeList.Count > 0
                ? BuildTiers(prizeList)
                : BuildList(myDamage);
            return new SocietiesMilestoneWeekInfo
            {
                IsCurrentWeek = true,
                StartTime = week.StartTime,
                EndTime = week.EndTime,
                WeekID = week.WeekID,
                SeasonID = week.SeasonID,
                MyDamage = myDamage,
                HasMyDamage = true,
                Tiers = tiers,
            };
        }

        /// <summary>
        /// A linear search that returns the first record with the same WeekID. Non-positive IDs
        /// return null at once, so an unset week cannot match a record that also has no ID.
        /// </summary>
        private static SocietiesWeekBossPrizePast FindRecordWeek(long weekID)
        {
            if (weekID <= 0)
            {
                return null;
            }
            var records = SocietiesCache.MilestonePrizeRecord?.Records;
            if (records == null)
            {
                return null;
            }
            for (int i = 0; i < records.Count; i++)
            {
                var rec = records[i];
                if (rec != null && rec.WeekID == weekID)
                {
                    return rec;
                }
            }
            return null;
        }

        /// <summary>
        /// Skips records with no items and the record for the ongoing week, then keeps only the one
        /// with the latest EndTime. For example, records ending at 100, 300 and 200 leave only the
        /// 300 week. With a null week the current ID is 0, and because the skip needs a positive
        /// WeekID, no record is skipped as current.
        /// </summary>
        public static List<SocietiesMilestoneWeekInfo> BuildPastWeeks(SocietiesWeekBossInfo week)
        {
            var result = new List<SocietiesMilestoneWeekInfo>();
            var currentWeekID = week != null ? week.WeekID : 0L;
            var records = SocietiesCache.MilestonePrizeRecord?.Records;
            if (records == null)
            {
                return result;
            }
            for (int i = 0; i < records.Count; i++)
            {
                var past = records[i];
                if (past?.List == null || past.List.Count == 0)
                {
                    continue;
                }
                // WeekID 一致的項目是正在進行的本週，不該出現在週榜歷史列表。
                if (past.WeekID > 0 && past.WeekID == currentWeekID)
                {
                    continue;
                }
                var tiers = BuildTiers(past.List);
                result.Add(new SocietiesMilestoneWeekInfo
                {
                    IsCurrentWeek = false,
                    StartTime = past.StartTime,
                    EndTime = past.EndTime,
                    WeekID = past.WeekID,
                    SeasonID = past.SeasonID,
                    MyDamage = 0,
                    HasMyDamage = false,
                    Tiers = tiers,
                });
            }
            // Sorts by descending EndTime so index 0 is the most recently ended week; List.Sort is
            // not stable, so the order of equal EndTimes is not fixed.
            result.Sort((a, b) =>
            {
                return b.EndTime.CompareTo(a.EndTime);
            });
            // Truncates the history to that single latest week.
            if (result.Count > 1)
            {
                result.RemoveRange(1, result.Count - 1);
            }
            return result;
        }

        /// <summary>
        /// The first pass maps each packet item to a tier number and keeps the last item seen per
        /// tier. It also records the first non-empty VARIANT among the matched prize rows. The
        /// second pass emits tiers 1..count in order, merging packet claim state with table data.
        /// </summary>
        public static List<SocietiesMilestoneInfo> BuildTiers(List<SocietiesWeekBossPrizeItem> items)
        {
            var byTier = new Dictionary<int, SocietiesWeekBossPrizeItem>();
            var setByTier = new Dictionary<int, ClubPrizeClass>();
            string variant = null;
            int maxTier = 0;
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    if (item == null) continue;
                    var set = ClubPrizeTable.Inst?.FindByID((int)item.ClubPrizeID);
                    // Tier comes from the prize row's positive TIER, otherwise from the 1-based
                    // position; for example, a third item with no table row becomes tier 3.
                    int tier = set != null && set.TIER > 0 ? set.TIER : i + 1;
                    byTier[tier] = item;
                    if (set != null)
                    {
                        setByTier[tier] = set;
                        if (string.IsNullOrEmpty(variant))
                        {
                            variant = set.VARIANT;
                        }
                    }
                    if (tier > maxTier)
                    {
                        maxTier = tier;
                    }
                }
            }

            var tiers = ClubSettingTable.Inst?.Setting?.MILESTONE_D;
            // Never fewer than the highest tier seen, so a packet tier 7 against a 5-tier skeleton
            // yields 7 entries.
            int count = SkeletonTierCount(maxTier);
            var list = new List<SocietiesMilestoneInfo>(count);
            for (int i = 1; i <= count; i++)
            {
                byTier.TryGetValue(i, out var fromPrize);
                // Tiers with no packet row fall back to the MILESTONE table row of that tier in
                // the detected variant, or BASE when none was found.
                if (!setByTier.TryGetValue(i, out var set))
                {
                    set = ClubPrizeTable.Inst?.FindByTier(
                        "MILESTONE",
                        i,
                        string.IsNullOrEmpty(variant) ? "BASE" : variant);
                }
                // Reached and Geted come only from a packet item, and both are false without one.
                // ClubPrizeID prefers the packet's ID, then the table row's, then 0. TargetDamage
                // reads index i - 1 because MILESTONE_D is zero-based.
                list.Add(new SocietiesMilestoneInfo
                {
                    Tier = i,
                    TargetDamage = TargetOf(tiers, i - 1),
                    Reached = fromPrize != null && fromPrize.IsDone,
                    Geted = fromPrize != null && fromPrize.IsGeted,
                    ClubPrizeID = fromPrize != null ? fromPrize.ClubPrizeID : set != null ? set.CLUB_PRIZE_ID : 0,
                    IsCompleteVariant = set != null && string.Equals(set.VARIANT, "COMPLETE", StringComparison.OrdinalIgnoreCase),
                    Awards = AwardsOf(set),
                });
            }
            return list;
        }

        /// <summary>
        /// Prefers the prize table's MILESTONE tier count, then TierCount, and finally raises the
        /// result to the packet maximum; for example, table 0, five thresholds and packet max 3
        /// give 5.
        /// </summary>
        private static int SkeletonTierCount(int maxTierFromPacket)
        {
            int skeleton = ClubPrizeTable.Inst?.TierCountOf("MILESTONE") ?? 0;
            int count = skeleton > 0 ? skeleton : TierCount;
            return Math.Max(count, maxTierFromPacket);
        }

        /// <summary>
        /// Builds one entry per threshold, or DefaultTierCount entries with zero targets when the
        /// setting is missing. A tier is reached when damage meets a positive target: with
        /// thresholds [1000, 5000] and damage 3000, tier 1 is reached and tier 2 is not.
        /// ClubPrizeID and Awards are left unset.
        /// </summary>
        public static List<SocietiesMilestoneInfo> BuildList(long myRankDamage)
        {
            var tiers = ClubSettingTable.Inst?.Setting?.MILESTONE_D;
            int count = tiers != null && tiers.Length > 0 ? tiers.Length : DefaultTierCount;
            var list = new List<SocietiesMilestoneInfo>(count);
            for (int i = 0; i < count; i++)
            {
                long target = TargetOf(tiers, i);
                list.Add(new SocietiesMilestoneInfo
                {
                    Tier = i + 1,
                    TargetDamage = target,
                    Reached = target > 0 && myRankDamage >= target,
                    Geted = false,
                });
            }
            return list;
        }

        /// <summary>
        /// Rewrites the awards and variant flag in place from the COMPLETE or BASE MILESTONE row of
        /// each tier. Tiers with no matching row keep their previous values, and ClubPrizeID is
        /// never changed.
        /// </summary>
        public static void ApplyVariant(SocietiesMilestoneWeekInfo week, bool complete)
        {
            if (week?.Tiers == null)
            {
                return;
            }
            var variant = complete ? "COMPLETE" : "BASE";
            for (int i = 0; i < week.Tiers.Count; i++)
            {
                var tier = week.Tiers[i];
                if (tier == null) continue;
                var set = ClubPrizeTable.Inst?.FindByTier("MILESTONE", tier.Tier, variant);
                if (set == null) continue;
                tier.IsCompleteVariant = complete;
                tier.Awards = AwardsOf(set);
            }
        }

        /// <summary>
        /// Resolves row.PRIZE_ID through PrizeTable and copies each non-null PRIZE_SETTING entry.
        /// It returns an empty list, never null, when the row, ID or prize is missing.
        /// </summary>
        private static List<SocietiesAwardInfo> AwardsOf(ClubPrizeClass row)
        {
            var result = new List<SocietiesAwardInfo>();
            if (row == null || row.PRIZE_ID <= 0)
            {
                return result;
            }
            var prize = PrizeTable.Inst?.FindDataByID(row.PRIZE_ID);
            if (prize?.PRIZE_SETTING == null)
            {
                return result;
            }
            for (int i = 0; i < prize.PRIZE_SETTING.Count; i++)
            {
                var item = prize.PRIZE_SETTING[i];
                if (item == null) continue;
                result.Add(new SocietiesAwardInfo
                {
                    PrizeType = item.PRIZE_TYPE,
                    TargetID = item.TARGET_ID,
                    Amount = item.QUANTITY,
                });
            }
            return result;
        }

        /// <summary>
        /// A null array, an out-of-range index or a value that is not positive gives 0; the !(value
        /// &gt; 0) form also rejects NaN. Positive values round with Math.Round's default to-even
        /// mode, so 2.5 becomes 2.
        /// </summary>
        private static long TargetOf(double[] tiers, int index)
        {
            if (tiers == null || index < 0 || index >= tiers.Length)
            {
                return 0;
            }
            var value = tiers[index];
            if (!(value > 0))
            {
                return 0;
            }
            return (long)Math.Round(value);
        }

        /// <summary>
        /// Compares against ServerNowMs. If that returns a non-positive value, the week counts as
        /// not settled.
        /// </summary>
        public static bool IsSettled(long weekEndTime)
        {
            if (weekEndTime <= 0)
            {
                return false;
            }
            var now = SocietiesBossDefine.ServerNowMs();
            return now > 0 && now >= weekEndTime;
        }

        /// <summary>
        /// Scans every threshold and keeps the highest 1-based index whose positive target the
        /// damage meets. With [1000, 5000] and damage 6000 the result is 2; a null setting gives 0.
        /// </summary>
        public static int TierOf(long myRankDamage)
        {
            var tiers = ClubSettingTable.Inst?.Setting?.MILESTONE_D;
            if (tiers == null)
            {
                return 0;
            }
            int reached = 0;
            for (int i = 0; i < tiers.Length; i++)
            {
                long target = TargetOf(tiers, i);
                if (target > 0 && myRankDamage >= target)
                {
                    reached = i + 1;
                }
            }
            return reached;
        }

        /// <summary>
        /// Uses float division clamped to 0..1, so 2500 against 10000 gives 0.25 and overshoot
        /// gives 1. A non-positive target gives 0.
        /// </summary>
        public static float Rate(long myDamage, long targetDamage)
        {
            if (targetDamage <= 0)
            {
                return 0f;
            }
            return Mathf.Clamp01(myDamage / (float)targetDamage);
        }
    }
}
