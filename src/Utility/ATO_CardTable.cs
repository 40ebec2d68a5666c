/*
 * Loads the card table from JSON text and serves card settings by card ID or by character ID.
 * SaveData records success or failure in TableCheck, deserializes the "Card" list and rebuilds a
 * list in source order plus two dictionaries. The Find methods read the dictionaries, and
 * GetAllCards returns the list. FindAtkCardByID and FindDefCardByID build on FindDataByID.
 */
using System;
using System.Collections.Generic;

namespace Utility
{
    public class CardTable : Singleton.Singleton<CardTable>
    {
        // 卡片 ID(CARD_ID) → Setting,O(1) 查詢
        private Dictionary<int, CardClass> _cardDictByID;
        // 角色 ID(CHARACTER_ID) → Setting,O(1) 查詢
        private Dictionary<int, CardClass> _cardDictByCharacterID;
        // 全部卡片快取：避免呼叫端 GetAllCards() 每次複製一份 List
        private List<CardClass> _allCards;

        public void SaveData(string data)
        {
            // Empty input only records the failure entry, so previously loaded collections stay in
            // place.
            if (string.IsNullOrEmpty(data))
            {
                TableCheck.Inst.CheckTableList.Add("Card _ False");
                return;
            }
            TableCheck.Inst.CheckTableList.Add("Card _ True");

            var root = TableJson.DeserializeList<CardParse>(data, "Card");

            int count = root.Count;
            _allCards = new List<CardClass>(count);
            _cardDictByID = new Dictionary<int, CardClass>(count);
            _cardDictByCharacterID = new Dictionary<int, CardClass>(count);

            foreach (var d in root)
            {
                if (d?.Setting == null) continue;
                CardClass setting = d.Setting;
                // Every non-null setting goes into the list, even one whose IDs are already taken,
                // so GetAllCards can hold more entries than either dictionary.
                _allCards.Add(setting);

                // 重複 ID 先到先贏，不覆寫已登錄的資料
                if (!_cardDictByID.ContainsKey(setting.CARD_ID))
                {
                    _cardDictByID.Add(setting.CARD_ID, setting);
                }
                // When several cards share a CHARACTER_ID, FindDataByCharacterID returns only the
                // first in table order.
                if (!_cardDictByCharacterID.ContainsKey(setting.CHARACTER_ID))
                {
                    _cardDictByCharacterID.Add(setting.CHARACTER_ID, setting);
                }
            }
        }

        /// <summary>
        /// 根據卡片ID查詢角色卡片表
        /// </summary>
        /// <param name="cardID">卡片ID(CARD_ID)</param>
        /// <returns>對應的 CardClass，查無資料返回 null</returns>
        public CardClass FindDataByID(int cardID)
        {
            if (_cardDictByID != null && _cardDictByID.TryGetValue(cardID, out var result))
            {
                return result;
            }
            // Returns null both for an unknown ID and before any successful load.
            return null;
        }

        /// <summary>
        /// 根據角色ID查詢角色卡片表
        /// </summary>
        /// <param name="characterID">角色ID(CHARACTER_ID)</param>
        /// <returns>對應的 CardClass，查無資料返回 null</returns>
        public CardClass FindDataByCharacterID(int characterID)
        {
            if (_cardDictByCharacterID != null &&
                _cardDictByCharacterID.TryGetValue(characterID, out var result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// 查詢指定卡片 ID 的攻擊卡片 ID
        /// </summary>
        public string FindAtkCardByID(int cardID)
        {
            // An unknown card, or a card whose ATK_CARD is null, gives string.Empty, so this never
            // returns null.
            return FindDataByID(cardID)?.ATK_CARD ?? string.Empty;
        }

        /// <summary>
        /// 查詢指定卡片 ID 的防禦卡片 ID
        /// </summary>
        public string FindDefCardByID(int cardID)
        {
            // Uses the same fallback as FindAtkCardByID: a missing card or a null DEF_CARD gives
            // string.Empty.
            return FindDataByID(cardID)?.DEF_CARD ?? string.Empty;
        }

        /// <summary>
        /// 取得全部卡片資料（唯讀來源，呼叫端請勿修改內容）
        /// </summary>
        public List<CardClass> GetAllCards()
        {
            // Returns the cached list itself, not a copy, and a new empty list before any load.
            return _allCards ?? new List<CardClass>();
        }
    }

    [Serializable]
    public class CardParse
    {
        public int ID;
        public CardClass Setting;
    }

    [Serializable]
    public class CardClass
    {
        public int CARD_ID;
        public int CHARACTER_ID;
        public string ATK_CARD;
        public string DEF_CARD;
        public string TIPS;
    }
}
