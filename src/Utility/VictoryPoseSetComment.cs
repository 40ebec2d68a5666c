/*
 * Applies the result of setting a character's victory pose.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace Utility
{
    [System.Serializable]
    public class VictoryPoseSetInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
        public int CharacterID;
        public bool IsOK;
        public string VictoryPoseID = "";
    }

    public class VictoryPoseSetComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            string jsonString = data.ToString();
            VictoryPoseSetInfo info = JsonUtility.FromJson<VictoryPoseSetInfo>(jsonString);
            // Success also needs IsOK, in addition to the error checks.
            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString) && info.IsOK)
            {
                // The null-conditionals skip the update when the character list or the character
                // is missing in the cache.
                var character = Singleton.Singleton<CacheData>.Inst.CharacterListInfo?.Characters?
                    .Find(x => x.CharacterID == info.CharacterID);
                if (character != null)
                {
                    character.VictoryPoseID = info.VictoryPoseID;
                }
            }
            // Both events fire on success and on failure, so waiting always ends and the
            // appearance reloads with the CharacterID from the reply.
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.ReloadAppearance, 0, 0, null, null, null, null, info.CharacterID);
        }
    }
}
