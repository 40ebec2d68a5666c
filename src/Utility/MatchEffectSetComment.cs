/*
 * Handles the reply to setting a character's match effect. On a successful reply with IsOK, the
 * cached character with that CharacterID gets the new MatchEffectID. Waiting ends and that
 * character's appearance is reloaded for every reply, including failures.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 設定角色比賽特效（character.matcheffect.set）
    /// 回應後更新快取中該角色的 MatchEffectID 並重建外觀。
    /// </summary>
    public class MatchEffectSetComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            MatchEffectSetInfo info = JsonUtility.FromJson<MatchEffectSetInfo>(data.ToString());

            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString) && info.IsOK)
            {
                // A missing character list or a missing character means nothing is updated. No
                // error is raised.
                CharacterDataInfo model = Singleton<CacheData>.Inst.CharacterListInfo?.Characters?.Find(x => x.CharacterID == info.CharacterID);
                if (model != null)
                {
                    model.MatchEffectID = info.MatchEffectID;
                }
            }

            // This runs outside the success check, so the UI is released and the appearance
            // rebuilt even when nothing changed.
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);

            // 重建外觀以套用新的比賽特效
            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.ReloadAppearance,
                characterID: info.CharacterID);
        }
    }

    [Serializable]
    public class MatchEffectSetInfo
    {
        public int e;
        public string s;

        public int CharacterID;
        public int MatchEffectID;
        public bool IsOK;

        public string ErrString = "";
    }
}
