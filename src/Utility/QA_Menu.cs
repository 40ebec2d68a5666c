/*
 * Shows or hides a menu of QA entries and reports each button press by invoking action with a
 * fixed QAType key. The menu runs no QA logic itself, and a press does nothing while no listener
 * is assigned.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class QA_Menu : MonoBehaviour
    {
        public CanvasGroup canvasGroup;
        /// <summary>
        /// Receives the QAType key of the clicked entry; the listener decides what to open.
        /// </summary>
        public Action<string> action;

        /// <summary>
        /// Visibility, raycast blocking and interactivity switch together, so a hidden menu neither
        /// shows nor takes clicks.
        /// </summary>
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
        public void Click1()// 新手
        {
            action?.Invoke(QAType.NewTeac);
        }
        public void Click2()//獲得角色
        {
            action?.Invoke(QAType.GetCharacter);
        }
        public void Click3()//排位積分
        {
            action?.Invoke(QAType.RankScore);
        }
        public void Click4()//主線、支線
        {
            action?.Invoke(QAType.MainLine);
        }
        public void Click5()//角色對話
        {
            action?.Invoke(QAType.CharacterTalk);
        }
        public void Click6()//角色技能升級
        {
            action?.Invoke(QAType.CharacterSkillLevelUp);
        }
        public void Click7()//技能展示
        {
            action?.Invoke(QAType.DemoSkill);
        }
        public void Click8()
        {
            action?.Invoke(QAType.AppleSandbox);
        }
        public void Click9()
        {
            action?.Invoke(QAType.PenddingOrder);
        }
        public void Click10()
        {
            action?.Invoke(QAType.Robot);
        }
    }
}
