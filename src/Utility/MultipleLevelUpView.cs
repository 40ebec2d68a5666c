/*
 * Finds the level text and the confirm and cancel buttons by child name. SetData works out how far
 * the skill can climb by walking consecutive SkillClass levels and subtracting the
 * SkillUpLevelTable cost of each step from the currency. Confirm raises OnBlockUpLevelVisible,
 * sends one level-up request for the skill and hides the view, while cancel only hides it.
 * InitializeUI has to run before SetData, or the text and buttons are not wired.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// Confirmation of "level up all": shows the level the skill reaches with the currency held
    /// (each step costs its SkillUpLevelTable currency) and, on confirm, asks the server to level
    /// up as far as it goes.
    /// </summary>
    public class MultipleLevelUpView : MonoBehaviour
    {
        private const string TXT_LEVEL = "txt_Level";
        private const string BTN_CONFIRM = "btn_Confirm";
        private const string BTN_CANCEL = "btn_Cancel";

        /// <summary>Raised when the request is sent, so the caller blocks further level-ups.</summary>
        public event Action OnBlockUpLevelVisible;

        private Text _txtLevel;
        private int _characterID;
        private int _skillID;

        public void InitializeUI()
        {
            var level = transform.Find(TXT_LEVEL);
            // If the child is missing, _txtLevel stays null and SetData skips the text update.
            _txtLevel = level != null ? level.GetOrAddComponent<Text>() : null;
            var confirm = transform.Find(BTN_CONFIRM);
            if (confirm != null) confirm.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnConfirm;
            var cancel = transform.Find(BTN_CANCEL);
            if (cancel != null) cancel.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = Reset;
            // The view starts hidden, and only SetData shows it.
            gameObject.SetActive(false);
        }

        public UniTask SetData(List<SkillClass> skillClasses, int characterID, int skillID, int level, long currency, bool isUsing)
        {
            _characterID = characterID;
            _skillID = skillID;
            // Example: at level 3 with 500 currency, where the step from 3 to 4 costs 200 and the
            // step from 4 to 5 costs 400, the walk reaches 4 with 300 left and shows Lv 3 → Lv 4.
            int target = ReachableLevel(skillClasses, level, currency);
            if (_txtLevel != null) _txtLevel.text = $"Lv {level} → Lv {target}";
            gameObject.SetActive(true);
            return UniTask.CompletedTask;
        }

        public void Reset()
        {
            gameObject.SetActive(false);
        }

        private void OnConfirm()
        {
            OnBlockUpLevelVisible?.Invoke();
            // The request holds the stored character and skill IDs; the target level shown in the
            // text is not part of it.
            var item = new CharacterSkillLevelUpItem { SkillID = _skillID, Crystal = 0 };
            Singleton<ClientSend>.Inst.CharacterSkillLevelUp(_characterID, new List<CharacterSkillLevelUpItem> { item }, true, "");
            Reset();
        }

        private static int ReachableLevel(List<SkillClass> skillClasses, int level, long currency)
        {
            // With a null list, the level stays as given.
            if (skillClasses == null) return level;
            int reached = level;
            while (true)
            {
                var now = skillClasses.Find(sc => sc.SKILL_LEVEL == reached);
                var next = skillClasses.Find(sc => sc.SKILL_LEVEL == reached + 1);
                // The walk stops at the first gap in skillClasses, whether the current level or
                // the next one is missing.
                if (now == null || next == null) break;
                var up = Singleton<SkillUpLevelTable>.Inst.FindDataByID(now.RARITY, now.SKILL_RANK, now.SKILL_LEVEL);
                // The cost is looked up by the current level's rarity, rank and level. A missing
                // row, or a cost above the remaining currency, ends the walk, but a cost equal to
                // the remaining currency is still paid.
                if (up == null || up.SKILL_CURRENCY > currency) break;
                currency -= up.SKILL_CURRENCY;
                reached++;
            }
            return reached;
        }
    }
}
