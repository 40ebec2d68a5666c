/*
 * Runs the battle phase of the top-level state machine. OnEnter subscribes to three event types,
 * starts game audio, picks a tutorial step and SceneID while the tutorial is unfinished, and
 * raises OnSceneLoadStart. This class answers that event itself by loading the battle scene
 * additively. Battle start needs two things: the scene callback sets IsStateLoadFinish, and the
 * OnGameLoadFinish handler checks it, so whichever arrives second runs GameInit. _isInState and
 * _sceneLoadVersion let late async callbacks drop their work. A LoadingFinish event leaves through
 * DoChangeState, and OnExit resets GameData flags, releases caches and unsubscribes.
 */
using System;
using Addressable;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using GameNormal;
using QUAMEDOR;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using Utility;
using Utility.Singleton;

namespace BaseService
{
    /// <summary>
    ///  正式對戰狀態
    /// </summary>
    public class GameNormalState : Utility.FSM.IState,
        Utility.Event.IEventListener<CavLoadingEvent>,
        Utility.Event.IEventBase,
        Utility.Event.IEventListener<BaseServiceEvent>,
        Utility.Event.IEventListener<FightMatchCharacterEvent>
    {
        /// <summary>
        /// Target and layer keys are compared with events.Target and events.Layer in
        /// GameFinishLoadAsset. Target1P and Target2P are also sent as the side argument of
        /// CharacterGameIn in GameInit.
        /// </summary>
        private const string Target1P        = "1p";
        private const string Target2P        = "2p";
        private const string LayerMiddle     = "middle";
        private const string LayerBottom     = "bottom";
        private const string LayerTop        = "top";
        /// <summary>
        /// True only between OnEnter and OnExit. The scene-load callback and LoadAwait read it
        /// after their awaits, so work that finishes after the state was left is dropped instead of
        /// building a battle.
        /// </summary>
        private bool         _isInState       = false;
        /// <summary>
        /// Goes up by one for each battle-scene load, and each Completed callback captures its own
        /// value. Only the newest load may build the battle or fall back to the lobby. Example:
        /// load A takes 1 and load B takes 2; when A completes, 1 != 2, so A's scene is unloaded.
        /// </summary>
        private int          _sceneLoadVersion = 0;

        #region Public Method
        /// <summary>
        /// FSM 狀態初始化
        /// </summary>
        public Utility.FSM.FSState State { get; set; }

        /// <summary>
        /// Register has an empty body, so building the state subscribes to nothing; all
        /// subscriptions happen in OnEnter.
        /// </summary>
        public GameNormalState()
        {
            Register();
        }

        /// <summary>
        /// FSM 進入此狀態
        /// </summary>
        /// <param name="prevState">FSM 前一個狀態</param>
        public void OnEnter(string prevState)
        {
            // Set first, so any scene-load callback started during this entry sees the state as
            // active.
            _isInState = true;
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Game);
            Singleton<SkillTextureCacheData>.Inst.ReleaseAll();
            Singleton<EditLog>.Inst.Log(
                $"[BigFSM] {GetType().Name} [onEnter]");
            // These subscriptions must come before the OnSceneLoadStart trigger further down, or
            // this instance would not receive its own load request.
            Utility.Event.EventMGR.Subscribe<CavLoadingEvent>(this);
            Utility.Event.EventMGR.Subscribe<BaseServiceEvent>(this);
            Utility.Event.EventMGR.Subscribe<FightMatchCharacterEvent>(this);

            // The effect channel uses the game effect toggle and volume from LocalConfig, and the
            // music channel uses the game music settings.
            SoundEvent.Trigger(
                SoundEventType.Play,
                SceneType.Lobby,
                SoundStateType.Effect,
                null,
                Singleton<LocalConfig>.Inst.GetData().GameEffect,
                false,
                Singleton<LocalConfig>.Inst.GetData().GameEffectVolume,
                0,
                false,
                null,
                false,
                null,
                false);

            SoundEvent.Trigger(
                SoundEventType.Play,
                SceneType.Lobby,
                SoundStateType.Music,
                null,
                false,
                Singleton<LocalConfig>.Inst.GetData().GameMusic,
                0,
                Singleton<LocalConfig>.Inst.GetData().GameMusicVolume);

            // Any status other than EndTutorial marks the session as a tutorial. Some statuses
            // also set the step and SceneID that the background load below reads. Step1 and Step2
            // both map to step 2 and scene 3. A status with no case keeps the current SceneID.
            if (Singleton<CacheData>.Inst.TutorialPart2Status != TutorialPart2Status.EndTutorial)
            {
                Singleton<TutorialData>.Inst.IsTutorial = true;
                AuthLoadingEvent.Trigger(AuthLoadingEventType.LoginHideCanvas);
                AnalyticsLoadingTracker.Complete("lobby", true);

                switch (Singleton<CacheData>.Inst.TutorialPart2Status)
                {
                    case TutorialPart2Status.HallDoneGuideStep0:
                    {
                        Singleton<TutorialData>.Inst.TutorialStep = 0;
                        Singleton<GameData>.Inst.SceneID          = 2;
                        TutorialPart2Event.Trigger(TutorialPart2Type.StartTutorialStep0, null, null, false, null);
                    }
                        break;
                    case TutorialPart2Status.HallDoneGuideStep1:
                    case TutorialPart2Status.HallDoneGuideStep2:
                    {
                        Singleton<TutorialData>.Inst.TutorialStep = 2;
                        Singleton<GameData>.Inst.SceneID          = 3;
                        TutorialPart2Event.Trigger(TutorialPart2Type.StartTutorialStep2, null, null, false, null);
                    }
                        break;
                    // The nickname step raises LoadingFinish at once. This state's own
                    // CavLoadingEvent handler receives it and calls DoChangeState.
                    case TutorialPart2Status.HallDoneGuideStep5:
                    {
                        Singleton<TutorialData>.Inst.TutorialStep = 0;
                        CavLoadingEvent.Trigger(CavLoadingEventType.LoadingFinish);
                        TutorialLoadingController.ShowNicknameTransition();
                        TutorialPart2Event.Trigger(TutorialPart2Type.StartTutorialNickname, null, null, false, null);
                    }
                        break;
                }
            }

            // SceneID may have just been set by the tutorial switch, so the background matches the
            // tutorial scene.
            GameBackgroundEvent.Trigger(GameBackgroundEventType.LoadBG, Singleton<GameData>.Inst.SceneID);
            BaseServiceEvent.Trigger(BaseServiceEventType.OnSceneLoadStart,
                MonoSingleton<AddressableConfig>.Inst.GameNormal);
            // IsSendStart is read before being set to true, so the ready message goes out only on
            // the first entry. OnExit sets it back to false. Only the old tutorial card type sends
            // UserReady here.
            if (Singleton<GameCreate>.Inst.IsCreateFinish)
            {
                bool isSendStart = Singleton<GameData>.Inst.IsSendStart;
                Singleton<GameData>.Inst.IsSendStart = true;

                // ReconnectInfo is used without a null check here, so it must be set before this
                // state is entered.
                if (Singleton<CacheData>.Inst.ReconnectInfo.Reconnect)
                {
                    Singleton<ClientSend>.Inst.RemarkUserGet("Reconnect");
                }

                if (isSendStart == false)
                {
                    var cardGameType = Singleton<CacheData>.Inst.GetCardGameType();
                    switch (cardGameType)
                    {
                        case CardGameType.Gaming_Version_OLD_Tutorial:
                            Singleton<ClientSend>.Inst.UserReady("user");
                            break;
                    }
                }

                // Table info stored earlier is applied only when it exists and IsSendTableInit is
                // still false.
                if (!Singleton<GameData>.Inst.IsSendTableInit && Singleton<GameData>.Inst.TableInitInfo != null)
                {
                    Singleton<GameData>.Inst.SetTableInfo(Singleton<GameData>.Inst.TableInitInfo);
                }
            }
        }

        /// <summary>
        /// FSM 離開此狀態
        /// </summary>
        /// <param name="nextState">FSM 下一個狀態</param>
        public void OnExit(string nextState)
        {
            // Cleared before the cleanup so a pending scene-load callback or LoadAwait sees the
            // state as left and stops.
            _isInState = false;
            Singleton<CacheData>.Inst.IsFriendFight = false;
            AnalyticsBattleTracker.OnLeaveBattle();
            // Time scale is put back to 1 so the next state does not run at battle speed.
            TimeScaleEvent.Trigger(TimeScaleEventType.UpdateTimeScale, 1);
            // All three load flags are cleared, so the next entry must again finish both scene and
            // data before GameInit runs.
            Singleton<GameData>.Inst.IsSendStart            = false;
            Singleton<GameData>.Inst.IsDataLoadFinish       = false;
            Singleton<GameData>.Inst.IsStateLoadFinish      = false;
            Singleton<BuffCacheData>.Inst.ReleaseAll();
            Singleton<BoardCacheData>.Inst.ReleaseAll();
            Singleton<SpineCacheData>.Inst.ReleaseAll();
            Singleton<TextureCacheData>.Inst.ReleaseAll();
            Singleton<AudioCacheData>.Inst.ReleaseAll();
            // Game skin caches are released once with true and once with false.
            Singleton<GameSkinCacheData>.Inst.ReleaseAll(true);
            Singleton<GameSkinCacheData>.Inst.ReleaseAll(false);
            DOTween.KillAll();
            // Stores the card game type that just ended as BeforeGameState.
            Singleton<CacheData>.Inst.BeforeGameState =Singleton<CacheData>.Inst.NowCardGameType;
            CharacterSkillEvent.Trigger(CharacterSkillEventType.ClearAll, 0, 0, 0, 0, false, null, false, null, null,
                null, null, null, null, null, null, null, null, null, null);
            FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnMatchOutEffect, 0);
            GameCanvasEvent.Trigger(GameCanvasEventType.HideCanvas);
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.None);

            // The reconnect flag is cleared so the next entry is not treated as a reconnect.
            if (Singleton<CacheData>.Inst.ReconnectInfo != null)
            {
                Singleton<CacheData>.Inst.ReconnectInfo.Reconnect = false;
            }

            Singleton<GameData>.Inst.QuitGameReset();
            Singleton<EditLog>.Inst.Log(
                $"[BigFSM] {GetType().Name} [onExit]");
            // Unsubscribing comes last, so events raised during cleanup still reach this instance.
            Utility.Event.EventMGR.UnSubscribe<CavLoadingEvent>(this);
            Utility.Event.EventMGR.UnSubscribe<BaseServiceEvent>(this);
            Utility.Event.EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
        }

        public void OnUpdate() { }
        #endregion

        #region Private Method
        private void Register() { }
        #endregion

        #region Event
        /// <summary>
        /// On LoadingFinish, the auth canvas is hidden when reconnecting. DoChangeState then
        /// changes state only if GoLogin or GoLobby is set; otherwise the state stays.
        /// </summary>
        public void OnEventTrigger(CavLoadingEvent events)
        {
            if (events.Type == CavLoadingEventType.LoadingFinish)
            {
                if (Singleton<CacheData>.Inst.ReconnectInfo != null)
                {
                    if (Singleton<CacheData>.Inst.ReconnectInfo.Reconnect)
                    {
                        AuthLoadingEvent.Trigger(AuthLoadingEventType.HideCanvas);
                    }
                }

                DoChangeState();
            }
        }

        public void OnEventTrigger(BaseServiceEvent events)
        {
            switch (events.Type)
            {
                case BaseServiceEventType.RoomReconnect:
                {
                    // RoomReconnect is not sent while a move to the lobby is pending.
                    if (!Singleton<CacheData>.Inst.GoLobby)
                    {
                        Singleton<ClientSend>.Inst.RoomReconnect();
                    }
                }
                    break;
                case BaseServiceEventType.OnSceneLoadStart:
                {
                    if (events.SceneName == MonoSingleton<AddressableConfig>.Inst.GameNormal)
                    {
                        // Pre-increment: this load's value is captured before any later load can
                        // raise the counter.
                        int loadVersion = ++_sceneLoadVersion;
                        // The handle is stored in AddressableConfig so other code can unload the
                        // scene. ReleaseSceneWhenSceneUnloaded ties the handle's release to
                        // unloading the scene.
                        MonoSingleton<AddressableConfig>.Inst.SceneHandleGameNormal = Addressables.LoadSceneAsync(
                            MonoSingleton<AddressableConfig>.Inst.GameNormal,
                            LoadSceneMode.Additive,
                            true,
                            100,
                            SceneReleaseMode.ReleaseSceneWhenSceneUnloaded);
                        MonoSingleton<AddressableConfig>.Inst.SceneHandleGameNormal.Completed += (handle) =>
                        {
                            // On failure, a valid handle is released. If the state was left, only
                            // the battle services are unregistered. Otherwise the lobby fallback
                            // runs only for the newest load, so an old failure cannot send the
                            // player back out of a newer attempt.
                            if (handle.Status != AsyncOperationStatus.Succeeded)
                            {
                                Debug.LogError($"[BigFSM] {nameof(GameNormalState)} 戰鬥場景載入失敗 → 回大廳：{handle.OperationException}");
                                if (handle.IsValid())
                                {
                                    Addressables.Release(handle);
                                }

                                // 已離開戰鬥（例如強制登出）→ 不再回大廳，另清場景 handle 內部還持有的「孤兒戰鬥服務」
                                if (!_isInState)
                                {
                                    ReleaseOrphanGameServices();
                                    return;
                                }

                                if (loadVersion == _sceneLoadVersion)
                                {
                                    BackToLobbyOnLoadFail();
                                }

                                return;
                            }

                            // 戰鬥場景非同步載入完成，但期間已離開戰鬥（如強制登出）或已離開本狀態 → 只釋放場景別再初始化戰鬥
                            if (!_isInState || loadVersion != _sceneLoadVersion)
                            {
                                Singleton<EditLog>.Inst.Log($"[BigFSM] {nameof(GameNormalState)} 載入完成但已離開戰鬥（inState:{_isInState} version:{loadVersion}/{_sceneLoadVersion}）→ 釋放場景");
                                MonoSingleton<AddressableConfig>.Inst.UnloadSceneAsync(handle);
                                if (!_isInState) 
                                {
                                    ReleaseOrphanGameServices();
                                }
                                return;
                            }
                            // Logout is checked after the staleness check. A logout that happens
                            // while the state is still active also stops the battle from being
                            // built.
                            if (Singleton<CacheData>.Inst.IsLogOut)
                            {
                                Singleton<EditLog>.Inst.Log($"[BigFSM] {nameof(GameNormalState)} 載入完成但已登出 → 中止戰鬥場景建立、釋放場景");
                                MonoSingleton<AddressableConfig>.Inst.UnloadSceneAsync(handle);
                                ReleaseOrphanGameServices();
                                return;
                            }
                            // From here the battle is really built: the game canvas is shown and
                            // the lobby and login canvases are hidden.
                            GameCanvasEvent.Trigger(GameCanvasEventType.ShowCanvas);
                            LobbyCanvasEvent.Trigger(LobbyCanvasEventType.HideCanvas);
                            LoginCanvasEvent.Trigger(LoginCanvasEventType.HideCanvas);

                            // 進入戰鬥 先把大廳場景卸掉
                            if (Singleton<CacheData>.Inst.TutorialPart2Status !=
                                TutorialPart2Status.EndTutorial)
                            {
                                UnloadScene();
                            }

                            // After the tutorial, a normal entry unloads only the lobby scene by
                            // its handle. A reconnect first asks the server for characters, skins,
                            // cards, icons and announcements, unloads the Lobby and Login scenes,
                            // then sends RoomReconnect.
                            if (Singleton<CacheData>.Inst.TutorialPart2Status == TutorialPart2Status.EndTutorial)
                            {
                                if (!Singleton<CacheData>.Inst.ReconnectInfo.Reconnect)
                                {
                                    MonoSingleton<AddressableConfig>.Inst.UnloadSceneAsync(MonoSingleton<AddressableConfig>.Inst.SceneHandleLobby);
                                }
                                else
                                {
                                    Singleton<ClientSend>.Inst.GetCharacterList(null, "StartCharacter");
                                    Singleton<ClientSend>.Inst.GetCharacterSkin(null, "StartCharacter");
                                    Singleton<ClientSend>.Inst.GetCharacterCard(null, "StartCharacter");
                                    Singleton<ClientSend>.Inst.IconList(null, "StartCharacter");
                                    Singleton<ClientSend>.Inst.AnnouncementList("");
                                    UnloadScene();
                                    Singleton<ClientSend>.Inst.RoomReconnect();
                                }
                            }
                            else if (Singleton<CacheData>.Inst.TutorialPart2Status == TutorialPart2Status.OpenShopStep6)
                            {
                                Singleton<ClientSend>.Inst.GetCharacterList(null, "StartCharacter");
                                Singleton<ClientSend>.Inst.GetCharacterSkin(null, "StartCharacter");
                                Singleton<ClientSend>.Inst.GetCharacterCard(null, "StartCharacter");
                                Singleton<ClientSend>.Inst.IconList(null, "StartCharacter");
                                Singleton<ClientSend>.Inst.AnnouncementList("");
                                UnloadScene();
                                if (Singleton<CacheData>.Inst.ReconnectInfo.Reconnect)
                                {
                                    Singleton<ClientSend>.Inst.RoomReconnect();
                                }
                            }
                            else
                            {
                                // 後續都要靠 這個事件 才能正確載入教學扣血
                                if (Singleton<CacheData>.Inst.TutorialPart2Status !=
                                    TutorialPart2Status.EndTutorial)
                                {
                                    BaseTutorialEvent.Trigger(BaseTutorialType.StartBaseTutorial);
                                }

                                UnloadScene();
                            }

                            if (Singleton<TutorialData>.Inst.IsTutorial)
                            {
                                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.LoadFinish,
                                    targetMethod: TargetMethod.TutorialStart);
                            }

                            Singleton<CacheData>.Inst.NowState = BaseServiceState.GameNormal;
                            // On reconnect the loading canvas stays visible; only a fresh entry
                            // hides it here.
                            if (!Singleton<CacheData>.Inst.ReconnectInfo.Reconnect)
                            {
                                CavLoadingEvent.Trigger(CavLoadingEventType.HideCanvas);
                            }

                            // Scene half of the handshake. It marks the scene ready and calls
                            // GameInit only if the data side has already set IsDataLoadFinish.
                            // Otherwise OnGameLoadFinish calls it later.
                            Singleton<GameData>.Inst.IsStateLoadFinish = true;
                            if (Singleton<GameData>.Inst.IsDataLoadFinish)
                            {
                                GameInit();
                            }
                        };
                    }
                }
                    break;
                case BaseServiceEventType.GameFinishLoadAsset:
                {
                    // Each GameFinishLoadAsset sets one of six flags chosen by player and layer. A
                    // target or layer not listed sets nothing.
                    switch (events.Target)
                    {
                        case Target1P:
                        {
                            switch (events.Layer)
                            {
                                case LayerMiddle:
                                    // 遊戲資料 player1 loading
                                    Singleton<GameData>.Inst.MiddleLoadGameData1P = true;
                                    break;
                                case LayerBottom:
                                    Singleton<GameData>.Inst.BottomLoadGameData1P = true;
                                    break;
                                case LayerTop:
                                    Singleton<GameData>.Inst.TopLoadGameData1P = true;
                                    break;
                            }
                        }
                            break;
                        case Target2P:
                        {
                            switch (events.Layer)
                            {
                                case LayerMiddle:
                                    // 遊戲資料 player2 loading
                                    Singleton<GameData>.Inst.MiddleLoadGameData2P = true;
                                    break;
                                case LayerBottom:
                                    Singleton<GameData>.Inst.BottomLoadGameData2P = true;
                                    break;
                                case LayerTop:
                                    Singleton<GameData>.Inst.TopLoadGameData2P = true;
                                    break;
                            }
                        }
                            break;
                    }

                    // LoadAwait starts only once all six player/layer flags are true. Example:
                    // five flags set and 2P top still false means no start yet.
                    if (Singleton<GameData>.Inst.MiddleLoadGameData1P &&
                        Singleton<GameData>.Inst.MiddleLoadGameData2P &&
                        Singleton<GameData>.Inst.BottomLoadGameData1P &&
                        Singleton<GameData>.Inst.BottomLoadGameData2P &&
                        Singleton<GameData>.Inst.TopLoadGameData1P &&
                        Singleton<GameData>.Inst.TopLoadGameData2P)
                    {
                        LoadAwait().Forget();
                    }
                }
                    break;
                // TriggerLogOut reaches this handler but has no effect here.
                case BaseServiceEventType.TriggerLogOut:
                {
                }
                    break;
            }
        }

        /// <summary>
        /// 遊戲資料讀取完成
        /// </summary>
        private async UniTaskVoid LoadAwait()
        {
            // Waits on GarbageCollectionRunner.WaitIdleAsync(3000). The state can be exited during
            // the wait, hence the _isInState check after it.
            await GarbageCollectionRunner.WaitIdleAsync(3000);

            // 等待期間若已離開戰鬥（登出）→ 不再初始化戰鬥
            if (!_isInState)
            {
                return;
            }

            FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.HideLoading);
            AuthLoadingEvent.Trigger(AuthLoadingEventType.HideCanvas);
            AnalyticsLoadingTracker.Complete("lobby", true);
            // The start effect is skipped on reconnect, since the match is already in progress.
            if (!Singleton<CacheData>.Inst.ReconnectInfo.Reconnect)
            {
                GameBackgroundEvent.Trigger(GameBackgroundEventType.PlayGameStartEffect,
                    Singleton<GameData>.Inst.SceneID);
            }

            var cardGameType = Singleton<CacheData>.Inst.NowCardGameType;
            // Plot1P and Plot2P hand the start to the plot system's condition check. Every other
            // type shows the start-fight canvas, except on reconnect.
            switch (cardGameType)
            {
                case CardGameType.Plot1P:
                case CardGameType.Plot2P:
                {
                    BattlePlotEvent.Trigger(BattlePlotEventType.CheckStartCondition);
                }
                    break;
                default:
                {
                    if (!Singleton<CacheData>.Inst.ReconnectInfo.Reconnect)
                    {
                        CanvasStartFightEvent.Trigger(CanvasStartFightEventType.ShowCanvas);
                    }
                }
                    break;
            }
        }

        /// <summary>
        /// 卸除場景
        /// </summary>
        private void UnloadScene()
        {
            // Scenes are matched by name. A stored handle is unloaded only if its scene is loaded,
            // so calling this twice does not unload a scene that is not loaded.
            int    sceneCount = SceneManager.sceneCount;
            for (int i = 0; i < sceneCount; i++)
            {
                var activeScene = SceneManager.GetSceneAt(i);
                switch (activeScene.name)
                {
                    case "Lobby":
                    {
                        if (activeScene.isLoaded)
                        {
                            MonoSingleton<AddressableConfig>.Inst.UnloadSceneAsync(MonoSingleton<AddressableConfig>.Inst.SceneHandleLobby);
                        }
                    }
                        break;
                    case "Login":
                    {
                        if (activeScene.isLoaded)
                        {
                            MonoSingleton<AddressableConfig>.Inst.UnloadSceneAsync(MonoSingleton<AddressableConfig>.Inst.SceneHandleLogin);
                        }
                    }
                        break;
                }
            }
        }

        /// <summary>
        /// 戰鬥場景載入失敗：送退出 + 清戰鬥服務 + 回大廳，玩家可再次進入。
        /// </summary>
        private void BackToLobbyOnLoadFail()
        {
            // Returns early when a move to logout, login or lobby is already pending, so a load
            // failure never overrides that move.
            if (Singleton<CacheData>.Inst.IsLogOut || Singleton<CacheData>.Inst.GoLogin ||
                Singleton<CacheData>.Inst.GoLobby)
            {
                return;
            }

            // UserQuit goes to the server only after the tutorial has ended.
            if (Singleton<CacheData>.Inst.TutorialPart2Status == TutorialPart2Status.EndTutorial)
            {
                Singleton<ClientSend>.Inst.UserQuit("");
            }

            ReleaseOrphanGameServices();

            // Setting GoLobby makes the LoadingFinish that follows the loading screen run
            // DoChangeState into the Lobby state.
            Singleton<CacheData>.Inst.GoGameNormal = false;
            Singleton<CacheData>.Inst.GoLobby      = true;
            if (Singleton<CacheData>.Inst.NowState == BaseServiceState.Lobby)
            {
                if (SceneManager.GetSceneByName(MonoSingleton<AddressableConfig>.Inst.Lobby).isLoaded)
                {
                    MonoSingleton<AddressableConfig>.Inst.UnloadSceneAsync(MonoSingleton<AddressableConfig>.Inst
                        .SceneHandleLobby);
                }
            }

            // The fight-loading clone's callback shows the quit transition with its progress set
            // to 0.15.
            Singleton<BaseCreate>.Inst.CloneFightLoading(() =>
            {
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.ShowQuitTransition);
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.SetQuitProgress, 0, false, false, false,
                    0, false, 0.15f);
            });
            CavLoadingEvent.Trigger(CavLoadingEventType.SetLoadingTransition);
            BaseServiceEvent.Trigger(BaseServiceEventType.ShowLoading, null, null, null, false, true);
        }

        /// <summary>
        /// 清掉戰鬥狀態留下的孤兒服務。
        /// 彼端可能已先 Unregister（如 TriggerLogOut）時呼叫也安全。
        /// </summary>
        private void ReleaseOrphanGameServices()
        {
            // Each service is checked with TryGetService before Unregister, so a call after
            // another path has already unregistered it does nothing.
            if (MonoSingleton<GameNormalServiceLocator>.Inst.TryGetService<GamePacketHandler>(out _))
            {
                MonoSingleton<GameNormalServiceLocator>.Inst.Unregister<GamePacketHandler>();
            }

            if (MonoSingleton<GameNormalServiceLocator>.Inst.TryGetService<GameNormalSystem>(out _))
            {
                MonoSingleton<GameNormalServiceLocator>.Inst.Unregister<GameNormalSystem>();
            }
        }

        /// <summary>
        /// 切換遊戲狀態
        /// </summary>
        public void DoChangeState()
        {
            // GoLogin is checked before GoLobby, so when both are set the state goes to Login.
            // ResetGoing clears the flags only after the transition is triggered.
            if (Singleton<CacheData>.Inst.GoLogin)
            {
                State.Trigger(BaseServiceState.Login.ToString());
                Singleton<CacheData>.Inst.ResetGoing();
                return;
            }

            if (Singleton<CacheData>.Inst.GoLobby)
            {
                State.Trigger(BaseServiceState.Lobby.ToString());
                Singleton<CacheData>.Inst.ResetGoing();
                return;
            }
        }

        // 通知戰鬥中角色 狀態切換 匹配完成
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            // Data half of the handshake: GameInit runs now only if the scene callback has already
            // set IsStateLoadFinish.
            if (events.Type == FightMatchCharacterEventType.OnGameLoadFinish)
            {
                if (Singleton<GameData>.Inst.IsStateLoadFinish)
                {
                    GameInit();
                }
            }
        }

        /// <summary>
        /// 遊戲初始化
        /// </summary>
        private void GameInit()
        {
            // 避免多次進入
            Singleton<GameData>.Inst.IsDataLoadFinish       = false;
            // Sends CharacterGameIn for the player as 1p and for the enemy as 2p. Each call
            // carries the character ID and skill IDs from GameData.
            CharacterSkillEvent.Trigger(CharacterSkillEventType.CharacterGameIn,
                Singleton<GameData>.Inst.UserPlayerData.CharacterID,
                0,
                0,
                0,
                false,
                Target1P,
                false,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                Singleton<GameData>.Inst.UserPlayerData.SkillIDs, null, null, null, null, false);
            CharacterSkillEvent.Trigger(CharacterSkillEventType.CharacterGameIn,
                Singleton<GameData>.Inst.EnemyPlayerData.CharacterID,
                0,
                0,
                0,
                false,
                Target2P,
                false,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                Singleton<GameData>.Inst.EnemyPlayerData.SkillIDs, null, null, null, null, false);
        }
        #endregion
    }
}
