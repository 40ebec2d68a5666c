/*
 * Handles the server replies for gacha exchange and gacha pool updates, and holds the data classes
 * that JsonUtility fills from them. Each handler reads the JSON and acts only when e is 0 and
 * ErrString is empty. The close and open handlers raise their gacha event only when IsOK is set.
 * The list handler forwards the exchange list. The use handler writes the remaining exchange
 * tokens into the item store, raises the exchange and prize events, and re-requests the owned
 * skills. If the use fails, it hides the blocking overlay and shows a fading tip. The info-update
 * handler caches the pool info and refreshes the three ticket counts from the first player entry.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
	/// <summary>
	/// Spin result payload. Its list fields start out empty rather than null. SpinAwards is a list
	/// of award lists, not a flat list.
	/// </summary>
	[Serializable]
	public class GachaUserSpinInfo
	{

        public int e;
        public int SpinCount;

        public string ErrString = "";
        public List<List<GachaUserSpinAwardsSkillInfo>> SpinAwards = new List<List<GachaUserSpinAwardsSkillInfo>>();
        public List<GachaUserSpinResultInfo> SpinResult = new List<GachaUserSpinResultInfo>();
        public List<GachaPoolUpdateInfo> PoolsUpdate = new List<GachaPoolUpdateInfo>();
	}
		
	[Serializable]
	public class GachaPoolUpdateInfo
	{
		public int ID;
        public List<int> CharacterIDs = new List<int>();
	}
	
	[Serializable]
	public class GachaUserSpinResultInfo
	{
		public string PrizeType;
		public int TargetID;
		public long After;
	}

	[Serializable]
	public class GachaUserSpinAwardsSkillInfo
	{
		public string PrizeType;
		public int TargetID;
		public int Count;
		public int After;
		public bool IsNew;
	}
    #region gacha.exchangeclose その他の確認

    public class GachapooluserExchangecloseComment : IPacketHandler
    {
        public void Process(JObject data)
        {

            GachapooluserExchangecloseInfo info = JsonUtility.FromJson<GachapooluserExchangecloseInfo>(data.ToString());

            // A reply with an error, or with IsOK false, raises no event at all.
            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
    // gacha.exchangeclose その他の確認
                if (info.IsOK)
                {
                    GachaEvent.Trigger(GachaEventType.OnCloseExchange);
                }
            }
        }
    }

    [Serializable]
    public class GachapooluserExchangecloseInfo
    {
        public int e;
        public string s;
        public bool IsOK;
        public string ErrString = "";
    }

    #endregion

    #region gacha.exchangelist その他の確認

    public class GachapooluserExchangelistComment : IPacketHandler
    {
        public void Process(JObject data)
        {

            GachapooluserExchangelistInfo info = JsonUtility.FromJson<GachapooluserExchangelistInfo>(data.ToString());

            // Trigger is called with positional null and 0 placeholders so that info.List lands in
            // the sixth argument slot, which the ExchangeList listener receives.
            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {

    // gacha.exchangelist その他の確認
                //發送列表資訊
                GachaEvent.Trigger(GachaEventType.ExchangeList, null, null, null, 0, info.List);
            }
        }
    }

    [Serializable]
    public class GachapooluserExchangelistInfo
    {
        public int e;
        public string s;
        public List<GachapooluserExchangelistData> List;
        public string ErrString = "";
    }

    [Serializable]
    public class GachapooluserExchangelistData
    {
        public int ExchangeGet;
        public int ExchangeID;
        public long ResetTime;
    }

    #endregion

    #region gacha.exchangeopen その他の確認

    public class GachapooluserExchangeopenComment : IPacketHandler
    {
        public void Process(JObject data)
        {

            GachapooluserExchangeopenInfo info = JsonUtility.FromJson<GachapooluserExchangeopenInfo>(data.ToString());

            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
    // gacha.exchangeopen その他の確認
                if (info.IsOK)
                {
                    GachaEvent.Trigger(GachaEventType.OnOpenExchange);
                }
            }
        }
    }

    [Serializable]
    public class GachapooluserExchangeopenInfo
    {
        public int e;
        public string s;
        public bool IsOK;
        public string ErrString = "";
    }

    #endregion

    #region gacha.exchangeuse その他の確認

    public class GachapooluserExchangeuseComment : IPacketHandler
    {
        /// <summary>
        /// This is the e value that picks tip string "389". Every other error code shows "390".
        /// </summary>
        private const int ErrorExchangeOverLimit = 410301;
        public void Process(JObject data)
        {

            GachapooluserExchangeuseInfo info = JsonUtility.FromJson<GachapooluserExchangeuseInfo>(data.ToString());

            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {

                // On IsOK, SkillEther is overwritten with the server's absolute
                // RemainGachaExchangeToken, not incremented. This happens before ExchangeUse
                // (which receives the whole info) and OnPrizeUpdate fire, so their listeners
                // already see the new count.
                if (info.IsOK)
                {
    // gacha.exchangeuse その他の確認
                    Singleton<ItemTool>.Inst.SetItem( "SkillEther", "0", info.RemainGachaExchangeToken );

                    //交換卡片
                    GachaEvent.Trigger(GachaEventType.ExchangeUse, null, null, null, 0, null, info);
                    // OnPrizeUpdate follows ExchangeUse. The owned-skill list is then fetched
                    // again from the server.
                    GachaEvent.Trigger(GachaEventType.OnPrizeUpdate);

                    PrizeGrantHelper.RequestOwnedSkillList();
                }
                else
                {
                    //等待中
                    BlockEvent.Trigger(BlockEventType.HideBlock);
                }

            }
            else
            {
                //等待中
                BlockEvent.Trigger(BlockEventType.HideBlock);

                // The block overlay is hidden before the tip is chosen, so the UI unblocks on
                // every error code.
                if (info.e == ErrorExchangeOverLimit)
                {
                    TipEvent.Trigger(TipEventType.Fade, MonoSingleton<Localization.LocalizationMGR>.Inst.GetLocalizedString( "389" ));
                }
                else
                {
                    TipEvent.Trigger(TipEventType.Fade, MonoSingleton<Localization.LocalizationMGR>.Inst.GetLocalizedString( "390" ));
                }
            }
        }
    }

    [Serializable]
    public class GachapooluserExchangeuseInfo
    {
        public int e;
        public string s;
        public bool IsOK;
        public int ExchangeID;
        public long ResetTime;
        public int UseCount;
        public int RemainGachaExchangeToken;
        public string ErrString = "";
    }

    #endregion

    #region gacha.infoupdate 抽卡資料更新通知

    public class GachapooluserInfoupdateComment : IPacketHandler
    {
        public void Process(JObject data)
        {

            GachaInformationInfo Info = JsonUtility.FromJson<GachaInformationInfo>(data.ToString());

            // On an error reply the method returns without touching the cache or the item counts.
            if (Info.e != 0 || !string.IsNullOrEmpty(Info.ErrString))
            {
                return;
            }

            // A missing or empty Player list also returns early, before caching, because Player[0]
            // is read below.
            if (Info.Player == null|| Info.Player.Count == 0)
            {
                return;
            }
            // gacha.infoupdate 抽卡資料更新通知
            Singleton<CacheData>.Inst.GachaInformationInfo = Info;

            // 更新三種抽卡券數量
            Singleton<ItemTool>.Inst.SetItem("EventTicket", "0", Info.Player[0].EventTicket);
            // All three ticket counts come from Player[0] only. Any further player entries are
            // ignored.
            Singleton<ItemTool>.Inst.SetItem("GeneralTicket", "0", Info.Player[0].GeneralTicket);
            Singleton<ItemTool>.Inst.SetItem("SkillEther", "0", Info.Player[0].GachaExchangeToken);

            // This fires only after the cache and all three item counts are set.
            GachaEvent.Trigger(GachaEventType.OnPoolInfoUpdate);

        }
    }
    #endregion
}
