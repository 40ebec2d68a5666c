/*
 * Handles the reply to setting a card on a character. When the server confirms, it writes the new
 * CardID into every cached character whose CharacterID matches, and it then closes the waiting
 * indicator.
 */
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;
using UnityEngine;
using System;

namespace Utility
{
//設定軍備卡
public class CardSetComment : IPacketHandler
{
    public void Process(JObject data)
    {
        var info = JsonUtility.FromJson<SetCardInfo>(data.ToString());

        // IsOK must also be true; otherwise the cached characters stay unchanged.
        if (info.e == 0 && string.IsNullOrEmpty(info.ErrString) && info.IsOK)
        {
            //設定軍備卡
            if (Singleton<CacheData>.Inst.CharacterListInfo != null && Singleton<CacheData>.Inst.CharacterListInfo.Characters != null)
            {
                foreach (var pCharacter in Singleton<CacheData>.Inst.CharacterListInfo.Characters)
                {
                    if (pCharacter.CharacterID == info.CharacterID)
                    {
                        pCharacter.CardID = info.CardID;
                    }
                }
            }
        }
        // This sits outside the if, so the waiting indicator closes on success, error and refusal
        // alike.
        WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
    }
}

//設定軍備卡回應
[Serializable]
public class SetCardInfo
{
    public int e;
    public string s;
    public int CharacterID;
    public int CardID;
    public bool IsOK;
    public string ErrString="";
}
}
