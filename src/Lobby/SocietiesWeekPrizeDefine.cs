/*
 * Turns weekly club prize records held in SocietiesCache into claim entries with string keys. Once
 * claims carry a Success flag and awards, it groups them into titled, dated sections for display.
 * BuildClaims or BuildRaceClaims runs first, then BuildSections; SectionName, SectionDate and
 * AllAwards read the sections it returns. Skill rarity comes from SkillTable and prize contents
 * from ClubPrizeTable and PrizeTable. The same namespace holds a Spine check-box animation
 * component, a packet handler that logs errors from an achievement award reply, and an achievement
 * event struct sent through EventMGR.
 */
namespace Lobby
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using Utility.Singleton;
    using Utility;
    using Utility.Event;
    using UnityEngine;

    public static class SocietiesWeekPrizeDefine
    {
        /// <summary>
        /// One week in milliseconds, 604,800,000. ResolveWeekRange uses it to step back from the
        /// current boss week to an earlier one.
        /// </summary>
        const long WeekMs = 7L * 24L * 60L * 60L * 1000L;

        /// <summary>
        /// Localization IDs, each passed to SocietiesPlanDefine.Localized together with the
        /// matching fallback text below.
        /// </summary>
        const string IDTitle = "31629";
        const string IDConfirm = "71";
        const string IDRank = "31095";
        const string IDEvaluationRank = "31514";
        const string IDMilestone = "31075";
        const string IDEvaluation = "31515";
        const string IDPlan = "31401";
        const string IDDateRange = "31516";

        const string TitleText = "週結算獎勵";
        const string ConfirmText = "確定";
        const string RankText = "討伐排行";
        const string EvaluationRankText = "評鑑排行";
        const string MilestoneText = "個人里程碑";
        const string EvaluationText = "評鑑獎勵";
        const string PlanText = "社團計畫";
        /// <summary>
        /// Also used directly as the format when the localized template throws a FormatException in
        /// DateRange.
        /// </summary>
        const string DateRangeText = "{0}～{1}";
        /// <summary>
        /// Formatted with the invariant culture, so a date prints as month/day without leading
        /// zeros, e.g. 3/7.
        /// </summary>
        const string DateFormat = "M/d";
        const string SsrRarity = "SSR";
        const string SrRarity = "SR";
        /// <summary>
        /// The base card size is 268 x 252, scaled by rarity. For example, SSR at 0.616 gives about
        /// 165.1 x 155.2.
        /// </summary>
        const float SkillIconSourceWidth = 268f;
        const float SkillIconSourceHeight = 252f;
        const float SkillIconScaleR = 0.928f;
        const float SkillIconScaleSR = 0.863f;
        const float SkillIconScaleSSR = 0.616f;

        /// <summary>
        /// Every claim key starts with this prefix, followed by the kind and then either the week
        /// ID or the race fields, separated by '|'.
        /// </summary>
        public const string ClaimKeyPrefix = "WeekPrize|";

        static readonly SocietiesRaceGroupDefine.Txt RaceSectionTitle = new SocietiesRaceGroupDefine.Txt(32272, "社團競速 第 {0} 輪");
        /// <summary>
        /// Pairs of prize type and target ID. IsHighTier matches both strings exactly.
        /// </summary>
        static readonly (string, string)[] HighTierItems = { ("ClubSkillExchangeVoucher", "3"), ("SkillCrystal", "3") };

        public static string Title => SocietiesPlanDefine.Localized(IDTitle, TitleText);
        public static string Confirm => SocietiesPlanDefine.Localized(IDConfirm, ConfirmText);

        /// <summary>
        /// Returns an empty string for any kind not listed. RaceGroup takes its title from
        /// SocietiesRaceGroupDefine rather than a local ID.
        /// </summary>
        public static string KindName(SocietiesWeekPrizeKind kind)
        {
            switch (kind)
            {
                case SocietiesWeekPrizeKind.Rank: return SocietiesPlanDefine.Localized(IDRank, RankText);
                case SocietiesWeekPrizeKind.EvaluationRank: return SocietiesPlanDefine.Localized(IDEvaluationRank, EvaluationRankText);
                case SocietiesWeekPrizeKind.Milestone: return SocietiesPlanDefine.Localized(IDMilestone, MilestoneText);
                case SocietiesWeekPrizeKind.Evaluation: return SocietiesPlanDefine.Localized(IDEvaluation, EvaluationText);
                case SocietiesWeekPrizeKind.Plan: return SocietiesPlanDefine.Localized(IDPlan, PlanText);
                case SocietiesWeekPrizeKind.RaceGroup: return SocietiesRaceGroupDefine.Title.Get();
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Formats both dates as M/d and joins them with the localized range template.
        /// </summary>
        static string DateRange(DateTime start, DateTime end)
        {
            string startText = start.ToString(DateFormat, CultureInfo.InvariantCulture);
            string endText = end.ToString(DateFormat, CultureInfo.InvariantCulture);
            string template = SocietiesPlanDefine.Localized(IDDateRange, DateRangeText);

            // A localized template with bad placeholders would throw here, so the built-in
            // template is used as a fallback.
            try
            {
                return string.Format(template, startText, endText);
            }
            catch (FormatException)
            {
                return string.Format(DateRangeText, startText, endText);
            }
        }

        /// <summary>
        /// Adds claims in the order Rank, Milestone, Evaluation, Plan. No EvaluationRank claim is
        /// made, because AddEvaluation builds that section from the Evaluation claim. Week 42 of
        /// Rank gets the key "WeekPrize|Rank|42".
        /// </summary>
        public static List<SocietiesWeekPrizeClaim> BuildClaims(long currentWeekID)
        {
            var result = new List<SocietiesWeekPrizeClaim>();
            AddClaims(result, SocietiesWeekPrizeKind.Rank, SocietiesPrizeRecordDefine.ClaimableRankWeeks(SocietiesCache.RankPrizeRecord, currentWeekID));
            AddClaims(result, SocietiesWeekPrizeKind.Milestone, SocietiesPrizeRecordDefine.ClaimableMilestoneWeeks(SocietiesCache.MilestonePrizeRecord, currentWeekID));
            AddClaims(result, SocietiesWeekPrizeKind.Evaluation, SocietiesPrizeRecordDefine.ClaimableEvaluationWeeks(SocietiesCache.EvaluationPrizeRecord, currentWeekID));
            AddClaims(result, SocietiesWeekPrizeKind.Plan, SocietiesPrizeRecordDefine.ClaimablePlanWeeks(SocietiesCache.PlanPrizeRecord, currentWeekID));
            return result;
        }

        /// <summary>
        /// Builds one RaceGroup claim per record that SocietiesRaceGroupPrizeRecordDefine.Claimable
        /// returns for info. Each record is copied into a new record object with the season
        /// resolved.
        /// </summary>
        public static List<SocietiesWeekPrizeClaim> BuildRaceClaims(SocietiesRaceGroupPrizeRecordInfo info)
        {
            var result = new List<SocietiesWeekPrizeClaim>();
            var claimable = SocietiesRaceGroupPrizeRecordDefine.Claimable(info, null);
            for (int i = 0; i < claimable.Count; i++)
            {
                var record = claimable[i];
                // A record with no season ID of its own takes the season in info. RacePrevSeason
                // is then set whenever the resolved season differs from info's season.
                long seasonID = record.SeasonID > 0 ? record.SeasonID : info.SeasonID;
                int source = SocietiesRaceGroupPrizeRecordDefine.SourceOf(record);
                // The key carries season, source, round and prize ID. For example, season 5,
                // source 3, round 2, prize 1001 gives "WeekPrize|RaceGroup|5|3|2|1001".
                result.Add(new SocietiesWeekPrizeClaim
                {
                    Kind = SocietiesWeekPrizeKind.RaceGroup,
                    Race = new SocietiesRaceGroupPrizeRecord
                    {
                        SeasonID = seasonID,
                        Source = record.Source,
                        Round = record.Round,
                        PrizeID = record.PrizeID,
                        ClubID = record.ClubID,
                        State = record.State,
                    },
                    RacePrevSeason = seasonID != info.SeasonID,
                    Key = $"{ClaimKeyPrefix}{SocietiesWeekPrizeKind.RaceGroup}|{seasonID}|{source}|{record.Round}|{record.PrizeID}",
                });
            }

            return result;
        }

        /// <summary>
        /// Section order is fixed: Rank, EvaluationRank, Milestone, Evaluation, Plan, then race
        /// sections. A single Evaluation claim can produce both an EvaluationRank and an Evaluation
        /// section. A null list gives an empty result.
        /// </summary>
        public static List<SocietiesWeekPrizeSection> BuildSections(List<SocietiesWeekPrizeClaim> claims)
        {
            var result = new List<SocietiesWeekPrizeSection>();
            if (claims == null)
            {
                return result;
            }

            AddFromReplies(result, claims, SocietiesWeekPrizeKind.Rank);
            AddEvaluation(result, claims, SocietiesWeekPrizeKind.EvaluationRank);
            AddFromReplies(result, claims, SocietiesWeekPrizeKind.Milestone);
            AddEvaluation(result, claims, SocietiesWeekPrizeKind.Evaluation);
            AddFromReplies(result, claims, SocietiesWeekPrizeKind.Plan);
            AddRace(result, claims);
            return result;
        }

        /// <summary>
        /// Non-race sections use KindName. Race sections get a title from their source and round,
        /// which PrizePrevSeasonTag wraps when the awards belong to an earlier season.
        /// </summary>
        public static string SectionName(SocietiesWeekPrizeSection section)
        {
            if (section == null)
            {
                return string.Empty;
            }

            if (section.Kind != SocietiesWeekPrizeKind.RaceGroup)
            {
                return KindName(section.Kind);
            }

            string name = RaceSectionName(section);
            return section.RacePrevSeason
                ? SocietiesRaceGroupSeasonDefine.PrizePrevSeasonTag.Format(name)
                : name;
        }

        // 同一賽季的排名獎勵與資格獎勵是兩筆不同記錄，各自一段、標題不同。
        static string RaceSectionName(SocietiesWeekPrizeSection section)
        {
            // Any source other than 3 or 4 falls to the round title, formatted with RaceRound.
            switch (section.RaceSeasonSource)
            {
                case 3:
                    return SocietiesRaceGroupSeasonDefine.PrizeSrcSeasonRank.Get();
                case 4:
                    return SocietiesRaceGroupSeasonDefine.PrizeSrcSeasonQualify.Get();
                default:
                    return RaceSectionTitle.Format(section.RaceRound);
            }
        }

        /// <summary>競速記錄來源取段（0 = 現行賽季輪結算）。非 3/4 一律歸 0，避免缺 Source 的舊回應誤開兩段。</summary>
        static int RaceSeasonSourceOf(SocietiesRaceGroupPrizeRecord record)
        {
            int source = SocietiesRaceGroupPrizeRecordDefine.SourceOf(record);
            return source == 3
                        || source == 4
                ? source : 0;
        }

        /// <summary>
        /// Returns empty when the range is missing or not increasing. EndMs is treated as
        /// exclusive, so one millisecond is removed. A week running from Monday 00:00 to the next
        /// Monday 00:00 therefore shows Monday through Sunday in local time.
        /// </summary>
        public static string SectionDate(SocietiesWeekPrizeSection section)
        {
            if (section == null || section.StartMs <= 0 || section.EndMs <= section.StartMs)
            {
                return string.Empty;
            }

            DateTime start = DateTimeOffset.FromUnixTimeMilliseconds(section.StartMs).LocalDateTime;
            DateTime end = DateTimeOffset.FromUnixTimeMilliseconds(section.EndMs - 1).LocalDateTime;
            return DateRange(start, end);
        }

        /// <summary>是否為高階獎勵：SSR 技能或 TargetID 限定的高階道具。</summary>
        public static bool IsHighTier(string prizeType, string targetID)
        {
            // Skill rewards are high tier only when the skill is SSR. All other types are checked
            // against the fixed HighTierItems pairs.
            if (prizeType == "SkillCurrency")
            {
                return IsSsrSkill(targetID);
            }

            for (int i = 0; i < HighTierItems.Length; i++)
            {
                if (HighTierItems[i].Item1 == prizeType && HighTierItems[i].Item2 == targetID)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>依技能星等計算獎勵小卡還原尺寸。</summary>
        public static Vector2 SkillIconSize(string targetID)
        {
            // A null or unknown rarity falls back to the R scale. This compares rarity by
            // equality, while IsSsrSkill uses Contains.
            string rarity = SkillRarity(targetID);
            float scale = rarity == SsrRarity ? SkillIconScaleSSR : rarity == SrRarity ? SkillIconScaleSR : SkillIconScaleR;
            return new Vector2(SkillIconSourceWidth * scale, SkillIconSourceHeight * scale);
        }

        /// <summary>獎勵 TargetID 是否為 SSR 技能。</summary>
        public static bool IsSsrSkill(string targetID)
        {
            string rarity = SkillRarity(targetID);
            // Any rarity string that contains "SSR" counts. A null rarity from a bad ID or a
            // missing table entry gives false.
            return !string.IsNullOrEmpty(rarity) && rarity.Contains(SsrRarity);
        }

        static string SkillRarity(string targetID)
        {
            if (string.IsNullOrEmpty(targetID))
            {
                return null;
            }

            // Only the part before the first '-' is parsed. "1203-15" gives skill 1203, and a
            // plain "1203" also parses, because Split returns the whole string.
            if (!int.TryParse(targetID.Split('-')[0], out int skillID))
            {
                return null;
            }

            // Returns null when the table singleton is absent or the skill ID has no row.
            return Singleton<SkillTable>.Inst?.FindDataByID(skillID)?.RARITY;
        }

        /// <summary>技能獎勵 TargetID 格式 skillID-characterID。</summary>
        public static bool TryParseSkillTarget(string targetID, out int skillID, out int characterID)
        {
            skillID = 0;
            characterID = 0;
            if (string.IsNullOrEmpty(targetID))
            {
                return false;
            }

            string[] parts = targetID.Split('-');
            // Needs at least two parts that both parse. "1203" returns false. If only the second
            // part fails to parse, skillID keeps its parsed value even though the method returns
            // false.
            return parts.Length >= 2 && int.TryParse(parts[0], out skillID) && int.TryParse(parts[1], out characterID);
        }

        /// <summary>
        /// Flattens the awards of every section, in section order, into one new list. Null sections
        /// and null award lists are skipped.
        /// </summary>
        public static List<SocietiesAwardInfo> AllAwards(List<SocietiesWeekPrizeSection> sections)
        {
            var result = new List<SocietiesAwardInfo>();
            if (sections == null)
            {
                return result;
            }

            for (int i = 0; i < sections.Count; i++)
            {
                if (sections[i]?.Awards != null)
                {
                    result.AddRange(sections[i].Awards);
                }
            }

            return result;
        }

        /// <summary>
        /// Every non-race section gets its start and end times from ResolveWeekRange. Race sections
        /// are built without them, so SectionDate returns empty for those.
        /// </summary>
        static SocietiesWeekPrizeSection NewSection(SocietiesWeekPrizeKind kind, long weekID, List<SocietiesAwardInfo> awards)
        {
            var section = new SocietiesWeekPrizeSection { Kind = kind, WeekID = weekID, Awards = awards };
            ResolveWeekRange(weekID, out section.StartMs, out section.EndMs);
            return section;
        }

        /// <summary>
        /// A null week list adds nothing. Each week becomes one claim keyed by kind and week ID.
        /// </summary>
        static void AddClaims(List<SocietiesWeekPrizeClaim> claims, SocietiesWeekPrizeKind kind, List<long> weeks)
        {
            if (weeks == null)
            {
                return;
            }

            for (int i = 0; i < weeks.Count; i++)
            {
                claims.Add(new SocietiesWeekPrizeClaim { Kind = kind, WeekID = weeks[i], Key = $"{ClaimKeyPrefix}{kind}|{weeks[i]}" });
            }
        }

        static void AddFromReplies(List<SocietiesWeekPrizeSection> sections, List<SocietiesWeekPrizeClaim> claims, SocietiesWeekPrizeKind kind)
        {
            // Walks the claims backwards, so claims added later appear earlier in the sections.
            for (int i = claims.Count - 1; i >= 0; i--)
            {
                var claim = claims[i];
                // Failed claims and claims with no awards produce no section.
                if (claim.Kind != kind || !claim.Success || claim.Awards == null || claim.Awards.Count == 0)
                {
                    continue;
                }

                sections.Add(NewSection(kind, claim.WeekID, claim.Awards));
            }
        }

        /// <summary>
        /// Merges successful race claims into sections, then sorts them. Claims with the same
        /// season and source share a section, and source 0 claims must also share the round.
        /// </summary>
        static void AddRace(List<SocietiesWeekPrizeSection> sections, List<SocietiesWeekPrizeClaim> claims)
        {
            // A list of season and section pairs, searched linearly, because a match depends on
            // three fields and the list is sorted afterwards.
            var bySection = new List<(long SeasonID, SocietiesWeekPrizeSection Section)>();
            for (int i = 0; i < claims.Count; i++)
            {
                var claim = claims[i];
                if (claim.Kind != SocietiesWeekPrizeKind.RaceGroup || !claim.Success || claim.Race == null || claim.Awards == null || claim.Awards.Count == 0)
                {
                    continue;
                }

                int seasonSource = RaceSeasonSourceOf(claim.Race);
                SocietiesWeekPrizeSection target = null;
                for (int index = 0; index < bySection.Count; index++)
                {
                    if (bySection[index].SeasonID != claim.Race.SeasonID
                        || bySection[index].Section.RaceSeasonSource != seasonSource)
                    {
                        continue;
                    }

                    // 現行賽季輪結算（來源 0）才依輪數歸併；來源 3/4 各自獨立一段，
                    // 避免排名 (3) 與資格 (4) 被輪數匹配併成同一區塊。
                    if (seasonSource == 0
                        && bySection[index].Section.RaceRound != claim.Race.Round)
                    {
                        continue;
                    }

                    target = bySection[index].Section;
                    break;
                }

                // The first claim of a group sets the section's round and previous-season flag.
                // Later claims in the group only add their awards.
                if (target == null)
                {
                    target = new SocietiesWeekPrizeSection
                    {
                        Kind = SocietiesWeekPrizeKind.RaceGroup,
                        RaceRound = claim.Race.Round,
                        RacePrevSeason = claim.RacePrevSeason,
                        RaceSeasonSource = seasonSource,
                    };
                    bySection.Add((claim.Race.SeasonID, target));
                }

                target.Awards.AddRange(claim.Awards);
            }

            // 賽季新者在前；同賽季內輪結算 (0) 先，「排名」(3) 先於「資格」(4)，輪數大者在前。
            bySection.Sort((a, b) =>
            {
                if (a.SeasonID != b.SeasonID)
                {
                    return b.SeasonID.CompareTo(a.SeasonID);
                }

                int sa = a.Section.RaceSeasonSource;
                int sb = b.Section.RaceSeasonSource;
                if (sa != sb)
                {
                    if (sa == 0)
                    {
                        return -1;
                    }

                    if (sb == 0)
                    {
                        return 1;
                    }

                    return sa.CompareTo(sb);
                }

                // Reached only for two source 0 sections of the same season, which differ by
                // round.
                return b.Section.RaceRound.CompareTo(a.Section.RaceRound);
            });
            for (int i = 0; i < bySection.Count; i++)
            {
                sections.Add(bySection[i].Section);
            }
        }

        /// <summary>
        /// Reads Evaluation claims whatever kind is passed. The awards come from the cached
        /// evaluation record's rank or grade prize ID, not from the claim's reply awards. Like
        /// AddFromReplies, it walks backwards.
        /// </summary>
        static void AddEvaluation(List<SocietiesWeekPrizeSection> sections, List<SocietiesWeekPrizeClaim> claims, SocietiesWeekPrizeKind kind)
        {
            for (int i = claims.Count - 1; i >= 0; i--)
            {
                var claim = claims[i];
                if (claim.Kind != SocietiesWeekPrizeKind.Evaluation || !claim.Success)
                {
                    continue;
                }

                var week = FindEvaluationWeek(claim.WeekID);
                if (week == null)
                {
                    continue;
                }

                // EvaluationRank takes RankPrizeID and Evaluation takes GradePrizeID. A zero or
                // negative ID skips the week for that kind only.
                long prizeID = kind == SocietiesWeekPrizeKind.EvaluationRank ? week.RankPrizeID : week.GradePrizeID;
                if (prizeID <= 0)
                {
                    continue;
                }

                var awards = new List<SocietiesAwardInfo>();
                AppendPrize(awards, prizeID);
                // A prize that resolves to no settings adds no section.
                if (awards.Count > 0)
                {
                    sections.Add(NewSection(kind, claim.WeekID, awards));
                }
            }
        }

        /// <summary>
        /// Returns the first cached evaluation record with this week ID, or null when the cache or
        /// its list is absent.
        /// </summary>
        static SocietiesEvaluationPrizeRecord FindEvaluationWeek(long weekID)
        {
            var list = SocietiesCache.EvaluationPrizeRecord?.Records;
            if (list == null)
            {
                return null;
            }

            for (int i = 0; i < list.Count; i++)
            {
                var week = list[i];
                if (week != null && week.WeekID == weekID)
                {
                    return week;
                }
            }

            return null;
        }

        /// <summary>
        /// Appends one award per prize setting to the caller's list. Nothing is added for a
        /// non-positive ID, a missing PrizeTable, or a prize without settings.
        /// </summary>
        public static void AppendPrize(List<SocietiesAwardInfo> awards, long id)
        {
            if (id <= 0)
            {
                return;
            }

            // id 可能是社團獎勵表的 PRIZE_ID，也可能是直接的 Prize 表 ID。
            var clubPrize = Singleton<ClubPrizeTable>.Inst?.FindByID((int)id);
            // If ClubPrizeTable is absent or has no row for the ID, the ID itself is used as the
            // PrizeTable ID.
            int prizeID = clubPrize != null ? clubPrize.PRIZE_ID : (int)id;
            var prize = Singleton<PrizeTable>.Inst?.FindDataByID(prizeID);
            if (prize?.PRIZE_SETTING == null)
            {
                return;
            }

            for (int i = 0; i < prize.PRIZE_SETTING.Count; i++)
            {
                var setting = prize.PRIZE_SETTING[i];
                if (setting == null)
                {
                    continue;
                }

                // Null settings are skipped. Type, target and quantity are copied straight across.
                awards.Add(new SocietiesAwardInfo { PrizeType = setting.PRIZE_TYPE, TargetID = setting.TARGET_ID, Amount = setting.QUANTITY });
            }
        }

        /// <summary>
        /// Returns the first milestone record with this week ID, or null when the cache or its list
        /// is absent.
        /// </summary>
        static SocietiesWeekBossPrizePast FindMilestoneWeek(long weekID)
        {
            var list = SocietiesCache.MilestonePrizeRecord?.Records;
            if (list == null)
            {
                return null;
            }

            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null && list[i].WeekID == weekID)
                {
                    return list[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Leaves both outputs at zero when neither source gives a usable range, and SectionDate
        /// then shows nothing.
        /// </summary>
        static void ResolveWeekRange(long weekID, out long startMs, out long endMs)
        {
            // 優先：個人里程碑紀錄內該週的起訖時間。
            var past = FindMilestoneWeek(weekID);
            if (past != null && past.StartTime > 0 && past.EndTime > past.StartTime)
            {
                startMs = past.StartTime;
                endMs = past.EndTime;
                return;
            }

            // 否則以本週開始 − (本週 − 領獎週) × 7 天推得。
            var current = SocietiesCache.WeekBoss;
            // For example, if the current boss week is 10 and starts at S, week 8 spans from S − 2
            // × WeekMs to S − WeekMs.
            if (current != null && current.WeekID > 0 && current.StartTime > 0 && weekID > 0)
            {
                startMs = current.StartTime - (current.WeekID - weekID) * WeekMs;
                endMs = startMs + WeekMs;
                return;
            }

            startMs = 0;
            endMs = 0;
        }
    }

    /// <summary>
    /// Drives a SkeletonGraphic on the same object on track 0. It loops a standby animation, or
    /// plays the open animation once and then hides a target.
    /// </summary>
    public class AchieveCheckBoxSpine : MonoBehaviour
    {
        const string AnimStandby = "standby_loop";
        const string AnimOpen = "open";

        Spine.Unity.SkeletonGraphic _spine;
        GameObject _hideOnOpenComplete;
        /// <summary>
        /// Tracks whether OnOpenComplete is attached to the Complete event, so it is never added
        /// twice and only removed when present.
        /// </summary>
        bool _openSubscribed;

        /// <summary>
        /// The component lookup is also repeated in each public method, because Unity does not run
        /// Awake on an inactive object before those methods can be called.
        /// </summary>
        void Awake()
        {
            EnsureSpine();
        }

        /// <summary>
        /// Drops any pending hide-after-open, makes the object active, and starts the looping
        /// standby unless it is already playing.
        /// </summary>
        public void PlayStandby()
        {
            EnsureSpine();
            if (_spine == null)
            {
                return;
            }

            UnsubscribeOpenComplete();
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            // Skipping an already running standby keeps the loop from restarting at frame zero on
            // repeated calls.
            var current = _spine.AnimationState.GetCurrent(0);
            if (current != null && current.Animation != null && current.Animation.Name == AnimStandby)
            {
                return;
            }

            _spine.AnimationState.SetAnimation(0, AnimStandby, true);
        }

        /// <summary>
        /// The object must already be active for the animation to play, since this does not
        /// activate it. Setting track 0 replaces whatever was running there.
        /// </summary>
        public void PlayOpenThenHide(GameObject hideTarget)
        {
            EnsureSpine();
            if (_spine == null)
            {
                return;
            }

            _hideOnOpenComplete = hideTarget;
            SubscribeOpenComplete();
            _spine.AnimationState.SetAnimation(0, AnimOpen, false);
        }

        /// <summary>
        /// Clears tracks and resets to the setup pose, so the next animation starts from a clean
        /// pose. It then deactivates the object and cancels any pending hide.
        /// </summary>
        public void Hide()
        {
            EnsureSpine();
            UnsubscribeOpenComplete();
            _hideOnOpenComplete = null;

            if (_spine != null && _spine.AnimationState != null)
            {
                _spine.AnimationState.ClearTracks();
                if (_spine.Skeleton != null)
                {
                    _spine.Skeleton.SetToSetupPose();
                }
            }

            if (gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Complete can fire for other animations on the state, so only the end of the open
        /// animation triggers the hide. With no target given, the component's own object is hidden.
        /// </summary>
        void OnOpenComplete(Spine.TrackEntry entry)
        {
            if (entry == null || entry.Animation == null || entry.Animation.Name != AnimOpen)
            {
                return;
            }

            // Unsubscribing first means deactivating this object below, which runs OnDisable,
            // finds nothing left to remove.
            UnsubscribeOpenComplete();

            GameObject target = _hideOnOpenComplete != null ? _hideOnOpenComplete : gameObject;
            _hideOnOpenComplete = null;
            if (target != null && target.activeSelf)
            {
                target.SetActive(false);
            }
        }

        void EnsureSpine()
        {
            if (_spine == null)
            {
                _spine = GetComponent<Spine.Unity.SkeletonGraphic>();
            }
        }

        void SubscribeOpenComplete()
        {
            if (_spine == null || _openSubscribed)
            {
                return;
            }

            _spine.AnimationState.Complete += OnOpenComplete;
            _openSubscribed = true;
        }

        void UnsubscribeOpenComplete()
        {
            if (_spine == null || !_openSubscribed)
            {
                return;
            }

            _spine.AnimationState.Complete -= OnOpenComplete;
            _openSubscribed = false;
        }

        /// <summary>
        /// If the object is disabled before open finishes, the handler is removed and the pending
        /// target is never hidden by this component.
        /// </summary>
        void OnDisable()
        {
            UnsubscribeOpenComplete();
        }
    }
    
    /// <summary>
    /// Converts the JObject back to text and parses it with Unity's JsonUtility. Any nonzero e or
    /// any ErrString other than "" is logged as an error, and nothing else is done with the reply.
    /// </summary>
    public class AchievementAwardGetComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            var replayInfo = JsonUtility.FromJson<AchievementAwardGetInfo>(data.ToString());

            if (replayInfo.e != 0 || replayInfo.ErrString != "")
            {
                Debug.LogError($"e:{replayInfo.e} ErrString:{replayInfo.ErrString}");
            }
        }
    }
    
    /// <summary>
    /// JsonUtility fills these public fields by matching JSON keys to field names.
    /// </summary>
    [Serializable]
    public class AchievementAwardGetInfo
    {
        public int    e;
        public string s;

        public bool   IsOk      = false;
        public string ErrString = "";
    }
    

    /// <summary>
    /// 成就系統事件資料
    /// </summary>
    public struct AchievementEvent
    {
        public AchievementEventType              Type;
        public List<MissionCollectInfo>          MissionCollectInfoList;
        public List<int>                         ClaimedMissionIDs; // 單次領取成功的 Mission ID 列表

        /// <summary>
        /// A single static instance is reused for every notification. Trigger overwrites all three
        /// fields each time, so nothing carries over between calls.
        /// </summary>
        static AchievementEvent _event;
        /// <summary>
        /// The lists are optional and default to null. Handlers of EventMGR notifications for
        /// AchievementEvent receive the filled struct.
        /// </summary>
        public static void Trigger(AchievementEventType type,
            List<MissionCollectInfo>              missionCollectInfoList = null,
            List<int>                             claimedMissionIDs      = null)
        {
            _event.Type                   = type;
            _event.MissionCollectInfoList = missionCollectInfoList;
            _event.ClaimedMissionIDs      = claimedMissionIDs;

            EventMGR.SendNotify<AchievementEvent>(_event);
        }
    }
}
