/*
 * Handles the answer to using an exp item. Waiting ends on both paths, and a failure shows a
 * fading tip and stops. On success the cached character with the same ID gets the new level and
 * exp. The character list reload is sent even when no cached character matched.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 使用經驗道具回應：更新快取中該角色的等級與經驗，並重整角色列表。
    /// </summary>
    public class CharacterExpItemUseComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<CharacterExpItemUseInfo>(data.ToString());
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogWarning($"[CharacterExpItemUse] e:{info.e} ErrString:{info.ErrString}");
                TipEvent.Trigger(TipEventType.Fade, FallbackText.Get("14038", "設定失敗，請稍後再試", "设定失败，请稍后再试", "Failed to update. Please try again later."));
                return;
            }

            var characters = Singleton<CacheData>.Inst.CharacterListInfo?.Characters;
            // The cached list or the character may be absent; then only the reload event runs.
            var character = characters?.Find(x => x.CharacterID == info.CharacterID);
            if (character != null)
            {
                character.Level = info.Level;
                character.Exp = info.Exp;
            }
            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.ReloadCharacterList, 0, 0, Singleton<CacheData>.Inst.CharacterListInfo, null, null, null, info.CharacterID);
        }
    }
}
