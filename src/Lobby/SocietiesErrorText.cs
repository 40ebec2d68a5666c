/*
 * Turns club server error codes into player feedback. ShowIfError is the general path, and
 * ShowRaceError adds a generic race tip for codes it does not know. Checks run in a fixed order:
 * missing club, no permission, the LocKeys table, then the race table. A background refresh never
 * shows a tip. Withdrawing club state through SocietiesLeaveClub.Apply happens only when
 * clubInternal is true.
 */
namespace Lobby {
    /// <summary>社團伺服端錯誤代碼對照：一般錯誤碼對應前端字典 LocKey，競速錯誤碼對應本地譯文；
    /// 背景刷新遇社團不存在時收回社團狀態而不提示。
    /// </summary>
    public static class SocietiesErrorText {

        public const int ClubInternalError = 420900;

        private const string LocKeyRoleChanged = "754";

        /// <summary>
        /// Maps a code to a localization key that is resolved through LocalizationMGR when shown.
        /// Several codes share a key.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, string> LocKeys = new System.Collections.Generic.Dictionary<int, string> {
            { 420102, "641" }, { 420103, "642" }, { 420104, "644" }, { 420105, "648" }, { 420106, "649" },
            { 420107, "650" }, { 420108, "651" }, { 420109, "639" }, { 420110, "678" }, { 420112, "705" },
            { 420201, "667" }, { 420202, "753" }, { 420203, "752" }, { 420204, "677" }, { 420205, "770" }, { 420206, "673" },
            { 420207, "641" }, { 420208, "641" },
            { 420301, "751" }, { 420302, "756" }, { 420303, "862" }, { 420304, "756" }, { 420305, "835" },
            { 420306, "836" }, { 420307, "861" },
            { 420401, "695" }, { 420402, "758" }, { 420403, "700" }, { 420404, "696" }, { 420405, "697" },
            { 420406, "699" }, { 420407, "698" },
            { 420501, "714" }, { 420502, "715" }, { 420503, "718" }, { 420504, "719" }, { 420505, "717" }, { 420506, "832" },
            { 420601, "31422" }, { 420602, "31423" }, { 420603, "31424" }, { 420604, "31425" }, { 420605, "31426" },
            { 420606, "31714" }, { 420607, "705" }, { 420608, "31424" },
            { 420701, "703" }, { 420702, "8392" },
            { 420801, "31329" }, { 420802, "31330" }, { 420803, "31331" }, { 420804, "31332" }, { 420805, "31050" },
            { 420816, "31847" },
        };

        // 社團競速錯誤譯文（字典 id 與預設文字）。
        public static readonly SocietiesRaceGroupDefine.Txt RaceNotOpen = new SocietiesRaceGroupDefine.Txt(31849, "目前不在比賽開放時段。");
        public static readonly SocietiesRaceGroupDefine.Txt RaceRosterNotLocked = new SocietiesRaceGroupDefine.Txt(31850, "本輪參賽名單尚未確定，請於比賽日再出賽。");
        public static readonly SocietiesRaceGroupDefine.Txt RaceNotInRoster = new SocietiesRaceGroupDefine.Txt(31851, "你不在本輪參賽名單中，下一輪才能出賽。");
        public static readonly SocietiesRaceGroupDefine.Txt RaceNotInClub = new SocietiesRaceGroupDefine.Txt(31852, "你已不在此社團，無法出賽。");
        public static readonly SocietiesRaceGroupDefine.Txt RaceMatching = new SocietiesRaceGroupDefine.Txt(31853, "已在配對中，請稍候。");
        public static readonly SocietiesRaceGroupDefine.Txt RaceTeamNotOwned = new SocietiesRaceGroupDefine.Txt(31854, "隊伍中有尚未持有的學員或技能，請重新選擇。");
        public static readonly SocietiesRaceGroupDefine.Txt RaceSignupNoPower = new SocietiesRaceGroupDefine.Txt(31855, "只有社長或幹部可以報名。");
        public static readonly SocietiesRaceGroupDefine.Txt RaceSignupDone = new SocietiesRaceGroupDefine.Txt(31856, "本季已完成報名。");
        public static readonly SocietiesRaceGroupDefine.Txt RaceSignupNextDone = new SocietiesRaceGroupDefine.Txt(32160, "已完成下季報名。");
        public static readonly SocietiesRaceGroupDefine.Txt RaceUnavailable = new SocietiesRaceGroupDefine.Txt(31857, "社團競速暫時無法使用，請稍後再試。");

        // 競速業務碼對照（LocKeys 先查、查不到即落本表）。
        private static readonly System.Collections.Generic.Dictionary<int, SocietiesRaceGroupDefine.Txt> RaceTexts = new System.Collections.Generic.Dictionary<int, SocietiesRaceGroupDefine.Txt> {
            { 420811, RaceNotOpen }, { 420812, RaceNotInRoster }, { 420813, SocietiesRaceGroupDefine.CtaNoRuns },
            { 420814, RaceSignupNoPower }, { RaceSignupDuplicate, RaceSignupDone }, { 420817, RaceRosterNotLocked }, { RaceLeftClub, RaceNotInClub },
            { 420819, RaceMatching }, { 420820, RaceTeamNotOwned },
        };

        /// <summary>
        /// Declared after RaceTexts but still usable in its initializer, because const values are
        /// fixed at compile time.
        /// </summary>
        public const int RaceSignupDuplicate = 420815;
        public const int RaceLeftClub = 420818;

        /// <summary>
        /// NotFound is also a LocKeys entry. When clubInternal is false, the club-missing branch is
        /// skipped and its LocKeys text is shown instead.
        /// </summary>
        private const int NotFound = 420102;
        private const int DispatchNoClub = 420806;
        private const int NoPermission = 420111;
        private const int NotUnlocked = 420101;

        /// <summary>
        /// Defaults clubInternal to true, unlike ShowIfError. Example: an unknown code 420999 from
        /// a direct request shows RaceUnavailable and returns true, while the same code from a
        /// background refresh is passed to ShowIfError and shows nothing.
        /// </summary>
        public static bool ShowRaceError(int errorCode, string errString = "", bool clubInternal = true, string source = "") {
            // A zero code with an empty string means success, so nothing is shown and false is
            // returned.
            if (errorCode == 0 && string.IsNullOrEmpty(errString)) return false;
            if (IsHandled(errorCode) || SocietiesDefine.IsBackgroundRefresh(source)) {
                return ShowIfError(errorCode, errString, clubInternal, source);
            }
            // Truly unmapped client/server codes must not disappear silently.
            Utility.TipEvent.Trigger(Utility.TipEventType.Fade, RaceUnavailable.Get());
            return true;
        }
        public static bool IsHandled(int errorCode) {
            // DispatchNoClub and NoPermission are in neither table, so they are listed explicitly.
            return errorCode == DispatchNoClub
                || errorCode == NotFound
                || errorCode == NoPermission
                || LocKeys.ContainsKey(errorCode)
                || RaceTexts.ContainsKey(errorCode);
        }

        /// <summary>依錯誤碼提示（LocKey 經前端字典查譯本、競速錯誤碼經本地對照表查譯本）。背景刷新遇社團已不存在時收回狀態、不 Tip。回傳是否已處理錯誤碼。</summary>
        public static bool ShowIfError(int errorCode, string errString = "", bool clubInternal = false, string source = "") {
            if (errorCode == 0 && string.IsNullOrEmpty(errString)) return false;

            // 社內行為因社團不存在而失敗時，回到可建社或加入社團入口。
            bool notFound = clubInternal && (errorCode == NotFound || errorCode == DispatchNoClub);
            // Only RaceLeftClub from a club-internal call counts as having left the club.
            bool leftClub = clubInternal && errorCode == RaceLeftClub;

            // 背景刷新若因社團已不存在而失敗：直接收回目前社團狀態，不 Tip。
            if (SocietiesDefine.IsBackgroundRefresh(source)) {
                // Returns true for any code during a background refresh, known or not, so nothing
                // is shown and callers treat it as handled.
                if (notFound || leftClub) SocietiesLeaveClub.Apply();
                return true;
            }
            // 直接請求情境：同一處置，無提示。
            if (notFound) {
                SocietiesLeaveClub.Apply();
                return true;
            }
            // NoPermission uses a fixed role-changed text and then refreshes club info rather than
            // going through the tables.
            if (errorCode == NoPermission) {
                Utility.TipEvent.Trigger(Utility.TipEventType.Fade, Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LocKeyRoleChanged));
                SocietiesRefresh.Info();
                return true;
            }
            string locKey;
            // LocKeys is checked before RaceTexts, so a code present in both tables would use
            // LocKeys.
            if (LocKeys.TryGetValue(errorCode, out locKey)) {
                Utility.TipEvent.Trigger(Utility.TipEventType.Fade, Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(locKey));
                return true;
            }

            SocietiesRaceGroupDefine.Txt raceText;
            if (RaceTexts.TryGetValue(errorCode, out raceText)) {
                // 已排入下季時改用「已完成下季報名」。
                if (errorCode == RaceSignupDuplicate) {
                    // For a duplicate signup, if the last race info shows the club joining next
                    // season, the next-season text replaces the this-season text.
                    if (SocietiesRaceGroupDefine.JoinsNextSeason(SocietiesRaceGroupDefine.LastInfo)) {
                        raceText = RaceSignupNextDone;
                    }
                }
                Utility.TipEvent.Trigger(Utility.TipEventType.Fade, raceText.Get());
                // The tip is triggered before the club state is withdrawn. A call that is not
                // club-internal shows the tip without leaving.
                if (leftClub) SocietiesLeaveClub.Apply();
                return true;
            }

            // A code matched by no branch shows nothing but still returns true. ShowRaceError
            // forwards only known codes or background refreshes here.
            return true;
        }
    }
}
