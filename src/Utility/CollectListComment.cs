/*
 * Handles the collect-list reply. It parses the packet with JsonUtility, and on success it caches
 * the whole reply in CacheData and writes each listed prize's amount through ItemTool. Whatever
 * the result, it then asks lobby characters to reload their appearance and hands the parsed reply
 * to the academy title packet, if one is set.
 */
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 領獎列表
    /// </summary>
    public class CollectListComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            var collectListInfo = JsonUtility.FromJson<CollectListInfo>(data.ToString());
            if (collectListInfo.e == 0 && string.IsNullOrEmpty(collectListInfo.ErrString))
            {
                CacheData.Inst.CollectListInfo = collectListInfo;

                // A missing List is replaced by an empty one, so a reply without prizes is still
                // cached and writes no items.
                foreach (var item in collectListInfo.List ?? new System.Collections.Generic.List<CollectInfo>())
                {
                    ItemTool.Inst.SetItem(item.PrizeType, item.TargetID, item.Amount);
                }
            }

            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.ReloadAppearance, 0, 0, null, null, null, null, 0, 0, CharacterMode.None, 0, SkillEditorType.TrailEditor, false, false, false, null, null, null, null, 0, null);
            Lobby.AcademyTitle.Packet?.OnCollectList(collectListInfo);
        }
    }

    [System.Serializable]
    public class CollectListInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
        public System.Collections.Generic.List<CollectInfo> List;
    }

    [System.Serializable]
    public class CollectInfo
    {
        public int Amount;
        public string PrizeType = "";
        public string TargetID = "";
    }
}
