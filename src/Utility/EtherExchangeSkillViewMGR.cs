/*
 * Builds the skill tab of the exchange view: a horizontal strip of character cells and four panels
 * that list skill exchanges by skill rank for one selected character. SetData receives the
 * exchange entries, and SetCharacter fills the strip from the cached character list.
 * SetExchangeCharacterID filters the entries to one character, splits them by rank and hands each
 * list to its panel. characterID is shared state: ShowCanvas reuses it or falls back to the first
 * character, and UpdateData rebuilds with it while keeping the scroll position. SetCharacter must
 * have run before ShowCanvas when no character has been chosen yet.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Singleton;

namespace Utility
{
    
    public class EtherExchangeSkillViewMGR : MonoBehaviour
    {
        public CanvasGroup canvasGroup;
        public ScrollRect scrollRect;
        public EtherExchangeSkillGroup Group_Rank1;
        public EtherExchangeSkillGroup Group_Rank2;
        public EtherExchangeSkillGroup Group_Rank3;
        public EtherExchangeSkillGroup Group_Rank4;
        public RectTransform content;
        public ScrollRect etherCharacter_loopScrollRect;
        public EtherCharacterLoopScrollInitialize etherCharacter_LoopScrollInitialize;
        /// <summary>
        /// Exchange entries handed in by SetData; SetExchangeCharacterID filters this same list
        /// again on every call.
        /// </summary>
        List<GachaExchangeClass> exchangeList = new List<GachaExchangeClass>();
        /// <summary>
        /// Character list built by SetCharacter; its first entry is the fallback selection in
        /// ShowCanvas.
        /// </summary>
        List<EtherCharacterClass> Characters = new List<EtherCharacterClass>();
        /// <summary>
        /// Cells instantiated for the character strip, kept so ClearCharacterCells can destroy them
        /// before the next rebuild.
        /// </summary>
        private List<EtherCharacterCell> _characterCells = new List<EtherCharacterCell>();
        /// <summary>
        /// Currently selected character; 0 means none has been chosen yet, which makes ShowCanvas
        /// use Characters[0].
        /// </summary>
        private int characterID = 0;
        /// <summary>
        /// Resets the character strip to its left end and initialises the four rank panels, before
        /// any exchange data is set.
        /// </summary>
        public void InitializeUI()
        {
            etherCharacter_loopScrollRect.horizontalNormalizedPosition = 0;
            Group_Rank1.Init();
            Group_Rank2.Init();
            Group_Rank3.Init();
            Group_Rank4.Init();
        }
        /// <summary>
        /// Only CharacterID is copied from each cached character, and the strip is then rebuilt, so
        /// calling this again replaces every cell.
        /// </summary>
        public void SetCharacter()
        {
            Characters.Clear();
            foreach (var item in CacheData.Inst.CharacterListInfo.Characters )
            {
                EtherCharacterClass information = new EtherCharacterClass();
                information.CharacterID = item.CharacterID;
                Characters.Add(information);
            }

          

            SetEtherCharacterList(Characters);
        }
        public void SetData(List<GachaExchangeClass> exchangeList)
        {
            this.exchangeList = exchangeList;
        }
        public void ShowCanvas()
        {

            // With no prior selection this reads Characters[0], so Characters must hold at least
            // one entry; otherwise the last chosen character is shown again.
            int CharacterID = characterID > 0 ? characterID : Characters[0].CharacterID;
            SetExchangeCharacterID(CharacterID);

            canvasGroup.alpha = 1;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
        }

        public void HideCanvas()
        {
            canvasGroup.alpha = 0;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }
        /// <summary>
        /// Stores the selection, scrolls the list to the top and rebuilds all four panels from
        /// exchangeList. Each entry's item TARGET_ID is read as skill-character: for example
        /// "1203-5" gives skillID 1203 and character 5, and the entry is kept only when 5 equals
        /// characterID. Entries whose item is missing, whose TARGET_ID has no dash, whose skill is
        /// not in SkillTable or whose rank is outside 1 to 4 are dropped. A non-numeric part makes
        /// int.Parse throw.
        /// </summary>
        public void SetExchangeCharacterID(int characterID)
        {
            this.characterID = characterID;
            scrollRect.verticalNormalizedPosition = 1f;
            List<ExchangeSkillGroup> group_Rank1 = new List<ExchangeSkillGroup>();
            List<ExchangeSkillGroup> group_Rank2 = new List<ExchangeSkillGroup>();
            List<ExchangeSkillGroup> group_Rank3 = new List<ExchangeSkillGroup>();
            List<ExchangeSkillGroup> group_Rank4 = new List<ExchangeSkillGroup>();



            foreach (var item in exchangeList)
            {
                ItemClass itemClass = ItemTable.Inst.FindDataByName(item.ITEM_NAME);
                if (itemClass == null) { continue; }
                if (itemClass.TARGET_ID.Contains("-") == false) { continue; }

                string[] targetIdParts = itemClass.TARGET_ID.Split("-");
                int skillID = int.Parse(targetIdParts[0]);
                int SkillOfCharacter = int.Parse(targetIdParts[1]);
                if (characterID != SkillOfCharacter) { continue; }

                ExchangeSkillGroup group = new ExchangeSkillGroup();
                SkillClass skillClass = SkillTable.Inst.FindDataByID(skillID);
                group.GachaExchangeClass = item;
                group.SkillClass = skillClass;
                group.CharacterID = characterID;
                // The player's exchange record is attached only when the cache holds a list; an
                // entry with no matching ExchangeID gets null.
                if (CacheData.Inst.SkilletherExchangelistnfo != null)
                {
                    group.SkilletherExchange = CacheData.Inst.SkilletherExchangelistnfo.List.Find(x => x.ExchangeID == item.EXCHANGE_ID);
                }
                if (skillClass == null) { continue; }
                switch (skillClass.SKILL_RANK)
                {
                    case 1:
                        group_Rank1.Add(group);
                        break;
                    case 2:
                        group_Rank2.Add(group);
                        break;
                    case 3:
                        group_Rank3.Add(group);
                        break;
                    case 4:
                        group_Rank4.Add(group);
                        break;
                }
            }
            Group_Rank1.SetData(group_Rank1);
            Group_Rank2.SetData(group_Rank2);
            Group_Rank3.SetData(group_Rank3);
            Group_Rank4.SetData(group_Rank4);
            // The content is laid out at once so its size matches the new panel contents in this
            // frame.
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        }
        /// <summary>
        /// Rebuilds the current character's panels but restores the scroll position that
        /// SetExchangeCharacterID resets to the top, so a refresh does not jump the list.
        /// </summary>
        public void UpdateData()
        {
            float savedPosition = scrollRect.verticalNormalizedPosition;
            SetExchangeCharacterID(characterID);
            scrollRect.verticalNormalizedPosition = savedPosition;
        }



        /// <summary>
        /// 設定角色
        /// </summary>
        private void SetEtherCharacterList(List<EtherCharacterClass> lists)
        {
            // Each character gets a fresh instance of the loop scroll's prefab under the strip's
            // content; cells are not pooled, so the previous set is destroyed first.
            ClearCharacterCells();
            for (int i = 0; i < lists.Count; i++)
            {

                GameObject go = Instantiate(etherCharacter_LoopScrollInitialize.Prefab, etherCharacter_loopScrollRect.content);
                EtherCharacterCell cell = go.GetComponent<EtherCharacterCell>();
                cell.ApplyScrollFade(etherCharacter_loopScrollRect);
                cell.Initialize();
                cell.ConfigureCell(lists[i], i);
                _characterCells.Add(cell);

            }
            // The new content is laid out immediately so the reset to the left end applies to its
            // new width.
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(etherCharacter_loopScrollRect.content.GetComponent<RectTransform>());
            etherCharacter_loopScrollRect.horizontalNormalizedPosition = 0;
        }

        private void ClearCharacterCells()
        {
            foreach (EtherCharacterCell cell in _characterCells)
            {
                // Unity reports destroyed objects as null, so cells already removed elsewhere are
                // skipped.
                if (cell != null)
                {
                    Object.Destroy(cell.gameObject);
                }
            }

            _characterCells.Clear();
        }

    }
}
