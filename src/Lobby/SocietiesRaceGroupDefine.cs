/*
 * Holds the club race's shared constants, localized UI text and client-side state: a season of
 * rounds, each with several race days, where clubs on one track are ranked by their three-day
 * total distance. Each text entry pairs a localization ID with a hard-coded fallback. Msg resolves
 * the entry and turns the /n marker into a real newline. SetInfo caches the latest server response
 * together with the local receive time, so ServerNowMs can keep the server clock moving while a
 * screen stays open, and ApplyResult patches that same cached object after a match. The phase,
 * countdown and badge helpers read the cache or take a response explicitly, and they compute "now"
 * through ServerNowMs, which stays 0 until SetInfo has run.
 */
using System;
using System.Globalization;
using Cysharp.Threading.Tasks;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Singleton;
using UnityEngine;

namespace Lobby
{
    /// <summary>社團競速的共用定義與 UI 文字。
    /// 一季多輪、每輪三個比賽日，跑道依各社團本輪三日總里程排名。</summary>
    public static class SocietiesRaceGroupDefine
    {
        /// <summary>
        /// Immutable pair of a localization ID and fallback text. An ID of 0 or less never reaches
        /// the localization table (see Msg), so those entries always show their fallback.
        /// </summary>
        public readonly struct Txt
        {
            public readonly int ID;
            public readonly string Fallback;
            public Txt(int id, string fallback) { ID = id; Fallback = fallback; }
            /// <summary>目前語言譯文；未配置時回傳寫死的後備文案。</summary>
            public string Get() => Msg(ID, Fallback);
            /// <summary>
            /// Formats the resolved text, so the translation and the fallback must both use the
            /// same placeholder indices. Extra args are ignored, but a placeholder index beyond the
            /// supplied args makes string.Format throw FormatException.
            /// </summary>
            public string Format(params object[] args) => string.Format(Get(), args);
        }

        /// <summary>
        /// SeasonRoundCount is the bound that JoinsNextSeason compares JoinFromRound against, so a
        /// JoinFromRound of 5 means the signup starts next season.
        /// </summary>
        public const int SeasonRoundCount = 4;
        public const int RaceGroupDayCount = 3;
        public const int TeamCharacterCount = 3;
        public const string LocKeyCancel = "14";
        public const string LocKeyConfirm = "71";
        /// <summary>
        /// Marker that Msg swaps for a real newline; fallbacks such as SignupConfirm use it in
        /// place of an escape sequence.
        /// </summary>
        private const string MsgLineBreak = "/n";
        public const string MilestonePrizeGroup = "RACE_MILESTONE";

        /// <summary>
        /// These settings are read from ClubSettingTable.Inst on every access rather than cached,
        /// so they follow whatever table is loaded at call time. RoundRunCount is the per-round
        /// allowance used by MyValidRuns and MyRunsLeft, and OpenHour feeds NextRaceOpenAt.
        /// </summary>
        public static int RoundRunCount => ClubSettingTable.Inst.Setting.CLUB_RACE_ROUND_RUN;
        public static int OpenMinute => ClubSettingTable.Inst.Setting.CLUB_RACE_OPEN_MINUTE;
        public static int OpenHour => ClubSettingTable.Inst.Setting.CLUB_RACE_OPEN_HOUR;
        public static int QualRunRound => ClubSettingTable.Inst.Setting.CLUB_RACE_QUAL_RUN_ROUND;
        public static int SeasonRound => ClubSettingTable.Inst.Setting.CLUB_RACE_SEASON_ROUND;
        public static int QualRoundSeason => ClubSettingTable.Inst.Setting.CLUB_RACE_QUAL_ROUND_SEASON;

        /// <summary>本輪里程碑門檻（由 ClubSetting 設定，未設定時為空陣列）。</summary>
        public static int[] MilestoneThresholds => ClubSettingTable.Inst.Setting.CLUB_RACE_MILESTONE_M ?? Array.Empty<int>();

        /// <summary>取不到譯文時回傳後備文案，並把 /n 換成換行。</summary>
        public static string Msg(int msgID, string fallback)
        {
            // Only positive IDs are looked up; for 0 or below, localized stays null and the
            // fallback is used.
            var localized = msgID > 0 ? LocalizationMGR.Inst.GetLocalizedString(msgID.ToString()) : null;
            // The /n replacement applies to whichever text wins, whether translated or fallback,
            // so SignupConfirm's fallback renders as two lines.
            return (string.IsNullOrEmpty(localized) ? fallback : localized).Replace(MsgLineBreak, "\n");
        }

        public static readonly Txt Title = new(30051, "社團競速");
        /// <summary>
        /// Entries with ID 0 (RoundLabel, DayLabel, NpcTag, MyRankNone) skip localization entirely
        /// and always render their fallback.
        /// </summary>
        public static readonly Txt RoundLabel = new(0, "R{0}/{1}");

        public static readonly Txt SignupNotOpenTitle = new(32103, "報名尚未開放");
        public static readonly Txt SignupNotOpenDesc = new(32163, "第 {0} 輪報名將於開放時間開始，開放後由社長或幹部報名。");
        public static readonly Txt SignupUnregTitle = new(32104, "本季尚未報名");
        public static readonly Txt SignupRegTitle = new(32105, "本季已報名（涵蓋四輪）");
        public static readonly Txt SignupNextRegTitle = new(32164, "下季已報名（涵蓋四輪）");
        /// <summary>本季中途加入：已報名，{0}＝從第幾輪開始參賽。</summary>
        public static readonly Txt SignupMidRegTitle = new(32260, "本季已報名（第 {0}～4 輪）");
        public static readonly Txt SignupNow = new(32108, "立即報名");
        public static readonly Txt SignupStatusRegistered = new(32165, "報名完成");
        public static readonly Txt SignupStatusNotOpen = new(54, "尚未開放");
        public static readonly Txt SignupNotOpenNote = new(32166, "準備好迎接校園競速！");
        /// <summary>
        /// The three confirm texts match the cases that JoinsMidSeason and JoinsNextSeason
        /// distinguish: starting this season from round 1, starting mid-season at round {0}, or
        /// starting next season.
        /// </summary>
        public static readonly Txt SignupConfirm = new(32167, "確定為社團報名本季社團競速賽？/n報名涵蓋四輪，成立後不可取消。");
        public static readonly Txt SignupConfirmNextSeason = new(32168, "本季報名已截止，現在報名將從下季第 1 輪開始參賽。/n報名涵蓋四輪，成立後不可取消。");
        /// <summary>{0}＝本季首個可參賽輪。</summary>
        public static readonly Txt SignupConfirmMidSeason = new(32252, "本季第 1 輪報名已截止，現在報名將從第 {0} 輪開始參賽。/n報名涵蓋本季剩餘輪次，成立後不可取消。");
        public static readonly Txt SignupDone = new(32148, "本季報名完成");
        /// <summary>{0}＝本季首個可參賽輪。</summary>
        public static readonly Txt SignupMidSeasonDone = new(32253, "報名成功！將從第 {0} 輪開始參賽。");
        public static readonly Txt SignupNextSeasonDone = new(32169, "已報名下季，從下季第 1 輪開始參賽");
        public static readonly Txt AutoSignup = new(32110, "自動報名");
        public static readonly Txt NoManagePower = new(32149, "僅社長或幹部可以變更");

        public static readonly Txt DayLabel = new(0, "Day {0}");
        public static readonly Txt PhaseNotRaceGroupDay = new(32150, "今日非比賽日");
        public static readonly Txt PhaseBeforeOpen = new(32121, "今日 {0} 開放");
        /// <summary>{0}＝剩餘分鐘。</summary>
        public static readonly Txt PhaseOpen = new(32120, "開放中・剩 {0} 分");
        /// <summary>{0}＝輪次。</summary>
        public static readonly Txt PhaseWithRound = new(32277, "第 {0} 輪・{1}");
        /// <summary>{0}＝結束時間。</summary>
        public static readonly Txt PhaseEnded = new(32267, "今日 {0} 結束");
        public static readonly Txt PhaseClosed = new(32122, "今日已關場");
        public static readonly Txt PhaseUnregistered = new(32151, "未報名");

        public static readonly Txt TrackCaption = new(32124, "比三日總里程");
        public static readonly Txt NpcCaption = new(32125, "NPC＝補位社團");
        public static readonly Txt NpcTag = new(0, "NPC");
        public static readonly Txt MyRankHead = new(32126, "我方名次");
        public static readonly Txt MyRank = new(31107, "第 {0} 名");
        /// <summary>
        /// Tie variant of MyRank; per the rules text, equal distance shares a rank and the
        /// following ranks skip numbers.
        /// </summary>
        public static readonly Txt MyRankTie = new(32152, "第 {0} 名（並列）");
        public static readonly Txt MyRankNone = new(0, "—");
        public static readonly Txt MyRoundM = new(32127, "本輪 {0}m");
        /// <summary>戰況卡：本輪三日總里程。</summary>
        public static readonly Txt MyRoundMHead = new(32171, "本輪三日總里程");
        public static readonly Txt LeadBehind = new(32129, "領先後方");
        public static readonly Txt RoundLeft = new(31844, "本輪剩餘");
        public static readonly Txt RoundLeftCount = new(31841, "本輪剩餘 {0} 次");
        public static readonly Txt RoundNet = new(31862, "本輪淨里程");
        public static readonly Txt RoundContrib = new(31863, "本輪貢獻");
        public static readonly Txt NextMilestone = new(32130, "下一里程碑");
        public static readonly Txt MilestoneDone = new(32153, "里程碑已全達成");
        public static readonly Txt EmptyGroup = new(32154, "本輪未參賽，尚無分組");
        public static readonly Txt MemberHead = new(32131, "社員出賽");

        /// <summary>「社團競速」的入口項目：戰況／賽季／獎勵／商店。</summary>
        public static readonly Txt[] EntryLabels = { new(32112, "戰況"), new(32114, "賽季"), new(32116, "獎勵"), new(32254, "商店") };

        public static readonly Txt TrackTitle = new(32256, "社團競速｜戰況");
        public static readonly Txt TrackBoxTitle = new(32257, "八團競速跑道");
        public static readonly Txt TrackBoxTotal = new(32258, "三日總里程 →");
        public static readonly Txt MemberRuns = new(31845, "本輪出賽 {0} 次");
        /// <summary>截止後才加入、不在本輪名單的社員。</summary>
        public static readonly Txt MemberNotInRoster = new(32155, "下輪起可參加");
        /// <summary>已離開社團的社員。{0}＝暱稱。</summary>
        public static readonly Txt MemberLeftClub = new(31858, "{0}（已離開社團）");
        public static readonly Txt MemberBadge = new(32242, "社員出賽 ›");
        public static readonly Txt MilestoneBadge = new(32243, "獎勵 ›");
        /// <summary>社員出賽列標題旁的達標摘要。{0}＝達標人數，{1}＝本輪有效完賽次數。</summary>
        public static readonly Txt MemberQualSummary = new(32244, "{0} 人已達領獎資格（本輪有效完賽 {1} 次）");
        /// <summary>社員列貢獻。{0}＝貢獻里程。</summary>
        public static readonly Txt MemberContrib = new(32245, "貢獻 {0}m");
        public static readonly Txt MemberTagQualified = new(32246, "達標");
        public static readonly Txt MemberTagCanJoin = new(32247, "首次出賽後加入");
        public static readonly Txt MemberTagLeft = new(31212, "已離開社團");
        public static readonly Txt MemberBlockedSub = new(32251, "本輪無法出賽");

        public static readonly Txt MilestoneTitle = new(32249, "本輪里程碑");
        /// <summary>里程碑第幾個。{0}＝序號。</summary>
        public static readonly Txt MilestoneTier = new(31090, "里程碑 {0}");
        public static readonly Txt MilestoneReached = new(780, "已達成");
        /// <summary>未達成、仍差多少時的簡短文字。{0}＝差距 m。</summary>
        public static readonly Txt MilestoneGap = new(31084, "差 {0}");

        public static readonly Txt CtaPlay = new(32133, "出賽（剩 {0} 次）");
        public static readonly Txt CtaUnregistered = new(32134, "本輪未報名");
        public static readonly Txt CtaNotInRoster = new(32156, "不在本輪名單");
        public static readonly Txt CtaNoRuns = new(31842, "本輪次數已用完");
        public static readonly Txt RuleTitle = new(32158, "規則說明");
        /// <summary>
        /// {0} is the opening hour, {1} the open duration in minutes and {2} the runs per round, so
        /// any translation must keep all three indices.
        /// </summary>
        public static readonly Txt RuleBody = new(31846,
@"・社員以 3V3（三戰兩勝）出賽，勝敗換得里程，個人里程累加成社團里程。/n・八個社團一組，比三個比賽日的總里程決定本輪名次；四輪為一季，依各輪名次積分決定賽季排名。/n・每週二、三、四為比賽日，每天 {0}:00 起開放 {1} 分鐘；每人每輪共 {2} 次，三晚自由分配，沒用完的可留到本輪下一晚，輪結清零；不可付費追加。成立對局才扣次數。/n・出賽前選擇配速，勝敗得到的里程不同；輸掉可能扣里程。個人本輪貢獻最低為 0，負數在本輪內跨日互抵，不會扣到其他社員。/n・同里程並列同名次，後續名次跳號。/n・NPC＝補位社團：沒有社員、只占名次，不累積賽季分、不領獎。/n・社長或幹部每季報名一次、涵蓋四輪，成立後不可取消；可開啟自動報名，往後每季自動代報。/n・每輪報名截止時鎖定參賽名單，截止後才加入的社員從下一輪起參加。");

        /// <summary>規則說明各區塊標題。</summary>
        public static readonly Txt[] RuleBlockTitles = { new(32297, "出賽方式"), new(32298, "比賽日與次數"), new(32299, "配速"), new(32300, "個人與社團貢獻"), new(32301, "名次與賽季分"), new(32116, "獎勵"), new(32302, "報名") };

        // ===== 競速結算頁 =====

        public static readonly Txt ResultMatchM = new(31809, "個人本場里程");
        public static readonly Txt ResultContrib = new(31810, "社團貢獻");
        public static readonly Txt ResultRoundNet = new(31811, "本輪淨里程");
        public static readonly Txt ResultRoundContrib = new(31812, "本輪暫計貢獻");
        public static readonly Txt ResultClubRank = new(31813, "社團名次");
        public static readonly Txt ResultValid = new(31814, "有效參與");
        public static readonly Txt ResultMedal = new(31815, "獲得競速獎章");
        public static readonly Txt ResultRunRefunded = new(31816, "次數已退還");
        public static readonly Txt ResultOpponentAbsent = new(31817, "對手未入場，本場不計勝負，出賽次數已退還。");
        public static readonly Txt ResultOpponentForfeit = new(31818, "對手棄權，本場判你獲勝，依你選的配速計算里程。");
        public static readonly Txt ResultSelfForfeit = new(31819, "你已棄權，本場判負並消耗 1 次出賽，不算有效參與。");
        public static readonly Txt ResultDailyFloor = new(31820, "今日淨里程可以是負數，但你今天對社團的貢獻最低以 0 計算；負數不會帶到隔天。");
        /// <summary>
        /// Takes three arguments, and the third is followed directly by an "m", so it must be a
        /// bare number rather than Meters output, or the unit would appear twice.
        /// </summary>
        public static readonly Txt ResultPaceLine = new(31829, "{0}｜{1} {2}m");
        public static readonly Txt ResultWin = new(31825, "勝利");
        public static readonly Txt ResultLose = new(31826, "敗北");
        public static readonly Txt ResultTie = new(31827, "和局");

        public static readonly Txt NotEnoughCharacters = new(31864, "至少需要{0}個學員參與社團競速");
        #region 數字與時間

        /// <summary>整數加千分位，固定用 InvariantCulture，不跟機器區域，畫面才一致。</summary>
        public static string Number(long m)
            => m.ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>公尺量，一律帶千分號（+12,431m / −1,240m）。</summary>
        public static string Meters(long m, bool signed = false)
        {
            // The sign is dropped here and added back separately using U+2212 minus instead of a
            // hyphen. Math.Abs throws OverflowException for long.MinValue.
            var abs = System.Math.Abs(m);
            var body = abs.ToString("N0", CultureInfo.InvariantCulture) + "m";
            // Unsigned mode still shows the minus for negatives; the flag only adds "+" to
            // positives. For example, -1240 gives "−1,240m" either way, 12431 gives "12,431m" or
            // "+12,431m", and 0 gives "0m".
            if (!signed)
                return (m < 0 ? "−" : string.Empty) + body;
            return (m > 0 ? "+" : m < 0 ? "−" : string.Empty) + body;
        }

        /// <summary>帶正負號的千分位數字；0 不帶符號。</summary>
        public static string SignedNumber(long m)
            => (m > 0 ? "+" : m < 0 ? "−" : string.Empty) + System.Math.Abs(m).ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>Unix 毫秒 → 本機 DateTime。</summary>
        public static DateTime ToLocal(long ms)
            => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
        #endregion

        /// <summary>
        /// Latest race response; null before SetInfo and after Clear. The helpers below treat null
        /// as no data and return 0 or false.
        /// </summary>
        public static SocietiesRaceGroupInfo LastInfo { get; private set; }
        /// <summary>
        /// Realtime clock value at the moment LastInfo arrived. Time.realtimeSinceStartup ignores
        /// Time.timeScale, so the extrapolated server clock keeps running while the game is paused.
        /// </summary>
        private static float _receivedAt;

        public static void SetInfo(SocietiesRaceGroupInfo info)
        {
            LastInfo = info;
            // Stored together with the info so ServerNowMs starts from the response's ServerNow.
            // For example, with ServerNow 1,000,000 and 2.5 s elapsed, ServerNowMs returns
            // 1,002,500.
            _receivedAt = Time.realtimeSinceStartup;
        }

        public static void Clear()
        {
            LastInfo = null;
            // Also forgets the locally remembered next-season signup. _receivedAt is left as is
            // because ServerNowMs ignores it once LastInfo is null.
            _signedNextSeasonID = 0;
        }

        /// <summary>回合結算後原地更新 LastInfo。</summary>
        public static void ApplyResult(ClubRaceGroupResult result)
        {
            // Does nothing without a cached response, so a result that arrives after Clear is
            // dropped.
            if (LastInfo == null || result == null) return;
            // Mutates the cached object in place, so any holder of the same LastInfo reference
            // sees the new values without another event.
            LastInfo.RunsLeft = result.RunsLeft;
            // 臨時表出賽後轉為在表內
            if (MyRosterState(LastInfo) == 2)
            {
                LastInfo.RosterState = 1;
                LastInfo.InRoster = true;
            }
            // Round totals, rank and club distance are replaced with the result's post-match
            // values rather than added to the old ones, so applying the same result twice leaves
            // the same state.
            LastInfo.RoundNetM = result.RoundNetAfter;
            LastInfo.RoundContribM = result.RoundContribAfter;
            LastInfo.MyRank = result.ClubRankAfter;
            LastInfo.MyRoundM = result.ClubRoundM;
        }

        /// <summary>伺服器當下時間；以回應收到時的時間推算，畫面停駐多久時鐘就走多久。</summary>
        public static long ServerNowMs => LastInfo == null || LastInfo.ServerNow <= 0
            ? 0
            : LastInfo.ServerNow + (long)((Time.realtimeSinceStartup - _receivedAt) * 1000f);

        /// <summary>
        /// A race day needs a positive Day and both timestamps; any zero field means no race today.
        /// IsRaceOpen then also needs no settlement and OpenAt ≤ now &lt; CloseAt, so now equal to
        /// CloseAt already counts as closed.
        /// </summary>
        public static bool IsRaceDay(SocietiesRaceGroupInfo info)
            => info != null && info.Day > 0 && info.OpenAt > 0 && info.CloseAt > 0;

        /// <summary>開放中：比賽日、非結算中，且在開放時段內。</summary>
        public static bool IsRaceOpen(SocietiesRaceGroupInfo info, long now)
            => IsRaceDay(info) && !info.IsSettling && now >= info.OpenAt && now < info.CloseAt;

        public static string ClosedReason(SocietiesRaceGroupInfo info, long now)
        {
            if (!IsRaceDay(info)) return PhaseNotRaceGroupDay.Get();
            // Only a time before OpenAt with no settlement reads as "not open yet". Being past
            // OpenAt, or settling at any time, falls through to "closed today". For example, with
            // OpenAt 1000, now 900 gives not open, while now 1000 during IsSettling gives closed.
            if (!info.IsSettling && now < info.OpenAt) return SignupStatusNotOpen.Get();
            return PhaseClosed.Get();
        }

        /// <summary>非比賽日時顯示下一個開放時間；比賽日則同 <see cref="ClosedReason"/>。</summary>
        public static string CtaClosedText(SocietiesRaceGroupInfo info, long now)
        {
            // On a race day the reason comes from ClosedReason. Otherwise the next scheduled
            // opening is formatted, with the not-a-race-day text as the fallback when the search
            // finds nothing.
            if (IsRaceDay(info)) return ClosedReason(info, now);
            var next = NextRaceOpenAt(now);
            return next > 0 ? SocietiesBossDefine.OpenAtText(ToLocal(next)) : PhaseNotRaceGroupDay.Get();
        }

        /// <summary>下一個比賽日開放時間（Unix 毫秒）；今日尚未開放就回今天；最多往後找一週。</summary>
        public static long NextRaceOpenAt(long now)
        {
            // Works in the server's timezone. now is shifted by ServerUtcOffset and truncated to
            // that day's midnight, then today and the next seven days are tested in order.
            if (now <= 0) return 0;
            // Indexed Monday = 0 … Sunday = 6, where 1 marks a race day. Indices beyond the
            // array's length count as non-race days.
            var days = ClubSettingTable.Inst.Setting.CLUB_RACE_WEEK_DAYS;
            if (days == null || days.Length == 0) return 0;
            var offset = SocietiesBossDefine.ServerUtcOffset;
            var local = DateTimeOffset.FromUnixTimeMilliseconds(now).ToOffset(offset);
            var day = new DateTimeOffset(local.Year, local.Month, local.Day, 0, 0, 0, offset);
            for (var i = 0; i <= DaysPerWeek; i++)
            {
                var d = day.AddDays(i);
                // DayOfWeek puts Sunday at 0, so it is remapped: Sunday becomes 6, Monday (1)
                // becomes 0, and Saturday (6) becomes 5.
                var wd = d.DayOfWeek == DayOfWeek.Sunday ? 6 : (int)d.DayOfWeek - 1;   // 0 週一 … 6 週日
                if (wd >= days.Length || days[wd] != 1) continue;
                // The candidate is that day's midnight plus OpenHour hours. Today only qualifies
                // if that time is still ahead; for example, with hour 20 and now at 21:00 on a
                // race day, the loop moves on to the next flagged day.
                var at = d.AddHours(OpenHour).ToUnixTimeMilliseconds();
                if (at > now) return at;
            }
            // Reached when no flagged day opens within the window, for example when every entry of
            // the week array is 0.
            return 0;
        }

        /// <summary>比賽未開放的共用攔截：出賽確認送出前檢查。回傳 true 表示已擋下。</summary>
        public static bool BlockIfRaceClosed()
        {
            // With no cached response nothing is blocked.
            if (LastInfo == null) return false;
            var now = ServerNowMs;
            if (IsRaceOpen(LastInfo, now)) return false;
            // Shows the same text ClosedReason gives, as a fade tip, and then reports the block to
            // the caller.
            TipEvent.Trigger(TipEventType.Fade, ClosedReason(LastInfo, now));
            return true;
        }
        /// <summary>
        /// Loop bound in NextRaceOpenAt. With &lt;= it spans today plus seven more days, so the
        /// same weekday next week is still found after today's opening has passed.
        /// </summary>
        private const int DaysPerWeek = 7;
        #region 進入點徽章
        /// <summary>入口紅點：有獎可領、有次數可出賽，或商店有競速紅點。</summary>
        public static bool HasEntryDot
            => (LastInfo != null && LastInfo.PrizeDot)
            || HasRunsLeftDot(LastInfo)
            || SocietiesShopRedDot.HasRaceDot();

        /// <summary>已報名、未被擋、開放中、次數未用完。</summary>
        public static bool HasRunsLeftDot(SocietiesRaceGroupInfo info)
            => info != null && info.SignupState == SocietiesRaceGroupSignupState.Registered && !IsRosterBlocked(info)
                && IsRaceOpen(info, ServerNowMs) && MyRunsLeft(info) > 0;
        #endregion

        /// <summary>下一個翻面時刻：沒到開場 → 開場；開場中 → 關場；其餘 0。</summary>
        public static long NextOpenFlipAt()
        {
            var info = LastInfo;
            // Gives the next moment the open or closed state changes, so a caller can schedule a
            // refresh: OpenAt before opening, CloseAt while open, and 0 after closing, on non-race
            // days or while settling.
            if (!IsRaceDay(info) || info.IsSettling) return 0;
            var now = ServerNowMs;
            if (now < info.OpenAt) return info.OpenAt;
            if (now < info.CloseAt) return info.CloseAt;
            return 0;
        }

        /// <summary>本機記下已簽下一季的季 ID。</summary>
        private static long _signedNextSeasonID;
        #region 報名與名單
        /// <summary>本季報名已截止，這次立即報名會從下季起算（JoinFromRound > 4）。</summary>
        public static bool JoinsNextSeason(SocietiesRaceGroupInfo info)
            => info != null && info.JoinFromRound > SeasonRoundCount;

        /// <summary>JoinFromRound 2～4：本季中途加入。</summary>
        public static bool JoinsMidSeason(SocietiesRaceGroupInfo info)
            => info != null && info.JoinFromRound > 1 && !JoinsNextSeason(info);

        /// <summary>
        /// Local record of a next-season signup, so IsNextSeasonSigned can report it before a
        /// response carries NextSeasonSignup. Clear resets it to 0.
        /// </summary>
        public static void MarkNextSeasonSigned(long seasonID) => _signedNextSeasonID = seasonID;

        /// <summary>已簽下一季（伺服器旗標或本機記錄）。</summary>
        public static bool IsNextSeasonSigned(SocietiesRaceGroupInfo info)
        {
            // Only meaningful when a signup now would start next season; otherwise the result is
            // false regardless of the flags.
            if (info == null || !JoinsNextSeason(info)) return false;
            if (info.NextSeasonSignup) return true;
            // The local record counts only when it equals the current SeasonID + 1. For example,
            // 13 counts while SeasonID is 12, but stops matching once SeasonID itself becomes 13.
            return _signedNextSeasonID > 0 && _signedNextSeasonID == info.SeasonID + 1;
        }

        /// <summary>本輪名單狀態（info 為 null 時 0）；RosterState 未給時依 InRoster 判斷。</summary>
        public static int MyRosterState(SocietiesRaceGroupInfo info)
        {
            if (info == null) return 0;
            // A positive server RosterState wins. With 0, the state is derived from InRoster, so
            // that path yields only InRoster or Blocked, never the temporary state.
            if (info.RosterState > 0) return info.RosterState;
            return info.InRoster ? SocietiesRaceGroupRosterState.InRoster : SocietiesRaceGroupRosterState.Blocked;
        }

        /// <summary>有表但被擋：不可出賽。</summary>
        public static bool IsRosterBlocked(SocietiesRaceGroupInfo info)
        {
            var state = MyRosterState(info);
            // Only the Blocked and Left states count as blocked.
            return state == SocietiesRaceGroupRosterState.Blocked || state == SocietiesRaceGroupRosterState.Left;
        }
        #endregion

        #region 次數與回合累計
        /// <summary>本輪有效場次：伺服器值優先；否則在表內時以 RoundRunCount − RunsLeft 估算。</summary>
        public static int MyValidRuns(SocietiesRaceGroupInfo info)
        {
            if (info == null) return 0;
            // Values of 0 or more come from the server. The field defaults to -1, so a response
            // without it falls through to the estimate.
            if (info.MyValidRuns >= 0) return info.MyValidRuns;
            // The estimate applies only to roster state 1. For example, an allowance of 6 with
            // RunsLeft 2 gives 4, and Mathf.Max stops it going negative if RunsLeft exceeds the
            // allowance.
            if (MyRosterState(info) != 1) return 0;
            return Mathf.Max(0, RoundRunCount - info.RunsLeft);
        }

        /// <summary>剩餘次數；臨時表且 RunsLeft 為 0 時視為整輪次數。</summary>
        public static int MyRunsLeft(SocietiesRaceGroupInfo info)
        {
            if (info == null) return 0;
            // A temporary-roster member (state 2) with 0 or negative RunsLeft is shown the whole
            // RoundRunCount. Every other state returns RunsLeft unchanged.
            if (info.RunsLeft <= 0 && MyRosterState(info) == 2) return RoundRunCount;
            return info.RunsLeft;
        }
        #endregion
        #region 跑道名單
        /// <summary>NPC 名稱由 NameMsgID 或 NPC 表取譯文，取不到時顯示 NPC。</summary>
        public static string UnitName(SocietiesRaceGroupUnit unit)
        {
            if (unit == null) return string.Empty;
            // Real clubs use their own Name, with null shown as empty. NPC units are localized
            // first by their own NameMsgID, then by the NPC table keyed by ClubID, and finally
            // fall back to the NPC tag text.
            if (!unit.IsNPC) return unit.Name ?? string.Empty;
            var msgID = unit.NameMsgID > 0 ? unit.NameMsgID : ClubRaceNpcTable.Inst.GetNameMsgID(unit.ClubID);
            var localized = msgID > 0 ? LocalizationMGR.Inst.GetLocalizedString(msgID.ToString()) : null;
            return string.IsNullOrEmpty(localized) ? NpcTag.Get() : localized;
        }

        /// <summary>NPC 沒有徽章時查 NPC 表。</summary>
        public static long UnitBadge(SocietiesRaceGroupUnit unit)
        {
            if (unit == null) return 0;
            // A positive Badge is returned as is, and non-NPC units return their Badge even when
            // it is 0. Only an NPC without a badge falls back to the NPC table.
            if (unit.Badge > 0 || !unit.IsNPC) return unit.Badge;
            return ClubRaceNpcTable.Inst.GetBadgeID(unit.ClubID);
        }
        #endregion
    }
}
