/*
 * Shares the latest store, gacha, collection, exchange, emoji, ranking, mission and activity info
 * objects between screens. Reset sets most of them back to null.
 */
using System.Collections.Generic;

namespace Utility
{
    public class StoreGachaCache : Singleton.Singleton<StoreGachaCache>
    {
        public CollectListInfo CollectListInfo;
        public CardGameListInfo CardGameListInfo;
        public GachaInformationInfo GachaInformationInfo;
        public SkilletherExchangelistnfo SkilletherExchangelistnfo;
        public List<ItemRecordInfo> itemRecordInfos = new List<ItemRecordInfo>();
        public EmojiDataInfo EmojiListInfo;
        public GroupRankPrizeListInfo GroupRankPrizeListInfo;
        public MissionCollectListInfo MissionCollectListInfo;
        
        public Lobby.StoreNewbieInfo StoreNewbie = new Lobby.StoreNewbieInfo();
        public StorePurchaseListInfo Character_StorePurchaseListInfo;
        public ActivityListInfo ActivityListInfo;
        
        /// <summary>
        /// StoreNewbie is not touched here, so it survives a reset. The item record list is cleared
        /// in place, so code holding a reference to it sees it empty.
        /// </summary>
        public void Reset()
        {
            CollectListInfo = null;
            CardGameListInfo = null;
            GachaInformationInfo = null;
            SkilletherExchangelistnfo = null;
            itemRecordInfos.Clear();
            EmojiListInfo = null;
            GroupRankPrizeListInfo = null;
            MissionCollectListInfo = null;
            Character_StorePurchaseListInfo = null;
            ActivityListInfo = null;
        }
    }
}
