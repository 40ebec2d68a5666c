/*
 * Holds the fixed limits and helpers shared by the club screens: source tags that mark background
 * refreshes, invite expiry, rank-score join thresholds, name checks by display width, emoji
 * filtering, and the diamond check for creating a club. Threshold options are built from the
 * current season's rank table the first time ThresholdOptions is read, and every later read reuses
 * that list. ThresholdIndexOf and ThresholdScoreAt both go through the same list, so index and
 * score stay consistent with each other. Player state such as club ID and rank score is read from
 * CacheData on each call rather than stored here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Utility;
using Utility.Localization;

namespace Lobby
{
    public static class SocietiesDefine
    {
        public const bool ProbeRankPrizeGet = true;
        public const string LobbyCacheSource = "LobbyCache";
        public const string NotifySource = "Notify";
        public const int MemberLimit = 30;
        public const long UnlockScore = 200;
        public const int ApplyLimit = 20;
        public const int InviteLimit = 10;
        /// <summary>
        /// Added to an invite time when no explicit expiry is known; 604,800,000 ms equals seven
        /// days.
        /// </summary>
        public const long InviteValidMs = 604800000;
        public const int CreateCostDiamond = 300;

        /// <summary>
        /// Target IDs passed with "GammaCoin" to ItemTool; GetOwnedDiamond adds both balances
        /// together.
        /// </summary>
        private const string DiamondTargetIdPaid = "1";
        private const string DiamondTargetIdFree = "2";

        /// <summary>
        /// Measured by GetNameWidth, where each non-ASCII char counts 2, so a name may hold 16
        /// ASCII chars or 8 wide ones.
        /// </summary>
        public const int NameMaxWidth = 16;
        public const int NameMinWidth = 1;
        public const int IntroMaxLength = 200;
        public const int FlagCount = 20;
        public const int StoreUnlockLevel = 4;
        public const int BossUnlockLevel = 2;
        /// <summary>
        /// Option names used only when the rank table yields no ranks; every option built from this
        /// array has score 0.
        /// </summary>
        public static readonly string[] RankOptions = new[]
        {
            "銅1", "銀1", "銀2", "銀3",
            "金1", "金2", "金3",
            "鑽1", "鑽2", "鑽3",
            "紅鑽1", "紅鑽2", "紅鑽3"
        };

        public const string InvalidChars = "<>@#$";
        /// <summary>
        /// Char array for IndexOfAny in ValidateName, built once from InvalidChars.
        /// </summary>
        static readonly char[] InvalidCharArray = InvalidChars.ToCharArray();

        public class SocietiesThresholdOption
        {
            public string Name;
            public long Score;
        }

        public const int ThresholdSlotCount = 19;

        /// <summary>
        /// Set once by the ThresholdOptions getter; nothing in this class clears it, so later reads
        /// reuse the first build.
        /// </summary>
        static List<SocietiesThresholdOption> _thresholdOptions;

        public static readonly int PickableJoinTypeCount = 2;
        public static readonly bool ShowRankThreshold = false;

        public const long ThresholdNone = 0;
        public const string SelfInfoClubRecheckKey = "ClubRecheck";
        public const string SelfInfoBattleRecheckKey = "ClubBattleRecheck";

        public static bool IsLobbyCache(string source)
        {
            return source == LobbyCacheSource;
        }

        /// <summary>
        /// Treats the LobbyCache and Notify tags as background refreshes; any other tag, null
        /// included, gives false.
        /// </summary>
        public static bool IsBackgroundRefresh(string source)
        {
            return IsLobbyCache(source) || source == NotifySource;
        }

        /// <summary>
        /// A positive expireTime wins outright. Otherwise the expiry is inviteTime plus
        /// InviteValidMs, and 0 means unknown when neither value is positive. Example: inviteTime
        /// 1,000 with expireTime 0 gives 604,801,000.
        /// </summary>
        public static long ResolveInviteExpireTime(long inviteTime, long expireTime = 0)
        {
            if (expireTime > 0)
                return expireTime;
            if (inviteTime <= 0)
                return 0;
            return inviteTime + InviteValidMs;
        }

        /// <summary>
        /// Collects every non-null rank of every non-null group in the current season, named by
        /// RankName and scored by RANK_START. If that yields nothing (no table, no groups, or only
        /// null entries), the list is filled from RankOptions instead, all at score 0.
        /// </summary>
        private static List<SocietiesThresholdOption> BuildThresholdOptions()
        {
            var list = new List<SocietiesThresholdOption>();
            var rankTable = RankTable.Inst;
            if (rankTable != null)
            {
                int seasonID = rankTable.GetCurrentSeasonID();
                var groups = rankTable.GetAllRankGroups(seasonID);
                if (groups != null)
                {
                    foreach (var group in groups)
                    {
                        if (group?.Ranks == null)
                            continue;
                        foreach (var rank in group.Ranks)
                        {
                            if (rank == null)
                                continue;
                            list.Add(new SocietiesThresholdOption
                            {
                                Name = RankName(rank),
                                Score = rank.RANK_START,
                            });
                        }
                    }
                }
            }

            // The ascending order is what lets ThresholdIndexOf stop at the first score above its
            // threshold.
            list.Sort((a, b) => a.Score.CompareTo(b.Score));
            if (list.Count > 0)
                return list;

            for (int i = 0; i < RankOptions.Length; ++i)
            {
                list.Add(new SocietiesThresholdOption
                {
                    Name = RankOptions[i],
                    Score = 0,
                });
            }

            return list;
        }

        static string RankName(RankClass rank)
        {
            // Uses the localized rank name when the message ID is positive and the lookup returns
            // text. Otherwise it shows the start score with thousands separators, so 12000 becomes
            // "12,000".
            if (rank.RANK_NAME > 0)
            {
                string name = LocalizationMGR.Inst?.GetLocalizedString(rank.RANK_NAME.ToString());
                if (!string.IsNullOrEmpty(name))
                    return name;
            }

            return rank.RANK_START.ToString("N0", CultureInfo.InvariantCulture);
        }

        public static List<SocietiesThresholdOption> ThresholdOptions
        {
            get
            {
                if (_thresholdOptions != null)
                    return _thresholdOptions;
                _thresholdOptions = BuildThresholdOptions();
                return _thresholdOptions;
            }
        }

        /// <summary>
        /// Returns the index of the last option whose score is at or below scoreThreshold. Example
        /// with scores 0, 100 and 300: a threshold of 150 gives 1, 300 gives 2, and a negative
        /// threshold gives 0. An empty list also gives 0. With the fallback list, where every score
        /// is 0, any threshold of 0 or more maps to the last index.
        /// </summary>
        public static int ThresholdIndexOf(long scoreThreshold)
        {
            var options = ThresholdOptions;
            int last = 0;
            for (int i = 0; i < options.Count; ++i)
            {
                if (options[i].Score > scoreThreshold)
                    break;
                last = i;
            }

            return last;
        }

        /// <summary>
        /// Any out-of-range index, including every index into an empty list, reads as 0, the same
        /// value as ThresholdNone.
        /// </summary>
        public static long ThresholdScoreAt(int index)
        {
            var options = ThresholdOptions;
            if (index < 0 || index >= options.Count)
                return 0;
            return options[index].Score;
        }

        /// <summary>
        /// Prefers the club ID from SelfInfo. When that is missing or not positive, it falls back
        /// to CacheData.MyClubID. It returns 0 when CacheData itself is absent.
        /// </summary>
        public static long MyClubID
        {
            get
            {
                var cache = CacheData.Inst;
                if (cache == null)
                    return 0;
                var selfClubID = cache.SelfInfo?.ClubID ?? 0L;
                if (selfClubID <= 0)
                    return cache.MyClubID;
                return selfClubID;
            }
        }

        /// <summary>
        /// A threshold of 0 or less means no requirement. A missing SelfInfo or rank score counts
        /// as 0, so that case fails any positive threshold.
        /// </summary>
        public static bool MeetsScoreThreshold(long scoreThreshold)
        {
            if (scoreThreshold <= 0)
                return true;
            var playerScore = CacheData.Inst?.SelfInfo?.RankScore;
            return (playerScore ?? 0) >= scoreThreshold;
        }

        /// <summary>
        /// Returns empty text when there is no threshold. Otherwise it looks up the current-season
        /// rank for the score, cast to int, and uses that rank's localized name. If there is no
        /// name, it falls back to the formatted number, so 5000 gives "5,000".
        /// </summary>
        public static string ThresholdLabel(long scoreThreshold)
        {
            if (scoreThreshold <= 0)
                return string.Empty;

            var rankTable = RankTable.Inst;
            var rank = rankTable?.FindDataByScore(rankTable.GetCurrentSeasonID(), (int)scoreThreshold);
            if (rank != null && rank.RANK_NAME > 0)
            {
                string name = LocalizationMGR.Inst.GetLocalizedString(rank.RANK_NAME.ToString());
                if (!string.IsNullOrEmpty(name))
                    return name;
            }

            return scoreThreshold.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// ASCII chars (below 0x80) count 1 and every other UTF-16 unit counts 2, so a surrogate
        /// pair counts 4. Example: "ab" followed by two CJK characters gives 1+1+2+2 = 6.
        /// </summary>
        public static int GetNameWidth(string name)
        {
            if (string.IsNullOrEmpty(name))
                return 0;

            int width = 0;
            for (int i = 0; i < name.Length; ++i)
                width += name[i] < 0x80 ? 1 : 2;
            return width;
        }

        /// <summary>
        /// The name is trimmed first, so null or whitespace-only input has width 0 and fails as
        /// InvalidLength. The checks then run in order: length, blocked chars, emoji, sensitive
        /// words. The first failure is returned.
        /// </summary>
        public static SocietiesNameResult ValidateName(string name)
        {
            string trimmed = (name ?? string.Empty).Trim();
            int width = GetNameWidth(trimmed);
            if (width < NameMinWidth || width > NameMaxWidth)
                return SocietiesNameResult.InvalidLength;

            if (trimmed.IndexOfAny(InvalidCharArray) >= 0)
                return SocietiesNameResult.InvalidChar;

            if (ContainsEmoji(trimmed))
                return SocietiesNameResult.InvalidChar;

            if (NameValidator.Inst.ContainsSensitiveWord(trimmed))
                return SocietiesNameResult.SensitiveWord;

            return SocietiesNameResult.Valid;
        }

        /// <summary>
        /// Works on single UTF-16 units. Any surrogate half matches, which covers every character
        /// outside the BMP. It also matches the zero-width joiner, variation selector 16, the
        /// combining keycap, the Miscellaneous Symbols and Dingbats range, the U+2B00 block, a
        /// handful of symbol chars and the private use area.
        /// </summary>
        public static bool IsEmojiChar(char c)
        {
            if (char.IsSurrogate(c)) return true;
            if (c == '\u200D' ||
                c == '\uFE0F' ||
                c == '\u20E3') return true;
            if (c >= '\u2600' && c <= '\u27BF') return true;
            if (c >= '\u2B00' && c <= '\u2BFF') return true;
            if (c == '©' ||
                c == '®' ||
                c == '™') return true;
            if (c == '‼' || c == '⁉') return true;
            if (c == '〰' || c == '〽') return true;
            if (c >= '\uE000' && c <= '\uF8FF') return true;
            return false;
        }

        public static bool ContainsEmoji(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            for (int i = 0; i < value.Length; ++i)
            {
                if (IsEmojiChar(value[i])) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the input itself, null included, when nothing matches; otherwise it rebuilds the
        /// string without every unit that IsEmojiChar flags.
        /// </summary>
        public static string StripEmoji(string value)
        {
            if (!ContainsEmoji(value)) return value;
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; ++i)
            {
                if (!IsEmojiChar(value[i])) sb.Append(value[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Drops one char at a time from the end until GetNameWidth fits NameMaxWidth, then drops a
        /// trailing high surrogate so a pair is never left half cut. Example: ten CJK characters
        /// (width 20) are cut to eight (width 16).
        /// </summary>
        public static string TrimNameToWidth(string name)
        {
            if (string.IsNullOrEmpty(name))
                return string.Empty;

            string result = name;
            while (result.Length > 0 && GetNameWidth(result) > NameMaxWidth)
                result = result.Substring(0, result.Length - 1);

            if (result.Length > 0 && char.IsHighSurrogate(result[result.Length - 1]))
                result = result.Substring(0, result.Length - 1);

            return result;
        }

        /// <summary>
        /// These texts come from SocietiesBossDefine.Msg with a message ID and a fallback, and each
        /// read of the property calls it again.
        /// </summary>
        public static string TxtCancelApply
        {
            get { return SocietiesBossDefine.Msg(854, "取消申請"); }
        }

        public static string TxtCancelApplySuccess
        {
            get { return SocietiesBossDefine.Msg(855, "已取消申請"); }
        }

        public static string TxtMyApplyEmpty
        {
            get { return SocietiesBossDefine.Msg(853, "目前沒有申請中的社團"); }
        }

        public static string TxtApplyTimeFormat
        {
            get { return LocalizationMGR.Inst.GetLocalizedString("31915"); }
        }
        /// <summary>
        /// Adds the paid and free diamond balances and returns 0 instead of a negative total.
        /// </summary>
        public static long GetOwnedDiamond()
        {
            long paid = ItemTool.Inst.GetItem("GammaCoin", DiamondTargetIdPaid);
            long free = ItemTool.Inst.GetItem("GammaCoin", DiamondTargetIdFree);
            long total = paid + free;
            return total >= 0 ? total : 0;
        }

        public static bool HasEnoughDiamondForCreate()
        {
            return GetOwnedDiamond() >= CreateCostDiamond;
        }
    }
}
