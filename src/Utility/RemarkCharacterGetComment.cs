/*
 * Handles the reply to a character remark request. On success it stores the remarks in
 * CharacterRemarkTool. It repairs incomplete skill decks once per CacheData lifetime, guarded by
 * SkillDeckRepaired, and notifies skill deck listeners. When the request context was
 * ListBuyCharacter, it also reloads the character list. Error replies are dropped with no log or
 * event.
 */
using Newtonsoft.Json.Linq;
using Lobby;
using UnityEngine;
using Utility;
using Utility.Singleton;
using System.Collections.Generic;

namespace Utility
{
    public class RemarkCharacterGetComment : IPacketHandler
    {
        private const string CONTEXT_INFO_BUY_CHARACTER = "InfoBuyCharacter";

        // 角色購買後請求所帶的 context；收到後重新載入角色列表。
        private const string CONTEXT_LIST_BUY_CHARACTER = "ListBuyCharacter";

        public void Process(JObject data)
        {
            RemarkCharacterGetInfo sc = JsonUtility.FromJson<RemarkCharacterGetInfo>(data.ToString());

            if(sc.e == 0 && string.IsNullOrEmpty(sc.ErrString))
            {
                // 將 Server 回應資料寫入快取
                CharacterRemarkTool.Inst.SetCharacterRemarkData(sc);
                // 僅修復一次不完整的技能裝備
                if (!CacheData.Inst.SkillDeckRepaired)
                {
                    // The flag is set before the repair call, so later replies skip the repair.
                    CacheData.Inst.SkillDeckRepaired = true;
                    NewCharacterTool.Inst.RepairIncompleteSkillDecks();
                }
                // DeckUpdated fires on every successful reply, not only the one that ran the
                // repair.
                StudentSkillEvent.Trigger(StudentSkillEventType.DeckUpdated);

                // s carries the context given to RemarkCharacterGet; RemarkCharacterSetComment
                // forwards its own reply's s here.
                if (sc.s == CONTEXT_LIST_BUY_CHARACTER)
                {
                    // 角色購買後重新載入角色列表
                    LobbyCharacterEvent.Trigger(LobbyCharacterEventType.ReloadCharacterList);
                }
            }
        }
    }

    /// <summary>
    /// Both lists start out empty rather than null.
    /// </summary>
    [System.Serializable]
    public class RemarkCharacterGetInfo
    {
        public int   e;
        public string s;
        public string ErrString = "";
        public List<int>  CharacterID = new List<int>();
        public List<RemarkCharacterGetList> List = new List<RemarkCharacterGetList>();
    }

    [System.Serializable]
    public class RemarkCharacterGetList
    {
        public int CharacterID;
        public string Remark;
    }
}
