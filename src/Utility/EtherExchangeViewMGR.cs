/*
 * Loads the exchange table, sorts the workshop's entries into skill, item and gold lists, and
 * feeds them to three child views that share one tabbed panel. InitializeUI initialises the
 * children first, then keeps only entries whose CATEGORY matches a fixed category string and
 * classifies each by the ITEM_TYPE of its item, or of its prize items when the entry names no
 * item. SwitchTag shows one child and hides the other two, and each Reload method asks one child
 * to refresh. Character selection goes to the skill view and the guide lookup to the gold view.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Singleton;

namespace Utility
{
    public class EtherExchangeViewMGR : MonoBehaviour
    {
        public CanvasGroup canvasGroup;
        public EtherExchangeSkillViewMGR etherExchangeSkillViewMGR;
        public EtherExchangeItemViewMGR etherExchangeItemViewMGR;
        public EtherExchangeGoldViewMGR etherExchangeGoldViewMGR;
        List<GachaExchangeClass> gachaExchangeClasses = new List<GachaExchangeClass>();
        List<GachaExchangeClass> exchangeSkill = new List<GachaExchangeClass>();
        List<GachaExchangeClass> exchangeItem = new List<GachaExchangeClass>();
        List<GachaExchangeClass> exchangeGold = new List<GachaExchangeClass>();

        public void InitializeUI()
        {
            etherExchangeSkillViewMGR.InitializeUI();
            etherExchangeItemViewMGR.InitializeUI();
            etherExchangeGoldViewMGR.InitializeUI();

            gachaExchangeClasses = GachaExchangeTable.Inst.GetAllData();

            foreach (var item in gachaExchangeClasses)
            {
                if (item.CATEGORY != "乙太工坊") { continue; }



                // An entry with no ITEM_NAME but a prize is classified through every item in its
                // prize setting, so one whose prize mixes types lands in several lists, and one
                // with several items of the same type is added once per item.
                if (item.ITEM_NAME == "" && item.PRIZE_ID != 0)
                {
                    PrizeInfo prizeInfo = PrizeTable.Inst.FindDataByID(item.PRIZE_ID);
                    // A prize ID with no record drops the whole entry.
                    if (prizeInfo == null) { continue; }

                    foreach (var prize in prizeInfo.PRIZE_SETTING)
                    {
                        ItemClass prizeItemClass = ItemTable.Inst.FindDataByName(prize.ITEM_NAME);
                        if (prizeItemClass == null) { continue; }
                        string item_TYPE = prizeItemClass.ITEM_TYPE;
                        // Types other than the four listed leave the entry out of every list; the
                        // last two types share the item list.
                        switch (item_TYPE)
                        {
                            case "貨幣":
                                exchangeGold.Add(item);
                                break;
                            case "技能":
                                exchangeSkill.Add(item);
                                break;
                            case "消耗品":
                            case "其他":
                                exchangeItem.Add(item);
                                break;
                        }
                    }

                }
                else
                {
                    // Otherwise the entry is classified by its own item; a name not found in
                    // ItemTable drops the entry.
                    ItemClass itemClass = ItemTable.Inst.FindDataByName(item.ITEM_NAME);
                    if (itemClass == null) { continue; }

                    string item_TYPE = itemClass.ITEM_TYPE;
                    switch (item_TYPE)
                    {
                        case "貨幣":
                            exchangeGold.Add(item);
                            break;
                        case "技能":
                            exchangeSkill.Add(item);
                            break;
                        case "消耗品":
                        case "其他":
                            exchangeItem.Add(item);
                            break;
                    }
                }
            }

            // Lists are handed over only after every entry is sorted, and the child views were
            // initialised above, before this data arrives.
            etherExchangeSkillViewMGR.SetData(exchangeSkill);
            etherExchangeItemViewMGR.SetData(exchangeItem);
            etherExchangeGoldViewMGR.SetData(exchangeGold);
        }
        /// <summary>
        /// Only the skill view depends on a character, so the selection is forwarded there alone.
        /// </summary>
        public void SetExchangeCharacterID(int characterID)
        {
            etherExchangeSkillViewMGR.SetExchangeCharacterID(characterID);
        }

        /// <summary>
        /// 引導教學：清除對話後應自動選中並進入頁面的那一筆乙太等價交換。
        /// 回傳要選中的兌換項目。
        /// </summary>
        public EtherExchangeGoldClass FindGuideGoldExchange()
        {
            return etherExchangeGoldViewMGR.BuildGuideTarget();
        }

        public void SetCharacter()
        {
            etherExchangeSkillViewMGR.SetCharacter();
        }

        public void ShowCanvas()
        {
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
        /// Index 0 shows the skill view, 1 the item view and 2 the gold view; any other index only
        /// plays the sound. Showing the skill view also rebuilds its panels for the selected
        /// character.
        /// </summary>
        public void SwitchTag(int index)
        {
            SoundEvent.Trigger(SoundEventType.PLAY_SFX, SceneType.Lobby, SoundStateType.Lobby_EtherWorkshop, "select_button"); //播放音效

            switch (index)
            {
                case 0:
                    etherExchangeSkillViewMGR.ShowCanvas();
                    etherExchangeItemViewMGR.HideCanvas();
                    etherExchangeGoldViewMGR.HideCanvas();
                    break;
                case 1:
                    etherExchangeSkillViewMGR.HideCanvas();
                    etherExchangeItemViewMGR.ShowCanvas();
                    etherExchangeGoldViewMGR.HideCanvas();
                    break;
                case 2:
                    etherExchangeSkillViewMGR.HideCanvas();
                    etherExchangeItemViewMGR.HideCanvas();
                    etherExchangeGoldViewMGR.ShowCanvas();
                    break;
            }
        }

        /// <summary>
        /// Each Reload refreshes a single child, so the caller picks the one whose exchanges
        /// changed.
        /// </summary>
        public void ReloadExchangeSkill()
        {
            etherExchangeSkillViewMGR.UpdateData();
        }

        public void ReloadExchangeItem()
        {
            etherExchangeItemViewMGR.UpdateData();
        }

        public void ReloadExchangeGold()
        {
            etherExchangeGoldViewMGR.UpdateData();
        }

    }
}
