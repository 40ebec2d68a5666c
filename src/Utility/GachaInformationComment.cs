/*
 * Handles the gacha information reply, which both opens the gacha page and refreshes it. On
 * success it caches the reply and copies the first player's ticket and exchange-token counts into
 * ItemTool. It then finishes a pending gacha entry, refreshes an already open gacha page as a
 * reconnect, or stops early when neither applies. On failure it reports to MallRoom for the
 * Library tab and shows the shared load-failed box only if MallRoom returns true.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 取得轉蛋列表相關
    /// </summary>
    public class GachaInformationComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            GachaInformationInfo gachaInformationInfo = JsonUtility.FromJson<GachaInformationInfo>(data.ToString());
            if (gachaInformationInfo.e == 0 && string.IsNullOrEmpty(gachaInformationInfo.ErrString))
            {
                CacheData.Inst.GachaInformationInfo = gachaInformationInfo;
                // Player[0] is the only entry read. SkillEther is filled from GachaExchangeToken,
                // and each item uses target ID "0".
                ItemTool.Inst.SetItem("EventTicket", "0", CacheData.Inst.GachaInformationInfo.Player[0].EventTicket);
                ItemTool.Inst.SetItem("GeneralTicket", "0", CacheData.Inst.GachaInformationInfo.Player[0].GeneralTicket);
                ItemTool.Inst.SetItem("SkillEther", "0", CacheData.Inst.GachaInformationInfo.Player[0].GachaExchangeToken);

                if (CacheData.Inst.NowLobbyTarget != LobbyTarget.Gacha)
                {
                    // When the player is not on the gacha page and no entry is pending, this
                    // returns here: the cache and item counts are updated, but EndWaiting below is
                    // not raised.
                    if (!CacheData.Inst.PendingGachaEnter)
                    {
                        return;
                    }
                    // The flag is cleared before navigating, so a later reply does not trigger a
                    // second GoTo.
                    CacheData.Inst.PendingGachaEnter = false;
                    LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Gacha, StoreTarget.None, null, gachaInformationInfo);
                    SoundEvent.Trigger(SoundEventType.Play, SceneType.Lobby);
                }
                else
                {
                    // When the player is already on the gacha page, any pending entry is cleared
                    // and the fresh data goes to the page as OnReconnect instead of navigating
                    // again.
                    CacheData.Inst.PendingGachaEnter = false;
                    GachaEvent.Trigger(GachaEventType.OnReconnect, null, null, null, 0, null, null, null, gachaInformationInfo);
                }

                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            }
            else
            {
                Debug.LogWarning(string.Format("[GachaInformation] 回錯 e:{0} ErrString:{1}",
                    gachaInformationInfo.e, gachaInformationInfo.ErrString));
                // Waiting ends in both cases. The box appears only after that, and only when
                // MallRoom reports true.
                bool callbacked = MallRoom.OnInformationFailed(MallTab.Library);
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);

                if (callbacked)
                {
                    GachaRoomObsComment.ShowLoadFailed();
                }
            }
        }


    }

    #region data
    [System.Serializable]
    public class GachaInformationInfo
    {
        public int e;
        public string s;
        public int MaximumQuantity;
        public string ErrString = "";
        public System.Collections.Generic.List<GachaInformationPlayerInfo> Player = new System.Collections.Generic.List<GachaInformationPlayerInfo>();
    }

    [System.Serializable]
    public class GachaInformationPlayerInfo
    {
        public int GachaExchangeToken;
        public int EventTicket;
        public int GeneralTicket;
        public string Account = "";
        public System.Collections.Generic.List<GachaInformationPoolInfo> Pools = new System.Collections.Generic.List<GachaInformationPoolInfo>();
        public System.Collections.Generic.List<GachaInformationData> UserData = new System.Collections.Generic.List<GachaInformationData>();
    }

    [System.Serializable]
    public class GachaInformationPoolInfo
    {
        public int ID;
        public string PoolType;
        public System.Collections.Generic.List<int> CharacterIDs;
        public int OneSpinCost;
        public int TenSpinCost;
        public long StartTime;
        public long EndTime;
        public bool IsCanSpin;
    }

    [System.Serializable]
    public class GachaInformationData
    {
        public string PrizeType;
        public int TargetID;
        public int Count;
    }
    #endregion
}
