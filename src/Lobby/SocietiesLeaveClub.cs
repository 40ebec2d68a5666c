/*
 * Resets local club state after a leave: club IDs, room flags and cached club data are cleared,
 * the info page is closed, and an optional fade tip is shown. The time is also recorded, so
 * JustLeft reports a leave within the last 10 seconds of real time.
 */
using Utility;

namespace Lobby
{
    // 離開社團後清除本機社團狀態與快取，並關閉社團資訊頁
    public static class SocietiesLeaveClub
    {
        const float JustLeftWindowSeconds = 10f;

        /// <summary>
        /// A value of -1 means no leave has been recorded, which keeps JustLeft false.
        /// </summary>
        static float _leftAt = -1f;
        public static bool JustLeft =>
            _leftAt >= 0f && UnityEngine.Time.realtimeSinceStartup - _leftAt <= JustLeftWindowSeconds;
        public static void Apply(string tipText = null, bool backToInit = false)
        {
            // Captured before anything is cleared or closed, so backToInit reopens the entry page
            // only if the info page was open or pending when Apply began.
            bool wasInClubInfo = CanvasSocietiesInfo.IsOpened || CanvasSocietiesInfo.IsWaitingOpen;
            _leftAt = UnityEngine.Time.realtimeSinceStartup;
            if (CacheData.Inst.SelfInfo != null)
                CacheData.Inst.SelfInfo.ClubID = 0;
            CacheData.Inst.MyClubID = 0;
            CacheData.Inst.InClubRoom = false;
            CacheData.Inst.PendingClubEnter = false;
            CacheData.Inst.ClubObsLateAckDeadline = 0;
            CacheData.Inst.ClubObsTableID = 0;
            SocietiesMemberCache.Clear();
            SocietiesCache.Clear();
            SocietiesRoom.RefreshLobbyRedDot();
            if (!string.IsNullOrEmpty(tipText))
                TipEvent.Trigger(TipEventType.Fade, tipText);
            SocietiesEvent.Trigger(SocietiesEventType.CloseInfo);
            if (backToInit && wasInClubInfo)
                SocietiesEntry.OpenInit();
        }

        public static string TxtDisbanded
        {
            get { return SocietiesBossDefine.Msg(678, "社團已解散"); }
        }
    }
}
