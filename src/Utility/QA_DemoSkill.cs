/*
 * QA panel that takes a character ID and a skill ID. DemoSkill asks LobbyCreate to clone the skill
 * demo and, in the completion callback, triggers SkillDemoEvent ShowCanvas with both IDs. The
 * panel hides and fires actionCloseDone immediately after the request, without waiting for the
 * callback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class QA_DemoSkill : MonoBehaviour
    {
        public CanvasGroup canvasGroup;

        public Action actionClose;
        public Action actionCloseDone;

        public InputField inputField_A;
        public InputField inputField_B;

        public void ShowCanvas()
        {
            canvasGroup.alpha = 1f;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
        }

        public void HideCanvas()
        {
            this.inputField_A.text = "";
            this.inputField_B.text = "";

            canvasGroup.alpha = 0f;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }

        public void Close()
        {
            actionClose?.Invoke();

            HideCanvas();
        }

        public void DemoSkill()
        {
            // If either field is empty, the method returns with the panel left open and no event
            // fired.
            if (inputField_A.text == "")
            {
                return;
            }

            if (inputField_B.text == "")
            {
                return;
            }

            var characterID = int.Parse(inputField_A.text);
            var skillID = int.Parse(inputField_B.text);

            // Both IDs are parsed before this call, so clearing the fields in HideCanvas below
            // does not change what the callback receives.
            LobbyCreate.Inst.CloneSkillDemo(() =>
            {
                SkillDemoEvent.Trigger(SkillDemoEventType.ShowCanvas, characterID, skillID);
            });

            HideCanvas();

            actionCloseDone?.Invoke();
        }
    }
}
