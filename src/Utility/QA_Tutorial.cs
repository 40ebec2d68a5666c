/*
 * Drives a test panel that shows or hides itself through a CanvasGroup and offers three shortcuts
 * into tutorial states. Each shortcut starts a waiting state and then runs a nested chain of Clone
 * callbacks. When CheckGameCreate succeeds, it ends the wait, runs actionCloseAll and sets the
 * tutorial fields. It then starts either a fight transition or the nickname transition. The
 * failure callback of CheckGameCreate does nothing.
 */
using System;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class QA_Tutorial : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned before ShowCanvas, HideCanvas or Close runs.
        /// </summary>
        public CanvasGroup canvasGroup;
        public Action actionClose;
        public Action actionCloseAll;

        /// <summary>
        /// Changes alpha, raycast blocking and interactivity together, so a hidden panel neither
        /// shows nor takes clicks.
        /// </summary>
        public void ShowCanvas()
        {
            canvasGroup.alpha = 1f;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
        }

        public void HideCanvas()
        {
            canvasGroup.alpha = 0f;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }

        /// <summary>
        /// Invokes the callback before hiding, so the callback still sees the panel visible.
        /// </summary>
        public void Close()
        {
            actionClose?.Invoke();
            HideCanvas();
        }

        /// <summary>
        /// Clones tutorial step 0, step 2 and the nickname step in that order before the creation
        /// check. It then sets step 0 and status PART_2_STAGE_FIRST, and finally opens the fight
        /// match, the loading screen and the transition.
        /// </summary>
        public void ClickStep0()
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            
            GameCreate.Inst.CloneTutorialStep0(() =>
            {
                GameCreate.Inst.CloneTutorialStep2(() =>
                {
                    GameCreate.Inst.CloneNickNameStep(() =>
                    {
                        UICreationService.Inst.CheckGameCreate(() =>
                        {
                            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                            
                            TutorialData.Inst.IsTutorial = true;
                            actionCloseAll?.Invoke();
                            // The step and status are written after actionCloseAll has run.
                            TutorialData.Inst.TutorialStep = 0;
                            CacheData.Inst.SetTutorialStatus((int)TutorialStatus.PART_2_STAGE_FIRST);

                            BaseCreate.Inst.CloneFightMatchCharacter(() =>
                            {
                                BaseCreate.Inst.CloneFightLoading(() =>
                                {
                                    FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.PlayTransition, 0);
                                });
                            });
                        }, _ => { });
                    });
                });
            });
        }
        
        /// <summary>
        /// Works the same as ClickStep0 but skips the step 0 clone, and it sets step 2 with status
        /// PART_2_STAGE_SECOND_1.
        /// </summary>
        public void ClickStep1()
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            
            GameCreate.Inst.CloneTutorialStep2(() =>
            {
                GameCreate.Inst.CloneNickNameStep(() =>
                {
                    UICreationService.Inst.CheckGameCreate(() =>
                    {
                        WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                        
                        TutorialData.Inst.IsTutorial = true;
                        actionCloseAll?.Invoke();
                        TutorialData.Inst.TutorialStep = 2;
                        CacheData.Inst.SetTutorialStatus((int)TutorialStatus.PART_2_STAGE_SECOND_1);
                        
                        BaseCreate.Inst.CloneFightMatchCharacter(() =>
                        {
                            BaseCreate.Inst.CloneFightLoading(() =>
                            {
                                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.PlayTransition, 0);
                            });
                        });
                    }, _ => { });
                });
            });
        }
        
        /// <summary>
        /// Clones only the nickname step. It sets step 99 and the test-tool nickname flags, then
        /// finishes loading and starts the nickname tutorial instead of a fight.
        /// </summary>
        public void ClickNickName()
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            
            GameCreate.Inst.CloneNickNameStep(() =>
            {
                UICreationService.Inst.CheckGameCreate(() =>
                {
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                    
                    TutorialData.Inst.IsTutorial = true;
                    actionCloseAll?.Invoke();
                    TutorialData.Inst.TutorialStep = 99;
                    CacheData.Inst.IsTestToolNickname = true;
                    CacheData.Inst.TutorialPart2Status = 99;
                    CacheData.Inst.GoGameNormal = true;
                    CavLoadingEvent.Trigger(CavLoadingEventType.LoadingFinish);
                    TutorialLoadingController.ShowNicknameTransition();
                    TutorialPart2Event.Trigger(TutorialPart2Type.StartTutorialNickname);
                }, _ => { });
            });
        }
    }
}
