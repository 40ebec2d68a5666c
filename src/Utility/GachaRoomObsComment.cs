/*
 * Routes the shared enter-room acknowledgement to whoever requested it. Replies that ClientSend
 * maps to a mall tab from RoomID and s go to ProcessMall. The rest are decided by flags in
 * CacheData, checked in this order: a pending club entry, a late ack after a timed-out request, a
 * pending friend-fight table entry, and finally a generic failure box. The club and friend-fight
 * pending flags are cleared when a reply is matched to them, so one reply consumes one request.
 */
using Cysharp.Threading.Tasks;
using Lobby;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 進房 ack：商城各頁、公會房與好友對戰入桌共用。
    /// </summary>
    public class GachaRoomObsComment : IPacketHandler
    {
        private const string LangRoomObsFail = "826";

        /// <summary>
        /// Server code for entering a room that was already entered. It counts as success for a
        /// club entry and as a possible late ack otherwise.
        /// </summary>
        private const int DuplicateEnter = 333;
        private const string LangKicked = "669";

        /// <summary>
        /// 建幫中被踢：
        /// 420102 你不是正在建幫之中的申請人，無法進行操作
        /// 420111 公會人數已滿，無法加入
        /// 420806 加入審核中的公會遭拒絕
        /// </summary>
        private static bool IsClubLost(int e)
        {
            switch (e)
            {
                case 420102:
                case 420806:
                case 420111:
                    return true;
                default:
                    return false;
            }
        }

        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            GachaRoomObsInfo roomObsInfo = JsonUtility.FromJson<GachaRoomObsInfo>(data.ToString());

            MallTab mallTab;
            // Mall replies never touch the club, late-ack or friend-fight state below.
            if (ClientSend.TryGetMallTab(roomObsInfo.RoomID, roomObsInfo.s, out mallTab))
            {
                ProcessMall(roomObsInfo, mallTab);
                return;
            }

            // 大廳一開機會自動送一次 clubEnterRoomOBS（大廳駐留）且與玩家請求同字串，
            // 兩者都會回 333 房間重複進入。此旗標只有玩家點建幫/入幫時才會 set，
            // 必須放在 e==333 判斷之前，否則 333 會被吞掉。
            bool isClubEnter = CacheData.Inst.PendingClubEnter;
            if (isClubEnter)
            {
                CacheData.Inst.PendingClubEnter = false;
            }

            // 玩家送超時後才收到的 ack；只在此刻清旗標與放行大廳駐留，
            // 絕不攔截新的玩家請求（攔了會卡死）
            bool lateIgnore = !isClubEnter
                && Time.realtimeSinceStartup < CacheData.Inst.ClubObsLateAckDeadline
                && !CacheData.Inst.PendingGachaEnter
                && !CacheData.Inst.PendingStoreEnter;
            if (!isClubEnter)
            {
                // The deadline is reset on every non-club reply, so the late-ack allowance covers
                // at most one reply.
                CacheData.Inst.ClubObsLateAckDeadline = 0f;
            }

            // A successful reply with no club entry pending needs no action and just returns.
            if (roomObsInfo.e == 0 && string.IsNullOrEmpty(roomObsInfo.ErrString))
            {
                if (isClubEnter)
                {
                    CacheData.Inst.InClubRoom = true;
                    SocietiesEvent.Trigger(SocietiesEventType.EnterClubRoomAck);
                    SocietiesRefresh.MemberList();
                    SocietiesRoom.OnEnterAck();
                    MallRoom.TryStartResident(false);
                }
                return;
            }

            // Example: with no club entry pending, the time before the deadline, no gacha or store
            // entry pending, e equal to 333 and the player already in the club room, the reply is
            // dropped silently.
            if (lateIgnore && roomObsInfo.e == DuplicateEnter && CacheData.Inst.InClubRoom)
            {
                return;
            }

            // A player club entry answered with 333 means the player is already inside the room,
            // so it runs the same steps as success.
            if (isClubEnter && roomObsInfo.e == DuplicateEnter)
            {
                CacheData.Inst.InClubRoom = true;
                SocietiesEvent.Trigger(SocietiesEventType.EnterClubRoomAck);
                SocietiesRefresh.MemberList();
                SocietiesRoom.OnEnterAck();
                MallRoom.TryStartResident(false);
                return;
            }

            // After handling, each club branch restarts the mall resident entry with false, the
            // same as the success path.
            if (isClubEnter && IsClubLost(roomObsInfo.e))
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                SocietiesLeaveClub.Apply(
                    MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LangKicked));
                MallRoom.TryStartResident(false);
                return;
            }

            if (isClubEnter)
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                SocietiesErrorText.ShowIfError(roomObsInfo.e, roomObsInfo.ErrString);
                MallRoom.TryStartResident(false);
                return;
            }

            // A failed friend-fight table entry clears both friend-fight flags and completes the
            // answer flow instead of showing the failure box.
            if (CacheData.Inst.PendingFriendFightObs)
            {
                Debug.LogWarning(string.Format("[RoomObs] 好友對戰入桌失敗 e:{0} ErrString:{1}",
                    roomObsInfo.e, roomObsInfo.ErrString));
                CacheData.Inst.PendingFriendFightObs = false;
                CacheData.Inst.IsFriendFight = false;
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                FriendListEvent.Trigger(FriendListEventType.FriendFightAnswerComplete);
                return;
            }
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            ErrorAsync(roomObsInfo);
        }

        private void ProcessMall(GachaRoomObsInfo info, MallTab tab)
        {
            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                MallRoom.OnObsSucceeded(tab);
                return;
            }

            Debug.LogWarning(string.Format("[RoomObs] 商城 {0} 進房失敗 e:{1} ErrString:{2}",
                tab, info.e, info.ErrString));
            // MallRoom decides, from the tab and from whether e was 333, if the failure needs a
            // popup. False ends handling here and leaves waiting as it is.
            if (!MallRoom.OnObsFailed(tab, info.e == DuplicateEnter))
            {
                return;
            }

            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            ErrorAsync(info);
        }

        private async UniTaskVoid ErrorAsync(GachaRoomObsInfo info)
        {
            Debug.LogError(string.Format("[RoomObs] 進房失敗 e:{0} ErrString:{1}", info.e, info.ErrString));
            await ShowLoadFailedAsync();
        }

        /// <summary>
        /// 進房失敗的訊息視窗，GachaInformation 失敗時亦共用。
        /// </summary>
        public static void ShowLoadFailed()
        {
            ShowLoadFailedAsync().Forget();
        }

        /// <summary>
        /// Returns without showing anything when no CanvasMessageBox service is found.
        /// </summary>
        private static async UniTask ShowLoadFailedAsync()
        {
            var canvasMessageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            if (canvasMessageBox == null)
            {
                return;
            }
            await canvasMessageBox.ShowOKWindowResult(
                "",
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LangRoomObsFail));
        }
    }

    #region data
    [System.Serializable]
    public class GachaRoomObsInfo
    {
        public int e;
        public string s;
        public long RoomID;
        public string ErrString = "";
    }
    #endregion
}
