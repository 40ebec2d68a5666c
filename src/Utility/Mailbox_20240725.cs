/*
 * Handles the card inventory reply by caching it in CacheData and recording each listed card in
 * ItemTool under the type CardID with a count of 1. An error reply changes nothing.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Utility;
using Utility.Singleton;
using UnityEngine;
using System;

namespace Utility
{
public class CardListComment : IPacketHandler
{
    public void Process(JObject data)
    {
        var info = JsonUtility.FromJson<CardListInfo>(data.ToString());

        if (info.e == 0)
        {
            if (String.IsNullOrEmpty(info.ErrString))
            {
                Singleton<CacheData>.Inst.CardListInfo = info;

                //軍備卡數量
                if (info.Cards != null)
                {
                    foreach (var pCardsInfo in info.Cards)
                    {
                        // Each card is set to exactly 1 rather than added to, so a repeated ID
                        // still counts once, and cards missing from a new list keep their earlier
                        // count.
                        Singleton<ItemTool>.Inst.SetItem("CardID", $"{pCardsInfo.ID}", 1);
                    }
                }
            }
        }
    }
}

//卡片庫存
[Serializable]
public class CardListInfo
{
    public int e;
    public string s;
    public List<CardsInfo> Cards;
    public string ErrString="";
}

//卡片庫存
[Serializable]
public class CardsInfo
{
    public int ID;
}
}
