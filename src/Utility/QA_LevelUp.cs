/*
 * QA panel whose LevelUp sends one skill level-up request per cached character. For each character
 * it gathers every matching skill from CacheData's skill list with Crystal set to 0, and calls
 * ClientSend.CharacterSkillLevelUp tagged "QA". It then hides, which clears the input field, and
 * fires actionCloseDone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class QA_LevelUp : MonoBehaviour
    {
        public CanvasGroup canvasGroup;

        public Action actionClose;
        public Action actionCloseDone;

        public InputField inputField_A;

        public void ShowCanvas()
        {
            canvasGroup.alpha = 1f;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
        }

        public void HideCanvas()
        {
            this.inputField_A.text = "";

            canvasGroup.alpha = 0f;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }

        public void Close()
        {
            actionClose?.Invoke();

            HideCanvas();
        }

        public void LevelUp()
        {
            List<int> characters = new List<int>();

            // Character IDs are copied into a local list before any request is sent.
            var characterListInfo = CacheData.Inst.CharacterListInfo.Characters;
            foreach (var node in characterListInfo)
            {
                characters.Add(node.CharacterID);
            }

            foreach (var node in characters)
            {
                var characterID = node;

                List<CharacterSkillLevelUpItem> skillLevelUpItems = new List<CharacterSkillLevelUpItem>();
                var dataSkills = CacheData.Inst.SkillListInfo.Skills;
                // The full skill list is scanned once per character. A character with no matching
                // entries still gets a request, with an empty item list.
                foreach (var characterSkills in dataSkills)
                {
                    if (characterSkills.CharacterID == characterID)
                    {
                        foreach (var skillData in characterSkills.Datas)
                        {
                            var levelUpItem = new CharacterSkillLevelUpItem();
                            levelUpItem.SkillID = skillData.ID;
                            // Every item sets Crystal to 0.
                            levelUpItem.Crystal = 0;

                            skillLevelUpItems.Add(levelUpItem);
                        }
                    }
                }

                ClientSend.Inst.CharacterSkillLevelUp(characterID, skillLevelUpItems, true, "QA");
            }

            HideCanvas();

            actionCloseDone?.Invoke();
        }
    }
}
