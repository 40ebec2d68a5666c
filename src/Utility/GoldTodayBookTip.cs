/*
 * Shows a popup describing one character skill: its name, rarity, level, description,
 * skill-currency progress and icon. SetSkillInfo reads the owned level and currency count from
 * cached data, picks the table row for that level, fills the texts through SetInfo and then shows
 * the view. The view is shown and hidden through the CanvasGroup, and a close-hint flash restarts
 * on show and stops on hide. Initialize must run first to wire the background button, subscribe to
 * StoreEvent and attach the flash.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Lobby;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Localization;
using Utility.Singleton;
using Button = UnityEngine.UI.Button;
using Random = UnityEngine.Random;
using Text = UnityEngine.UI.Text;

namespace Utility
{
    public class GoldTodayBookTip : MonoBehaviour, IDestroyable, IEventListener<StoreEvent>
    {
        public CanvasGroup canvasGroup;
        public Button btn_Black;
        public Image img_Icon;
        public Text txt_CharacterName, txt_SkillName, txt_Rarity, txt_Tip, txt_SkillCurrencyCount, txt_Level;
        public Image img_Amount;
        /// <summary>
        /// Set by SetSkillInfo before SetInfo runs, because SetInfo reads the level through it.
        /// </summary>
        int characterID;

        // txt_CloseTip 的關閉提示閃爍
        private CloseHintFlash _closeHintFlash;

        public void OnEventTrigger(StoreEvent events)
        {
            // No store event type is handled; the subscription has no effect on the view.
            switch (events.Type)
            {
                default:
                    break;
            }
        }

        public void Initialize()
        {
            btn_Black.onClick.AddListener(OnClose);

            EventMGR.Subscribe(this);

            _closeHintFlash = CloseHintFlash.Attach(transform.Find("txt_CloseTip"));

            // 初始為隱藏時先停止提示閃爍
            if (canvasGroup != null && canvasGroup.alpha <= 0f) _closeHintFlash?.Stop();
        }

        //銷毀Event
        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe(this);
        }

        public void ShowView()
        {
            // Raycasts and interaction are switched along with alpha, so a hidden popup does not
            // catch clicks.
            canvasGroup.alpha = 1f;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;

            // 重新播放關閉提示
            _closeHintFlash?.Restart();
        }

        public void HideView()
        {
            canvasGroup.alpha = 0f;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;

            _closeHintFlash?.Stop();
        }

        public void SetSkillInfo(int characterID, int skillID)
        {
            this.characterID = characterID;
            // If the character has no matching skill, level 0 and count 0 are used, and the level
            // text keeps whatever it showed before.
            int currentLevel = 0;
            long count = 0;
            SkillsObj skillDatas = CacheData.Inst.GetSkillObj(characterID);
            if (skillDatas != null)
            {
                foreach (SkillsInfo skill in skillDatas.Datas)
                {
                    if (skill.ID == skillID)
                    {
                        currentLevel = skill.Level;
                        // The currency item is keyed by the skill id and the character id joined
                        // with a dash, so skill 12 of character 3 reads "12-3".
                        count = ItemTool.Inst.GetItem("SkillCurrency", string.Format("{0}-{1}", skillID, characterID));
                        txt_Level.text = string.Format("{0}級", currentLevel);
                    }
                }
            }

            List<SkillClass> datas = SkillTable.Inst.FindDataByIDs(skillID);
            if (datas != null)
            {
                foreach (SkillClass skillClass in datas)
                {
                    // Only the row whose level equals the owned level is used. If none matches,
                    // the skill texts and the bar keep their previous content.
                    if (skillClass.SKILL_LEVEL == currentLevel)
                    {
                        SetInfo(skillClass);
                        SkillUpLevelData ssData = SkillUpLevelTable.Inst.FindDataByID(skillClass.RARITY,
                            skillClass.SKILL_RANK, skillClass.SKILL_LEVEL);
                        // Shows count over requirement, and the bar fills by their ratio: 30 of
                        // 120 gives 0.25. A requirement of zero shows a full bar.
                        txt_SkillCurrencyCount.text = string.Format("{0}/{1}", count, ssData.SKILL_CURRENCY);
                        if (ssData.SKILL_CURRENCY != 0)
                        {
                            img_Amount.fillAmount = (float)count / ssData.SKILL_CURRENCY;
                        }
                        else
                        {
                            img_Amount.fillAmount = 1;
                        }
                        break;
                    }
                }

                // The icon arrives through a callback whenever the skill table returned rows.
                SkillTextureCacheData.Inst.LoadSkillLeftSprite(characterID, skillID, sprite =>
                {
                    img_Icon.sprite = sprite;
                });
            }

            // The character name id is turned into a string key for localization.
            int characterNameId = CharacterTable.Inst.FindDataByID(characterID).CHARACTERS_NAME_ID;
            txt_CharacterName.text = LocalizationMGR.Inst.GetLocalizedString(string.Format("{0}", characterNameId));
            ShowView();
        }

        void OnClose()
        {
            HideView();
        }


        void SetInfo(SkillClass skillClass)
        {
            int skillID = skillClass.SKILL_ID;
            // The level is read again from the cache by skill id instead of being passed in from
            // SetSkillInfo.
            int currentLevel = CacheData.Inst.GetSkillObj(characterID).Datas
                .Find(x => x.ID == skillID).Level;
            string skill_tip = SkillTipTable.Inst.FindLongTip(skillID, currentLevel);

            txt_SkillName.text = SkillTipTable.Inst.FindName(skillID, currentLevel) ?? "";
            string skillRarity = skillClass.RARITY switch
            {
                "R" => LocalizationMGR.Inst.GetLocalizedString("105"),
                "SR" => LocalizationMGR.Inst.GetLocalizedString("106"),
                "SSR" => LocalizationMGR.Inst.GetLocalizedString("107"),
                _ => ""
            };
            txt_Rarity.text = string.Format("{0}  {1}階  {2}級", skillRarity, skillClass.RARITY, skillClass.SKILL_LEVEL);
            // Cast time and flight duration are divided by 1000 before being placed into the
            // localized template along with the long tip.
            txt_Tip.text = LocalizationMGR.Inst.GetLocalizedStringFormat("7224", skillClass.CAST_TIME / 1000,
                skillClass.FLIGHT_DURATION / 1000, skill_tip);
        }
    }
}
