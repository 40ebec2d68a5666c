/*
 * Builds groups of UI canvases by chaining asynchronous clone and load calls on LobbyCreate,
 * GameCreate, BaseCreate and LoadScriptableObject. Each step is an action that receives a
 * continuation. A step must invoke that continuation for the chain to continue; otherwise later
 * steps and the final callback never run. Store and gacha openings load both canvas sets, in
 * opposite orders, before entering the mall room. The battle setup reports progress step by step,
 * records its step count and marks GameCreate as finished. Get-character openings fire
 * GetCharacterEvent once the canvas is cloned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Cysharp.Threading.Tasks;


namespace Utility
{
    public class UICreationService : Singleton.Singleton<UICreationService>
    {
        /// <summary>
        /// Holds the step count of the latest CheckGameCreate run, including the optional
        /// skill-test and battle-plot steps. It is set before the first step starts.
        /// </summary>
        public int GameCreateTotalSteps { get; private set; }

        /// <summary>
        /// Store canvases load first, then gacha canvases. After both, the order is: callback, then
        /// the optional store-target event, then mall entry. Passing sendMessage as false skips
        /// MallRoom.Enter.
        /// </summary>
        public void OpenStore(StoreTarget storeTarget = StoreTarget.None, System.Action callback = null, bool sendMessage = true)
        {
            CloneStoreCanvases(() =>
            {
                // callback will be invoked when the last scene, Gacha, finishes loading
                CloneGachaCanvases(() =>
                {
                    callback?.Invoke();

                    if (storeTarget != StoreTarget.None)
                    {
                        // This event fires only after callback has returned.
                        LobbyEvent.Trigger(LobbyEventType.OpenStore, LobbyTarget.None, storeTarget, null);
                    }
                    
                    if (sendMessage)
                    {
                        MallRoom.Enter(MallTab.Store);
                    }
                });
            });
        }

        /// <summary>
        /// The load order is the reverse of OpenStore. The Library tab is entered before the
        /// callback runs, whereas OpenStore runs its callback first.
        /// </summary>
        public void OpenGacha(System.Action callback = null)
        {
            CloneGachaCanvases(() =>
            {
                // callback will be invoked when the last scene, Store, finishes loading
                CloneStoreCanvases(() =>
                {
                    MallRoom.Enter(MallTab.Library);
                    callback?.Invoke();
                });
            });
        }

        public void CloneStoreCanvases(System.Action done)
        {
            // Each lambda passes the continuation it receives on to the clone call, and RunSteps
            // supplies that continuation.
            var steps = new List<System.Action<System.Action>>
            {
                next => Singleton.Singleton<LobbyCreate>.Inst.CloneStore(next),
                next => Singleton.Singleton<LobbyCreate>.Inst.CloneStoreMessageBox(next),
            };
            RunSteps(steps, done);
        }

        public void CloneGachaCanvases(System.Action done)
        {
            var steps = new List<System.Action<System.Action>>
            {
                next => Singleton.Singleton<LobbyCreate>.Inst.CloneGacha(next),
                next => Singleton.Singleton<LobbyCreate>.Inst.CloneGachaAnimation(next),
                next => Singleton.Singleton<LobbyCreate>.Inst.CloneGachaResult(next),
            };
            RunSteps(steps, done);
        }

        /// <summary>
        /// Load sub-steps sequentially, then call done.
        /// each step's callback call next.
        /// </summary>
        private static void RunSteps(List<System.Action<System.Action>> steps, System.Action done)
        {
            // The local function Next captures index, so the whole chain shares it. Example with
            // two steps: step 0 runs (index 1), its completion runs step 1 (index 2), and that
            // completion finds 2 >= 2 and calls done.
            int index = 0;
            void Next()
            {
                if (index >= steps.Count)
                {
                    done?.Invoke();
                    return;
                }
                // The index is advanced before invoking, so a step that completes synchronously
                // re-enters Next with the following index. A null entry invokes nothing, so no
                // continuation follows and done is not called.
                steps[index++]?.Invoke(Next);
            }
            Next();
        }

        public void OpenCharacter(System.Action callback = null, System.Action<float> progressCallback = null)
        {
            var steps = new List<System.Action<System.Action>>
            {
                next => Singleton.Singleton<LoadScriptableObject>.Inst.LoadRankAtlas(next),
                next => Singleton.Singleton<LoadScriptableObject>.Inst.LoadScoreAtlas(next),
                next => Singleton.Singleton<LobbyCreate>.Inst.CloneCharacteListUI(next),
                next => Singleton.Singleton<LobbyCreate>.Inst.CloneSkin(next),
                next => Singleton.Singleton<LobbyCreate>.Inst.CloneFightDeploy(next),
                next => Singleton.Singleton<LobbyCreate>.Inst.CloneSetSkin(next),
                next => Singleton.Singleton<LobbyCreate>.Inst.CloneStudentSkill(next),
            };

            // Unlike RunSteps, the index advances only in OnProgress, after the finished step has
            // been reported.
            int index = 0;

            void OnProgress()
            {
                int stepNo = index + 1;
                // The 1-based step number is passed as a float. With seven steps, the values 1
                // through 7 arrive before callback runs.
                progressCallback?.Invoke(stepNo);
                index++;
                OnNext();
            }

            void OnNext()
            {
                if (index < steps.Count)
                {
                    steps[index].Invoke(OnProgress);
                }
                else
                {
                    callback?.Invoke();
                }
            }

            OnNext();
        }

        /// <summary>
        /// Create tutorial related objects.
        /// </summary>
        public void CheckTutorialCreate(System.Action cb)
        {
            var steps = new List<System.Action<System.Action>>
            {
                next => Singleton.Singleton<GameCreate>.Inst.CloneTutorialStep0(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneTutorialStep2(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneNickNameStep(next),
            };

            // This uses the same sequential chain as RunSteps: tutorial step 0, tutorial step 2,
            // then the nickname step, then cb.
            int index = 0;
            void OnNext()
            {
                if (index < steps.Count)
                {
                    steps[index++]?.Invoke(OnNext);
                }
                else
                {
                    cb?.Invoke();
                }
            }
            OnNext();
        }

        public void OpenQualifyingFightMatch(System.Action cb)
        {
            var steps = new List<System.Action<System.Action>>
            {
                next => Singleton.Singleton<BaseCreate>.Inst.CloneQualifyingFightMatch(next),
            };

            // This chain has a single step, so cb runs once the qualifying match canvas reports
            // completion.
            int index = 0;
            void OnNext()
            {
                if (index < steps.Count)
                {
                    steps[index++]?.Invoke(OnNext);
                }
                else
                {
                    cb?.Invoke();
                }
            }
            OnNext();
        }

        public void OpenFriendFightMatch(System.Action cb)
        {
            var steps = new List<System.Action<System.Action>>
            {
                next => Singleton.Singleton<BaseCreate>.Inst.CloneFriendFightMatch(next),
            };

            // This chain has a single step, so cb runs after the friend match canvas finishes
            // cloning.
            int index = 0;
            void OnNext()
            {
                if (index < steps.Count)
                {
                    steps[index++]?.Invoke(OnNext);
                }
                else
                {
                    cb?.Invoke();
                }
            }
            OnNext();
        }

        public void OpenClubRaceGroupFightMatch(System.Action cb)
        {
            var steps = new List<System.Action<System.Action>>
            {
                next => Singleton.Singleton<BaseCreate>.Inst.CloneClubRaceGroupFightMatch(next),
                next => Singleton.Singleton<BaseCreate>.Inst.CloneClubRaceGroupRoundMatchCharacter(next),
            };

            // The group fight match canvas is cloned before the round match character canvas, and
            // cb runs only after both.
            int index = 0;
            void OnNext()
            {
                if (index < steps.Count)
                {
                    steps[index++]?.Invoke(OnNext);
                }
                else
                {
                    cb?.Invoke();
                }
            }
            OnNext();
        }

        /// <summary>
        /// finishCB receives the 1-based number of each step as it finishes, then the total once
        /// more at the end. The base list has 27 steps, so the count ranges from 27 to 29 depending
        /// on the optional steps.
        /// </summary>
        public void CheckGameCreate(System.Action cb, System.Action<float> finishCB)
        {
            var steps = new List<System.Action<System.Action>>
            {
                next => Singleton.Singleton<GameCreate>.Inst.CloneGameBackground(next),
                next => Singleton.Singleton<GameCreate>.Inst.ClonePlayerFloatingWord(next),
                next => Singleton.Singleton<GameCreate>.Inst.ClonePlayerBuffStatus(next),
                next => Singleton.Singleton<GameCreate>.Inst.ClonePlayerCardPool(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneUserCardPool(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneFightTip(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneCombo(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneAnomalyState(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneLayerEffect(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneWeapon(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneCharacterSkill(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneUserFloatingWord(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneUserBuffStatus(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneGameBackgroundMiddle(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneGameBackgroundTop(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneSkillTip(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneTime(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneTable(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneStartFight(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneGameSetting(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneHit(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneRankLevel(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneAutoFight(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneResultData(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneQualifyingResultData(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneEmoji(next),
                next => Singleton.Singleton<GameCreate>.Inst.CloneGameRuleTip(next)
            };

            // The skill-test canvas is added only when both CacheData.SkillTest and
            // QA_BattleTestTool.IsEnabled are true, and it comes after the 27 base steps.
            if (Singleton.Singleton<CacheData>.Inst.SkillTest && QA_BattleTestTool.IsEnabled)
            {
                steps.Add(next => Singleton.Singleton<GameCreate>.Inst.CloneSkillTest(next));
            }

            // TUTORIAL BATTLE uses the same battle scene as normal battle.
            var scardGameType = Singleton.Singleton<CacheData>.Inst.GetCardGameType();
            // Only the Story and Story41 game types append the battle plot canvas, always as the
            // last step.
            if (scardGameType == CardGameTypeEnum.Story ||
                scardGameType == CardGameTypeEnum.Story41)
            {
                steps.Add(next => Singleton.Singleton<BaseCreate>.Inst.CloneBattlePlot(next));
            }

            // The total is recorded after the optional steps are added, so it matches the count
            // reported at the end.
            GameCreateTotalSteps = steps.Count;

            int index = 0;
            void OnNext()
            {
                if (index >= steps.Count)
                {
                    // The final report repeats the last step number; for example, with 27 steps it
                    // sends 27 twice. IsCreateFinish is set before cb, so cb already sees it as
                    // true.
                    finishCB?.Invoke(steps.Count);
                    Singleton.Singleton<GameCreate>.Inst.IsCreateFinish = true;
                    
                    cb?.Invoke();
                    return;
                }

                // stepNo is captured for this call, so the continuation reports the step that just
                // finished. The index advances only when that step completes.
                int stepNo = index + 1;
                steps[index].Invoke(() =>
                {
                    finishCB?.Invoke(stepNo);
                    index++;
                    OnNext();
                });
            }

            OnNext();
        }
        /// <summary>
        /// The main story map is cloned first, then its first view, and cb runs only after both.
        /// </summary>
        public void OpenMainStory(System.Action cb = null)
        {
            Singleton.Singleton<LobbyCreate>.Inst.CloneMainStoryMap(() =>
            {
                Singleton.Singleton<LobbyCreate>.Inst.CloneMainStoryFirstView(() =>
                {
                    cb?.Invoke();
                });
            });
        }
        
        /// <summary>
        /// A non-null list, even an empty one, takes the list event with 0 as the single ID.
        /// Otherwise characterID is sent alone. action runs after the event.
        /// </summary>
        public void OpenGetCharacter(int characterID, List<int> characterIDs = null, System.Action action = null)
        {
            Singleton.Singleton<BaseCreate>.Inst.CloneGetCharacter(() =>
            {
                if (characterIDs != null)
                {
                    GetCharacterEvent.Trigger(GetCharacterEventType.GetCharacterList, 0, characterIDs);
                }
                else
                {
                    GetCharacterEvent.Trigger(GetCharacterEventType.GetCharacter, characterID);
                }
                
                action?.Invoke();
            });
        }

        // Loads the get-character canvas and emits the get-character event
        // only if stillWanted still returns true.
        public void OpenGetCharacterIfWanted(List<int> characterIDs, Func<bool> stillWanted, System.Action<bool> done)
        {
            // A null or empty list reports false without cloning anything.
            if (characterIDs == null || characterIDs.Count == 0)
            {
                done?.Invoke(false);
                return;
            }

            Singleton.Singleton<BaseCreate>.Inst.CloneGetCharacter(() =>
            {
                // stillWanted is checked only after the clone completes. A null stillWanted counts
                // as still wanted.
                if (stillWanted != null && !stillWanted())
                {
                    done?.Invoke(false);
                    return;
                }

                // The event also requires a registered, non-null CanvasGetCharacter service.
                // Without one, done gets false and no event fires.
                if (!Singleton.MonoSingleton<BaseServiceLocator>.Inst.TryGetService(out CanvasGetCharacter getCharacter) ||
                    getCharacter == null)
                {
                    done?.Invoke(false);
                    return;
                }

                // Exactly one ID uses the single-character event. Two or more use the list event
                // with 0 as the single ID.
                if (characterIDs.Count == 1)
                {
                    GetCharacterEvent.Trigger(GetCharacterEventType.GetCharacter, characterIDs[0]);
                }
                else
                {
                    GetCharacterEvent.Trigger(GetCharacterEventType.GetCharacterList, 0, characterIDs);
                }

                // done receives true only on this path, after an event has been sent.
                done?.Invoke(true);
            });
        }
    }
}
