/*
 * Credits prizes from a packet. Each entry is written through ItemTool.SetItem, with PrizeType as
 * the item name and TargetID as the slot. One WalletUpdate is raised after all entries are
 * written. A missing or empty Prizes list returns without raising any event. The e and ErrString
 * fields are not checked, so a listed prize is credited whatever the error fields hold.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class SelfPrizeTypeComment : IPacketHandler
    {
        private const string SourceEtherWorkshop = "EtherWorkshop";
        public void Process(JObject data)
        {
            string dataStr = data.ToString();
            SelfPrizeTypeInfo info = JsonUtility.FromJson<SelfPrizeTypeInfo>(dataStr);
            if (info.Prizes == null || info.Prizes.Count == 0)
            {
                return;
            }
            //設定道具
            foreach (PrizesTypeItem result in info.Prizes)
            {
                //設置道具
                Singleton<ItemTool>.Inst.SetItem(result.PrizeType, result.TargetID, result.Amount);
            }
            WalletEvent.Trigger(WalletEventType.WalletUpdate);
        }
    }

    [System.Serializable]
    public class SelfPrizeTypeInfo
    {
        public int e;
        public string ErrString="";
        public string s="";
        public List<PrizesTypeItem> Prizes;
    }

    [System.Serializable]
    public class PrizesTypeItem
    {
        public string PrizeType="";
        public string TargetID="";
        public long Amount;
    }

    [System.Serializable]
    public class PrizesTypeItemInput
    {
        public string PrizeType="";
        public string TargetID="";
    }
}
