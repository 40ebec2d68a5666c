/*
 * Handles the reply to a quit-table message. A successful reply clears the friend-fight flags.
 * When it also carries a sender string s, it either leaves the table screen for a round-end
 * timeout quit or shows a localized message box explaining a failed friend invite. A reply that
 * fails any success check produces no effect. UserQuitInfo is the JSON shape that Process reads.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.Singleton;
using Utility.Localization;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Lobby;


namespace QUAMEDOR
{

    /// <summary>
    /// 離開牌桌
    /// </summary>
    public class UserQuitComment : IPacketHandler
    {
        /// <summary>
        /// Localization keys used as message-box text. FailInviteFriend picks one from the failure
        /// reason, and the room-dismissed key is the fallback for any reason it does not recognise.
        /// </summary>
        private const string KeyInviteTimeup   = "7056"; // 邀請逾時
        private const string KeyInviteRejected = "8010"; // 邀請被拒絕
        private const string KeyRoomDismissed  = "8093"; // 其他原因
        private const string KeyInviteBusy     = "8001"; // 對方忙碌

        private const string SenderRoundEndTimeupQuit  = "RoundEndTimeupQuit";

        /// <summary>
        /// All three success conditions are required: e equal to 0, an empty ErrString, and IsOK
        /// true.
        /// </summary>
        public void Process(JObject data)
        {
            UserQuitInfo info = data.ToObject<UserQuitInfo>();
            if (info.e == 0 && info.ErrString == "" && info.IsOK)
            {
                CacheData.Inst.IsFriendFight = false;

                // An empty s means a plain quit. Only IsFriendFight is cleared and no event is
                // raised.
                if (info.s != "")
                {
                    GameData.Inst.IsFriendPK = false;

                    FriendListEvent.Trigger(FriendListEventType.UserQuitFight);

                    // This is an exact, case-sensitive match. A round-end timeout quit triggers
                    // QuitRoom only while NowState is GameNormal. In any other state nothing
                    // happens beyond the flag resets above.
                    if (info.s == "RoundEndTimeupQuit")
                    {
                        // 回合結束逾時強退：直接退出牌桌畫面
                        if (CacheData.Inst.NowState == BaseService.BaseServiceState.GameNormal)
                        {
                            GameEvent.Trigger(GameEventType.QuitRoom); 
                        }

                    }        
                    else
                    {
                        // 告知邀請失敗
                        FailInviteFriend(info.s).Forget();
                    }
                }
            }

        }



    
        /// <summary>
        /// 好友邀請失敗提示
        /// </summary>
        async private UniTaskVoid FailInviteFriend(string errString = "")
        {
            // Maps the reason to a message key. For example, FriendBusyFight selects the busy key.
            // An unknown or empty reason logs a warning and uses the room-dismissed key.
            string key;
            switch (errString)
            {
                case "FriendInviteTimeup": key = KeyInviteTimeup;   break;
                case "FriendRejectFight":  key = KeyInviteRejected; break;
                case "FriendBusyFight":    key = KeyInviteBusy;     break;
                default:
                    Debug.LogWarning($"[UserQuitComment] 未對應的邀請失敗 s:{errString}");
                    key = KeyRoomDismissed;
                    break;
            }
            var localizationMGR = MonoSingleton<LocalizationMGR>.Inst;
            string content = localizationMGR.GetLocalizedString(key);
            string okBtn = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8219");
            // Both the OK label and the content are localized. The box is closed only after the
            // player replies, and the reply value itself is not inspected.
            var box = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindow(okBtn, content);
            var result = await box.GetReplyAsync();
            MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().Close(box);
        }

        /// <summary>
        /// Shows the raw error code and text. For example, e = 5 and text x give E:5||ErrString:x.
        /// QuitRoom is raised only if the player confirms.
        /// </summary>
        async private UniTaskVoid FailQuitRoom(int e = 0, string errString = "")
        {
            string content = $"E:{e}||ErrString:{errString}";
            if (await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", content) == MessageBox.BoxResult.Confirm)
            {
                GameEvent.Trigger(GameEventType.QuitRoom);
            }
        }
    }


    /// <summary>
    /// 離開牌桌
    /// </summary>
    [Serializable]
    public class UserQuitInfo
    {
        /// <summary>
        /// Missing JSON fields keep these defaults. A missing e or ErrString therefore looks like
        /// success, but a missing IsOK reads as false, so a reply must carry IsOK true to pass
        /// Process.
        /// </summary>
        public int e = 0;
        public string s = "";
        public bool IsOK = false;
        public string ErrString = "";
    }
}
