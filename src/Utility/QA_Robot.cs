/*
 * Runs a Robot shortcut that either starts a ranked match against a robot or opens the
 * fight-character screen. In qualifying mode (card game type 5), it opens the match UI and, in
 * that callback, sets the robot and navigates to the match. Otherwise it checks the saved fight
 * character and its active skill list. A missing character or a null skill list shows a dialog
 * that can lead to the character editor, and fewer than 8 non-zero skills shows a fade tip. Only
 * when both checks pass does it open the fight-character screen.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>QA 的 Robot 捷徑：排位對戰模式下設定機器人並進入對戰，否則檢查出戰角色與技能後開啟出戰角色界面。</summary>
    public class QA_Robot : MonoBehaviour
    {
        // ==================== 常數 ====================
        /// <summary>多語系 key：技能不足</summary>
        private const string LOC_KEY_SKILL_NOT_ENOUGH = "4";
        /// <summary>多語系 key「前往設定」</summary>
        private const string LOC_KEY_GO_TO_SETTING = "531";
        /// <summary>多語系 key「確認」</summary>
        private const string LOC_KEY_CONFIRM = "14";
        /// <summary>最少技能卡張數</summary>
        private const int MIN_SKILL_COUNT = 8;
        /// <summary>排位對戰的卡組類型</summary>
        private const int QUALIFYING_FIGHT_GAME_TYPE = 5;
        private const string MSG_NO_CHARACTER_SET = "未設定出戰角色";
        private const string MSG_NO_SKILL_SET = "未設定出戰技能";
        // =========================================

        public Action actionCloseAll;

        /// <summary>Robot 鈕 OnClick：結尾關閉全部 Canvas。</summary>
        public void EnterGame()
        {
            // actionCloseAll runs as soon as OnSetRobot returns, before any async match callback
            // or dialog result arrives.
            OnSetRobot();
            actionCloseAll?.Invoke();
        }

        /// <summary>依卡組類型進排位對戰（設定機器人）或開啟出戰角色界面（未設定則彈窗）。</summary>
        private void OnSetRobot()
        {
            if (Singleton<CacheData>.Inst.GetCardGameType() == QUALIFYING_FIGHT_GAME_TYPE)
            {
                WaitingEvent.Trigger(WaitingEventType.StartWaiting);
                Singleton<UICreationService>.Inst.OpenQualifyingFightMatch(() =>
                {
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                    GroupMatchEvent.Trigger(GroupMatchEventType.SetRobot);
                    LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.QualifyingFightMatch);
                });
            }
            else
            {
                int characterId = 0;
                List<int> skillList = new List<int>();
                // The character is read only when a user remark exists; otherwise characterId
                // stays 0 and the no-character dialog follows.
                if (Singleton<UserEditorHandler>.Inst.GetUserRemark() != null)
                {
                    characterId = Singleton<UserEditorHandler>.Inst.FightCharacterID;
                    // Skills are looked up only when remark data exists at all.
                    if (Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData().Count > 0)
                    {
                        var remark = Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData(characterId);
                        if (remark != null)
                        {
                            foreach (var skillData in remark.SkillDatas)
                            {
                                // The first skill set marked isUsing is taken. If none is marked,
                                // skillList stays the empty list, not null, and the count check
                                // below fails with 0 < 8.
                                if (skillData.isUsing)
                                {
                                    skillList = skillData.SkillList;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (characterId == 0)
                {
                    ShowNoSetting(MSG_NO_CHARACTER_SET).Forget();
                    return;
                }

                // This is reached only when the active skill set's SkillList itself is null.
                if (skillList == null)
                {
                    ShowNoSetting(MSG_NO_SKILL_SET).Forget();
                    return;
                }

                int  skillCount = 0;
                foreach (var skill in skillList)
                {
                    // Zero entries count as empty slots. For example, a list of 8 entries with one
                    // 0 gives 7, which is below the minimum.
                    if (skill != 0) skillCount += 1;
                }

                if (skillCount < MIN_SKILL_COUNT)
                {
                    TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_SKILL_NOT_ENOUGH));
                    return;
                }

                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OpenFightMatchCharacter);
            }
        }

        /// <summary>彈窗提示未設定；結果為 Cancel 時切到角色編輯界面。</summary>
        private async UniTaskVoid ShowNoSetting(string content)
        {
            string buttonT = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_GO_TO_SETTING);
            string buttonF = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_CONFIRM);
            var res = await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowSubmitWindowResult("", content, buttonT, buttonF);
            // Only a Cancel result leads on to the character editor; any other result just closes
            // the dialog.
            if (res == MessageBox.BoxResult.Cancel)
            {
                //前往設定
                OnClickFightingSet();
            }
        }

        /// <summary>切到角色編輯界面。</summary>
        private void OnClickFightingSet()
        {
            // Does nothing when the Character target is already open. Otherwise the character list
            // and skin info are sent before the GoTo navigation.
            if (Singleton<CacheData>.Inst.NowLobbyTarget != LobbyTarget.Character)
            {
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetCharacterList, 0, 0,
                    Singleton<CacheData>.Inst.CharacterListInfo);
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetSkinListInfo, 0, 0, null,
                    null, Singleton<CacheData>.Inst.SkinListInfo);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Character);
            }
        }
    }
}
