/*
 * Shared state is the CacheData singleton's CharacterListInfo: the merge runs before the event, so
 * listeners read the combined catalog, while ItemTool records only the characters in this reply.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 角色列表回應：合併進 CacheData.CharacterListInfo（同角色覆寫、新角色補上），
    /// 記錄持有角色，並派發 ReloadCharacterList。
    /// </summary>
    public class CharacterListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = data.ToObject<CharacterListInfo>();
            if (info == null || info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
                return;

            // A reply without a Characters array becomes an empty list, so the merge and the loop
            // below run on it without failing.
            info.Characters ??= new List<CharacterDataInfo>();
            // A request for one character answers with that character only, so the reply is
            // merged rather than replacing the catalog.
            MergeIntoCache(info);

            foreach (var character in info.Characters)
                Singleton<ItemTool>.Inst.SetItem("CharacterID", $"{character.CharacterID}", 1);

            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.ReloadCharacterList, 0, 0, Singleton<CacheData>.Inst.CharacterListInfo);
        }

        private static void MergeIntoCache(CharacterListInfo info)
        {
            var cached = Singleton<CacheData>.Inst.CharacterListInfo;
            // With no cached list yet, the reply object itself becomes the cache; later replies
            // change that cached list in place.
            if (cached?.Characters == null)
            {
                Singleton<CacheData>.Inst.CharacterListInfo = info;
                return;
            }
            foreach (var character in info.Characters)
            {
                if (character == null) continue;
                // Matching is by CharacterID: cached [1, 2] merged with reply [2, 3] replaces 2
                // and appends 3, giving [1, 2, 3].
                int idx = cached.Characters.FindIndex(x => x != null && x.CharacterID == character.CharacterID);
                if (idx >= 0)
                    cached.Characters[idx] = character;
                else
                    cached.Characters.Add(character);
            }
        }
    }
}
