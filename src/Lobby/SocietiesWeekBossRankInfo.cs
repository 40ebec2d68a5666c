/*
 * Defines the JSON shapes of the personal and club weekly boss ranking responses, each holding the
 * current ranking plus a Previous block for last week. SocietiesWeekBossRankConvert maps them into
 * the shared SocietiesWeekBossRankListInfo. ToSnapshot copies the header fields and sets RankType.
 * ToPreviousSnapshot builds a separate snapshot from Previous, marked WeekPrevious, so one
 * response can give two snapshots. Both overloads of FillRows add the list rows and copy the Self
 * row into the My* fields, and ToInt clamps long counters into int range.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace Lobby
{
    /// <summary>個人單行。Rank 未上榜時省略；RunCount / TotalDamage 未記錄時省略。</summary>
    [Serializable]
    public class SocietiesWeekBossPersonalRankRow
    {
        /// <summary>
        /// Stays 0 when the server omits the field, which matches NoRank.
        /// </summary>
        public int Rank;
        public string Account = "";
        public string AvatarUrl = "";
        public string NickName = "";
        public int Icon;
        public int IconFrame;
        public long RunCount;
        public long TotalDamage;
        public long PlayerID;
    }

    /// <summary>個人榜：List 為排行列表；Self 為本人。</summary>
    [Serializable]
    public class SocietiesWeekBossPersonalRanking
    {
        /// <summary>
        /// The initializers mean an omitted field leaves empty objects; an explicit JSON null still
        /// replaces them, which is why FillRows checks for null.
        /// </summary>
        public List<SocietiesWeekBossPersonalRankRow> List = new();
        public SocietiesWeekBossPersonalRankRow Self = new();
    }

    /// <summary>個人榜回應。</summary>
    [Serializable]
    public class SocietiesWeekBossPersonalRankInfo
    {
        public int e;
        public string ErrString = "";
        public string s = "";
        public long ServerNow;
        /// <summary>
        /// Copied into the snapshot's WeekEndTime.
        /// </summary>
        public long EndTime;
        public long WeekID;
        /// <summary>
        /// Copied only into personal snapshots; club snapshots carry JoinCount instead.
        /// </summary>
        public long MinRuns;
        public SocietiesWeekBossPersonalRanking Ranking = new();
        public SocietiesWeekBossPersonalRankPrevious Previous = new();
    }

    /// <summary>個人榜上一週快照。</summary>
    [Serializable]
    public class SocietiesWeekBossPersonalRankPrevious
    {
        public long EndTime;
        public long WeekID;
        public long MinRuns;
        public SocietiesWeekBossPersonalRanking Ranking = new();
    }

    /// <summary>社團單行。Rank 未上榜時省略。</summary>
    [Serializable]
    public class SocietiesWeekBossClubRankRow
    {
        public int Rank;
        public long ClubID;
        public string Name = "";
        public long BadgeID;
        public long DefeatedWeekBossID;
        public long BossLevel;
        public bool TargetDone;
        public long RunCount;
        public long TotalDamage;
    }

    /// <summary>社團榜：List 為排行列表；Self 為本社。</summary>
    [Serializable]
    public class SocietiesWeekBossClubRanking
    {
        public List<SocietiesWeekBossClubRankRow> List = new();
        public SocietiesWeekBossClubRankRow Self = new();
    }

    /// <summary>社團榜回應。</summary>
    [Serializable]
    public class SocietiesWeekBossClubRankInfo
    {
        public int e;
        public string ErrString = "";
        public string s = "";
        public long ServerNow;
        public long UpdateTime;
        public long EndTime;
        public long WeekID;
        /// <summary>參加人數。</summary>
        public int ParticipantCount;
        public SocietiesWeekBossClubRanking Ranking = new();
        public SocietiesWeekBossClubRankPrevious Previous = new();
    }

    /// <summary>社團榜上一週快照。</summary>
    [Serializable]
    public class SocietiesWeekBossClubRankPrevious
    {
        public long UpdateTime;
        public long EndTime;
        public long WeekID;
        public int ParticipantCount;
        public SocietiesWeekBossClubRanking Ranking = new();
    }

    /// <summary>週首領排行服務器回應轉內部快照的單向轉換。</summary>
    public static class SocietiesWeekBossRankConvert
    {
        /// <summary>個人榜回應轉內部快照。</summary>
        public static SocietiesWeekBossRankListInfo ToSnapshot(SocietiesWeekBossPersonalRankInfo wire)
        {
            // A null response gives a null snapshot, not an empty one.
            if (wire == null)
            {
                return null;
            }
            var snapshot = new SocietiesWeekBossRankListInfo
            {
                e = wire.e,
                ErrString = wire.ErrString,
                s = wire.s,
                RankType = SocietiesWeekBossRankDefine.TypeMember,
                ServerNow = wire.ServerNow,
                WeekEndTime = wire.EndTime,
                WeekID = wire.WeekID,
                MinRuns = wire.MinRuns
            };
            FillRows(snapshot, wire.Ranking);
            return snapshot;
        }

        /// <summary>社團榜回應轉內部快照。</summary>
        public static SocietiesWeekBossRankListInfo ToSnapshot(SocietiesWeekBossClubRankInfo wire)
        {
            if (wire == null)
            {
                return null;
            }
            var snapshot = new SocietiesWeekBossRankListInfo
            {
                e = wire.e,
                ErrString = wire.ErrString,
                s = wire.s,
                RankType = SocietiesWeekBossRankDefine.TypeClub,
                ServerNow = wire.ServerNow,
                UpdateTime = wire.UpdateTime,
                WeekEndTime = wire.EndTime,
                WeekID = wire.WeekID,
                JoinCount = wire.ParticipantCount
            };
            FillRows(snapshot, wire.Ranking);
            return snapshot;
        }

        /// <summary>個人榜上一週快照轉內部快照。</summary>
        public static SocietiesWeekBossRankListInfo ToPreviousSnapshot(SocietiesWeekBossPersonalRankInfo wire)
        {
            // A null response or Previous block, or a WeekID that is not positive, means there is
            // no previous week and gives null. Because Previous defaults to a new object, an
            // omitted block arrives with WeekID 0 and is caught by this check.
            var previous = wire?.Previous;
            if (previous == null || previous.WeekID <= 0)
            {
                return null;
            }
            // The error fields are not copied, and ServerNow is taken from the outer response
            // because Previous has no ServerNow of its own.
            var snapshot = new SocietiesWeekBossRankListInfo
            {
                RankType = SocietiesWeekBossRankDefine.TypeMember,
                WeekOffset = SocietiesWeekBossRankDefine.WeekPrevious,
                ServerNow = wire.ServerNow,
                WeekEndTime = previous.EndTime,
                WeekID = previous.WeekID,
                MinRuns = previous.MinRuns
            };
            FillRows(snapshot, previous.Ranking);
            return snapshot;
        }

        /// <summary>社團榜上一週快照轉內部快照。</summary>
        public static SocietiesWeekBossRankListInfo ToPreviousSnapshot(SocietiesWeekBossClubRankInfo wire)
        {
            var previous = wire?.Previous;
            if (previous == null || previous.WeekID <= 0)
            {
                return null;
            }
            var snapshot = new SocietiesWeekBossRankListInfo
            {
                RankType = SocietiesWeekBossRankDefine.TypeClub,
                WeekOffset = SocietiesWeekBossRankDefine.WeekPrevious,
                ServerNow = wire.ServerNow,
                UpdateTime = previous.UpdateTime,
                WeekEndTime = previous.EndTime,
                WeekID = previous.WeekID,
                JoinCount = previous.ParticipantCount
            };
            FillRows(snapshot, previous.Ranking);
            return snapshot;
        }

        /// <summary>
        /// A null ranking or null Self leaves the matching snapshot fields untouched. Null list
        /// entries are skipped, and the rest keep their server order.
        /// </summary>
        private static void FillRows(SocietiesWeekBossRankListInfo snapshot, SocietiesWeekBossPersonalRanking ranking)
        {
            if (ranking == null)
            {
                return;
            }
            if (ranking.List != null)
            {
                foreach (var row in ranking.List)
                {
                    if (row != null)
                    {
                        snapshot.List.Add(ToRow(row));
                    }
                }
            }
            var self = ranking.Self;
            if (self == null)
            {
                return;
            }
            // A Self rank that the server omitted stays 0, so the self row reads as unranked.
            snapshot.MyRank = self.Rank;
            snapshot.MyDamage = self.TotalDamage;
            snapshot.MyRuns = ToInt(self.RunCount);
        }

        private static void FillRows(SocietiesWeekBossRankListInfo snapshot, SocietiesWeekBossClubRanking ranking)
        {
            if (ranking == null)
            {
                return;
            }
            if (ranking.List != null)
            {
                foreach (var row in ranking.List)
                {
                    if (row != null)
                    {
                        snapshot.List.Add(ToRow(row));
                    }
                }
            }
            var self = ranking.Self;
            if (self == null)
            {
                return;
            }
            snapshot.MyRank = self.Rank;
            snapshot.MyDamage = self.TotalDamage;
            snapshot.MyRuns = ToInt(self.RunCount);
            // Only the club board sets MyTargetCleared; personal snapshots leave it at its
            // default.
            snapshot.MyTargetCleared = self.TargetDone;
        }

        /// <summary>
        /// Club-only fields such as ClubID and BadgeID stay at their defaults for personal rows.
        /// </summary>
        private static SocietiesWeekBossRankRowInfo ToRow(SocietiesWeekBossPersonalRankRow row)
        {
            return new SocietiesWeekBossRankRowInfo
            {
                Rank = row.Rank,
                PlayerID = row.PlayerID,
                Account = row.Account,
                Nickname = row.NickName,
                AvatarUrl = row.AvatarUrl,
                Icon = row.Icon,
                IconFrame = row.IconFrame,
                RankDamage = row.TotalDamage,
                Runs = ToInt(row.RunCount)
            };
        }

        /// <summary>
        /// The club name goes into Nickname, so personal and club rows share one display field.
        /// BadgeID and BossLevel are narrowed with ToInt.
        /// </summary>
        private static SocietiesWeekBossRankRowInfo ToRow(SocietiesWeekBossClubRankRow row)
        {
            return new SocietiesWeekBossRankRowInfo
            {
                Rank = row.Rank,
                ClubID = row.ClubID,
                Nickname = row.Name,
                BadgeID = ToInt(row.BadgeID),
                DefeatedWeekBossID = row.DefeatedWeekBossID,
                BestLevel = ToInt(row.BossLevel),
                TargetCleared = row.TargetDone,
                RankDamage = row.TotalDamage,
                Runs = ToInt(row.RunCount)
            };
        }

        /// <summary>
        /// Clamps instead of wrapping: 3_000_000_000 becomes int.MaxValue (2147483647), and
        /// anything below int.MinValue becomes int.MinValue.
        /// </summary>
        private static int ToInt(long value)
        {
            if (value > int.MaxValue)
            {
                return int.MaxValue;
            }
            if (value < int.MinValue)
            {
                return int.MinValue;
            }
            return (int)value;
        }
    }
}
