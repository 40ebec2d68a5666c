/*
 * Handles the card game list reply: on success it caches the reply in CacheData and passes it to
 * the lobby through a GetCardGameList event. An error reply is dropped with no event or log.
 */
using System.Collections.Generic;
using DG.Tweening;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;
using Lobby;

namespace Utility
{
public class CardGameListComment : IPacketHandler
{
    public void Process(JObject data)
    {
        var info = JsonUtility.FromJson<CardGameListInfo>(data.ToString());

        if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
        {
            // The cache is set before the event, so listeners that read CacheData during the event
            // see the new list.
            Singleton<CacheData>.Inst.CardGameListInfo = info;
            LobbyEvent.Trigger(LobbyEventType.GetCardGameList, LobbyTarget.None, StoreTarget.None, info);
        }
    }
}

[System.Serializable]
public class CardGameListInfo 
{
    public int e;
    public string s;
    public System.Collections.Generic.List<CardGameInfo> List;
    public string ErrString="";
}

[System.Serializable]
public class CardGameInfo 
{
    public int CardgameID;
    public string CardgameName="";
    public int MatchType;
    public bool IsRunning;
    public int GameScore;
}
}
