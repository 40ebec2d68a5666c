/*
 * Holds the club race group pace choice and the latest entry reply in static state, and builds a
 * snapshot of them for the pace popup. SetSelectedPace clamps the choice and, unless it is a
 * forced join, saves it to PlayerPrefs under a key built from the player's ID. BuildSnapshot takes
 * round status from the latest entry reply, or else from SocietiesRaceGroupDefine.LastInfo. It
 * takes win and lose meters for each pace from the reply, or else from built-in defaults.
 * ContribDelta and CanOvertake work out whether a win would pass the group ahead, and the Txt
 * fields hold the popup's texts with fallbacks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lobby;

namespace Utility
{
    /// <summary>群賽配速選擇常數與本地暫存</summary>
    public static class ClubRaceGroupPaceDefine
    {
        public const bool EntryInfoOnline = true;
        /// <summary>
        /// Bounds ClampPace and the snapshot loop. PaceSnapshot's arrays and the default tables
        /// hold three entries each, so this must not exceed 3.
        /// </summary>
        public const int PaceCount = 3;  // 穩健/加速/衝刺
        public const int DefaultPace = 0;
        /// <summary>
        /// {0} becomes the player's ID, so each account on a device keeps its own last pace; with
        /// no player info, ID 0 is used.
        /// </summary>
        private const string PrefsLastPace = "ClubRaceGroupLastPace_{0}";

        /// <summary>
        /// 設定目前配速；forceJoin = true 表示強制入池（此時不記錄本地配速）。
        /// </summary>
        public static void SetSelectedPace(int pace, bool forceJoin = false)
        {
            // Out-of-range paces become DefaultPace, so 5 and -1 both become 0.
            SelectedPace = ClampPace(pace);
            ForceJoin = forceJoin;
            // 僅在非強制入池時記錄玩家當次選擇。
            if (!forceJoin)
            {
                SaveLocalLastPace(SelectedPace);
            }
        }

        // 最近一次入場回傳
        public static ClubRaceGroupEntryInfo LastEntryInfo { get; private set; }
        public static void SetEntryInfo(ClubRaceGroupEntryInfo info) => LastEntryInfo = info;

        /// <summary>清除最近一次入場回傳。</summary>
        public static void Clear()
        {
            // Only the entry reply is cleared; SelectedPace and ForceJoin keep their values.
            LastEntryInfo = null;
        }

        /// <summary>彈窗要用的現況快照（server 優先，local 後備）。</summary>
        public static PaceSnapshot BuildSnapshot()
        {
            var s = new PaceSnapshot();
            var info = LastEntryInfo;
            var raceInfo = SocietiesRaceGroupDefine.LastInfo;
            if (info != null)
            {
                // The entry reply takes priority even when race info also exists.
                s.HasStatus = true;
                s.RoundNetM = info.RoundNetM;
                s.RoundContribM = info.RoundContribM;
                s.GapAheadM = info.GapAheadM;
                s.RunsLeft = info.RunsLeft;
                // A RunsRound of zero or less in the reply falls back to the shared round run
                // count.
                s.RunsRound = info.RunsRound > 0 ? info.RunsRound : SocietiesRaceGroupDefine.RoundRunCount;
            }
            else if (raceInfo != null)
            {
                s.HasStatus = true;
                s.RoundNetM = raceInfo.RoundNetM;
                s.RoundContribM = raceInfo.RoundContribM;
                s.GapAheadM = raceInfo.GapAheadM;
                s.RunsLeft = SocietiesRaceGroupDefine.MyRunsLeft(raceInfo);
                s.RunsRound = SocietiesRaceGroupDefine.RoundRunCount;
            }
            // When neither source exists, HasStatus stays false and the round fields stay 0, but
            // the meters and last pace below are still filled.
            for (var i = 0; i < PaceCount; i++)
            {
                // Each pace falls back on its own. A reply with only two pace entries, or a null
                // entry, takes index 2 from the defaults, giving WinM 350 and LoseM -150.
                var p = info?.Paces != null && i < info.Paces.Count ? info.Paces[i] : null;
                s.WinM[i] = p != null ? p.WinM : DefaultWinM[i];
                s.LoseM[i] = p != null ? p.LoseM : DefaultLoseM[i];
            }
            // LastPace comes from the reply whenever a reply exists, even when race info supplied
            // the status; otherwise it comes from PlayerPrefs. Both are clamped.
            s.LastPace = ClampPace(info != null ? info.LastPace : LoadLocalLastPace());
            return s;
        }

        /// <summary>
        /// 勝場貢獻增量＝max(0, round_net + delta) − round_contrib_m。
        /// </summary>
        public static long ContribDelta(long roundNetM, long roundContribM, long matchM)
        {
            // Example: round net 100 with 80 already counted. A match of 300 gives
            // max(0,400)-80=320, and a match of -150 gives max(0,-50)-80=-80, so the result can be
            // negative.
            return Math.Max(0L, roundNetM + matchM) - roundContribM;
        }

        /// <summary>勝且貢獻增量 &gt; 前方差距 才可超車。</summary>
        public static bool CanOvertake(long winContribDelta, long gapAheadM)
        {
            // A gap of 0 or less always returns false, which fits the reply's 0 meaning first
            // place. A delta of 320 beats a gap of 300 but not a gap of 320.
            return gapAheadM > 0 && winContribDelta > gapAheadM;
        }

        /// <summary>本機暫存最近一次配速。</summary>
        public static void SaveLocalLastPace(int pace)
        {
            PlayerPrefs.SetInt(LastPaceKey(), ClampPace(pace));
            // PlayerPrefs.Save writes the value to storage right away instead of waiting for the
            // application to quit.
            PlayerPrefs.Save();
        }

        private static int LoadLocalLastPace()
        {
            // A missing key returns DefaultPace, and a stored out-of-range value is clamped as
            // well.
            return ClampPace(PlayerPrefs.GetInt(LastPaceKey(), DefaultPace));
        }

        private static string LastPaceKey()
        {
            var selfId = CacheData.Inst != null && CacheData.Inst.SelfInfo != null
                ? CacheData.Inst.SelfInfo.ID
                : 0;
            return string.Format(PrefsLastPace, selfId);
        }

        public static int ClampPace(int pace)
        {
            return (pace >= 0 && pace < PaceCount) ? pace : DefaultPace;
        }

        // 目前選擇的配速（外部只能透過 SetSelectedPace() 設定）
        public static int SelectedPace { get; private set; } = DefaultPace;

        /// <summary>true = 強制入池。</summary>
        public static bool ForceJoin { get; private set; }
        // 無入場回傳時 BuildSnapshot 用的後備值
        private static readonly long[] DefaultWinM = { 250, 300, 350 };
        private static readonly long[] DefaultLoseM = { 0, -50, -150 };
        public static readonly SocietiesRaceGroupDefine.Txt Title = new SocietiesRaceGroupDefine.Txt(31821, "選擇配速");
        public static readonly SocietiesRaceGroupDefine.Txt[] PaceName =
        {
            new SocietiesRaceGroupDefine.Txt(31822, "穩健"),
            new SocietiesRaceGroupDefine.Txt(31823, "加速"),
            new SocietiesRaceGroupDefine.Txt(31824, "衝刺"),
        };
        /// <summary>配速勝敗距離格式</summary>
        public static readonly SocietiesRaceGroupDefine.Txt PaceMeters = new SocietiesRaceGroupDefine.Txt(31828, "{0} {1}m／{2} {3}m");
        /// <summary>勝可超車提示</summary>
        public static readonly SocietiesRaceGroupDefine.Txt Overtake = new SocietiesRaceGroupDefine.Txt(32237, "勝可超車");
        public static readonly SocietiesRaceGroupDefine.Txt ConfirmWithPace = new SocietiesRaceGroupDefine.Txt(32240, "以「{0}」出賽");
        public static readonly SocietiesRaceGroupDefine.Txt MetersValue = new SocietiesRaceGroupDefine.Txt(0, "{0}m");
        public static readonly SocietiesRaceGroupDefine.Txt WinLabel = new SocietiesRaceGroupDefine.Txt(31865, "勝");
        public static readonly SocietiesRaceGroupDefine.Txt LoseLabel = new SocietiesRaceGroupDefine.Txt(31866, "敗");
        public static readonly SocietiesRaceGroupDefine.Txt NoteDraw = new SocietiesRaceGroupDefine.Txt(31867, "平局皆為 0m");
        public static readonly SocietiesRaceGroupDefine.Txt TapClose = new SocietiesRaceGroupDefine.Txt(825, "點擊空白處關閉");
    }

    /// <summary>配速彈窗的數據快照（server 優先、local 後備）。</summary>
    public class PaceSnapshot
    {
        /// <summary>
        /// False means no status source was found and the round fields below were left at 0.
        /// </summary>
        public bool HasStatus;
        public long RoundNetM;
        public long RoundContribM;
        public long GapAheadM;
        public int RunsLeft;
        public int RunsRound;
        public int LastPace;
        /// <summary>
        /// Indexed by pace 0..2 and filled by BuildSnapshot for each pace.
        /// </summary>
        public readonly long[] WinM = new long[3];
        public readonly long[] LoseM = new long[3];
    }

    [Serializable]
    public class ClubRaceGroupEntryInfo
    {
        public int e;                  // 錯誤碼
        public long ServerNow;
        public int RunsLeft;           // 本輪剩餘可比次數
        public int RunsRound;          // 本輪總次數
        public long RoundNetM;         // 本輪淨勝（輸可扣）
        public long RoundContribM;     // 本輪已計入貢獻榜的累計增量
        public long GapAheadM;         // 前方差距 m（0 ＝第一名）
        public int LastPace;
        public string ErrString = "";
        public string s = "";
        /// <summary>
        /// May be empty or shorter than PaceCount; BuildSnapshot fills the missing indices from the
        /// defaults.
        /// </summary>
        public List<ClubRaceGroupPaceMeters> Paces = new List<ClubRaceGroupPaceMeters>();
        public List<QUAMEDOR.SelectsInfo> LastSelects = new List<QUAMEDOR.SelectsInfo>();
    }

    [Serializable]
    public class ClubRaceGroupPaceMeters
    {
        public long WinM;
        public long LoseM;
    }
}
