/*
 * Handles the reply to setting character remarks. CharacterRemarkTool is told a response arrived
 * before the outcome is checked. When the reply has no error and IsOK is true, remarks are
 * requested again for every character in CharacterTable, and the reply's s is passed along as the
 * request context. RemarkCharacterGetComment reads that context, for example to reload the list
 * after a purchase.
 */
using Newtonsoft.Json.Linq;
using Lobby;
using UnityEngine;
using Utility.Singleton;
using System.Collections.Generic;

namespace Utility
{
    public class RemarkCharacterSetComment : IPacketHandler
    {
        private const string CONTEXT_FIGHT_SET = "FightSet";
        private const string CONTEXT_NEW_CHARACTER = "NewCharacter";
        private const string CONTEXT_GAME_SAVE = "GameSave";

        // 重複資料錯誤碼與訊息
        private const int ERR_CODE_DUPLICATE = 103;
        private const string ERR_MSG_DUPLICATE_ENTRY = "Duplicate entry";

        public void Process(JObject data)
        {
            RemarkCharacterSetInfo sc = JsonUtility.FromJson<RemarkCharacterSetInfo>(data.ToString());

            // 收到回應即通知 CharacterRemarkTool
            CharacterRemarkTool.Inst.OnSetResponse();

            // A reply with no error still needs IsOK before the remarks are fetched again.
            if (sc.e == 0 && string.IsNullOrEmpty(sc.ErrString))
            {
                if (sc.IsOK)
                {
                    // 備註設定完成後重抓角色備註資料
                    List<int> ids = new List<int>();
                    // The IDs come from the whole character table, not only from characters the
                    // player owns.
                    foreach (CharacterClass cls in CharacterTable.Inst.GetAllCharacters())
                    {
                        ids.Add(cls.CHARACTERS_ID);
                    }
                    // s is forwarded unchanged, so the get handler sees the same context the set
                    // request carried.
                    ClientSend.Inst.RemarkCharacterGet(ids, sc.s);
                }
            }
            else if (sc.e == ERR_CODE_DUPLICATE)
            {
                sc.ErrString.Contains(ERR_MSG_DUPLICATE_ENTRY);
            }
        }
    }

    /// <summary>
    /// JsonUtility maps these fields by name. ErrString starts as "", so a missing key means no
    /// error.
    /// </summary>
    [System.Serializable]
    public class RemarkCharacterSetInfo
    {
        public int    e;
        public string s;
        public bool   IsOK;
        public string ErrString = "";
    }
}
