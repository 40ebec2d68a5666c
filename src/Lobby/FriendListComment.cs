using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 好友列表回應：存進 CacheData.FriendListInfo，待確認的申請亮好友紅點，並派發 SetFriendListInfo。
    /// </summary>
    public class FriendListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<FriendListInfo>(data.ToString());
            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogWarning($"[FriendList] e:{info.e} ErrString:{info.ErrString}");
                return;
            }

            Singleton<CacheData>.Inst.FriendListInfo = info;
            CanvasFriendList.ReconcilePendingAccepts(info);
            RedPointEvent.Trigger(RedPointEventType.Friend_RedPoint, info.ToBeConfirmendList != null && info.ToBeConfirmendList.Count > 0);
            FriendListEvent.Trigger(FriendListEventType.SetFriendListInfo, info);
            // A request another player sent ("Add:<account>", queued by friend|infoUpdate) pops up once this list holds it.
            foreach (string tip in FriendInfoUpdateComment.TakePendingAddTips())
                Singleton<BaseCreate>.Inst.CloneFriendRequestNotify(() => FriendListEvent.Trigger(FriendListEventType.AddTip, info, s: tip));
            // The lobby's friends button asks with the source "key": its answer opens the friend list.
            if ((string)data["s"] == "key") LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Friend);
        }
    }
}
