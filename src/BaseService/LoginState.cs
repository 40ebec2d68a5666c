/*
 * Runs the login step of the top-level state machine. On entry it releases cached assets, resets
 * lobby, club, gacha and store flags, subscribes to loading, login-canvas and service events,
 * registers real-money products and loads the login scene through Addressables. When the scene has
 * loaded it preloads atlases, hides the other canvases and unloads the previous state's scene. It
 * then starts a quick login from a saved token or shows the touch-to-start screen. A packet wait
 * with a timeout and a login attempt serial guard each login, so callbacks from an attempt
 * superseded by logout are skipped. On exit it resets the login canvas and flags, cancels the
 * wait, unregisters the login services and unsubscribes.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Utility;
using Utility.Event;
using Login;
using Lobby;
using System.Runtime.CompilerServices;
using System.Threading;
using Utility.FSM;
using System;
using Utility.Singleton;
using Utility.Localization;
using UnityEngine.Purchasing;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using Addressable;
using NativeWebSocket;

namespace BaseService
{
    /// <summary>
    /// A state object driven by FSState; it leaves this state only by calling State.Trigger with
    /// the name of a BaseServiceState, either Lobby or GameNormal.
    /// </summary>
    public class LoginState : IState, IEventListener<CavLoadingEvent>, IEventListener<CanvasLoginEvent>, IEventListener<BaseServiceEvent>
    {
        /// <summary>
        /// Assigned by the owning state machine; the Remark handler dereferences it, so it must be
        /// set before that event arrives.
        /// </summary>
        public FSState State { get; set; }
        
        public LoginState()
        {
            Register();
        }

        public void OnEnter(string prevState)
        {
      
            // Every cached asset group is released before the login scene loads, so the next
            // session reloads what it needs.
            Singleton<TextureCacheData>.Inst.ReleaseAll();
            Singleton<AudioCacheData>.Inst.ReleaseAll();
            Singleton<SpineCacheData>.Inst.ReleaseAll();
            Singleton<BuffCacheData>.Inst.ReleaseAll();
            Singleton<BoardCacheData>.Inst.ReleaseAll();
            // ReleaseAll is called with true and then with false, so the variants chosen by that
            // flag are both cleared.
            Singleton<GameSkinCacheData>.Inst.ReleaseAll(true);
            Singleton<GameSkinCacheData>.Inst.ReleaseAll(false);
            Singleton<SkillTextureCacheData>.Inst.ReleaseAll();
            // The lobby, game and base creation singletons are reset together with the asset
            // caches.
            Singleton<LobbyCreate>.Inst.ReleaseAllAndReset();
            Singleton<GameCreate>.Inst.ReleaseAllAndReset();
            Singleton<BaseCreate>.Inst.ReleaseAllAndReset();
            // 登出／重新登入後清除大廳社團狀態
            Singleton<CacheData>.Inst.InClubRoom = false;
            Singleton<CacheData>.Inst.PendingClubEnter = false;
            Singleton<CacheData>.Inst.ClubObsLateAckDeadline = 0f;
            Singleton<CacheData>.Inst.ClubObsTableID = 0;
            SocietiesRoom.ResetForLogout();
            // Gacha and store room flags and their cached info are cleared in the same way as the
            // club state, so a new session starts outside those rooms.
            Singleton<CacheData>.Inst.PendingGachaEnter = false;
            Singleton<CacheData>.Inst.InGachaRoom = false;
            Singleton<CacheData>.Inst.PendingStoreEnter = false;
            Singleton<CacheData>.Inst.InStoreRoom = false;
            Singleton<CacheData>.Inst.StoreInformationPlayers = null;
            Singleton<CacheData>.Inst.GachaInformationInfo = null;
            MallRoom.ResetForLogout();

            // 登出／重新登入後清除遊戲房殘留的續玩暫存
            LobbyState.ClearPendingBattleResume();
            
            // Resetting the position to None means the GetNowPosition checks in the Remark handler
            // start from a known value.
            Singleton<CacheData>.Inst.BeforeGameState = 0;
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.None);
            
            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} [onEnter]");
            // These subscriptions are removed in OnExit, so the handlers below only act while this
            // state is active.
            EventMGR.Subscribe<CavLoadingEvent>(this);
            EventMGR.Subscribe<CanvasLoginEvent>(this);
            // 登入頁內收到強制登出時，作廢本輪登入嘗試
            EventMGR.Subscribe<BaseServiceEvent>(this);
      
            CanvasLoginEvent.Trigger(CanvasLoginEventType.CloseLogo, LoginEventType.Agree);
            // IsLogOut stays true for the whole time in this state and is cleared again in OnExit.
            Singleton<CacheData>.Inst.IsLogOut = true;        
            BlockEvent.Trigger(BlockEventType.HideBlock);
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            Singleton<CacheData>.Inst.IsLanguageSwitching = false;
            // 啟動孤兒補償並註冊實際金額商品
            Singleton<IapOrphanRecovery>.Inst.Enable();
            Singleton<IapManager>.Inst.Register(Singleton<StoreTable>.Inst.GetRealMoneyProductCodes());
            // The looping loading view shown here is hidden later by LoginHideCanvas or by the
            // LoadingFinish event.
            CavLoadingEvent.Trigger(CavLoadingEventType.ShowLoop);
            // The handle is stored on AddressableConfig so a later state can unload this scene;
            // Single mode replaces the scenes loaded before it.
            MonoSingleton<AddressableConfig>.Inst.SceneHandleLogin = Addressables.LoadSceneAsync(MonoSingleton<AddressableConfig>.Inst.Login, LoadSceneMode.Single);
            MonoSingleton<AddressableConfig>.Inst.SceneHandleLogin.Completed += (AsyncOperationHandle<SceneInstance> handle) =>
            {
                // The completion callback starts the async continuation without awaiting it.
                OnLoginSceneLoadedAsync().Forget();
            };
        }
        
        /// <summary>
        /// Runs after the login scene has loaded. NowState still names the previous state at this
        /// point, and that is used to unload the right scene before NowState becomes Login.
        /// </summary>
        private async UniTaskVoid OnLoginSceneLoadedAsync()
        {
            // 登入場景載入完成後先預載 atlas
            await AtlasPreloader.InitializeAsync();

            GameCanvasEvent.Trigger(GameCanvasEventType.HideCanvas);
            LobbyCanvasEvent.Trigger(LobbyCanvasEventType.HideCanvas);
            
            FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.HideLoading);
            
            // For example, arriving from Lobby unloads SceneHandleLobby; any other previous state,
            // such as Opening, unloads nothing here.
            switch (Singleton<CacheData>.Inst.NowState)
            {
                case BaseServiceState.Launch:
                    MonoSingleton<AddressableConfig>.Inst.UnloadSceneAsync(MonoSingleton<AddressableConfig>.Inst.SceneHandleLaunch);
                    break;
                case BaseServiceState.Lobby:
                    MonoSingleton<AddressableConfig>.Inst.UnloadSceneAsync(MonoSingleton<AddressableConfig>.Inst.SceneHandleLobby);
                    break;
                case BaseServiceState.GameNormal:
                    MonoSingleton<AddressableConfig>.Inst.UnloadSceneAsync(MonoSingleton<AddressableConfig>.Inst.SceneHandleGameNormal);
                    break;
            }
            Singleton<CacheData>.Inst.NowState = BaseServiceState.Login;
            
            // The suppress flag is read and cleared in one step, so it affects only this entry;
            // when set it forces the touch-to-start screen even if a saved token exists.
            bool isSuppressAutoQuickly = Singleton<CacheData>.Inst.SuppressAutoQuickly;
            Singleton<CacheData>.Inst.SuppressAutoQuickly = false;
            // With no local config data the player always gets the touch-to-start screen, and the
            // lobby sound settings are not applied.
            if (Singleton<LocalConfig>.Inst.GetData() != null)
            {
                ApplyLobbySoundSetting();

                if (Singleton<LocalConfig>.Inst.GetData().Token != "" && !isSuppressAutoQuickly)
                {
                    // 有 token 且未被抑制時直接快速登入
                    Singleton<CacheData>.Inst.IsSpeedLogin = true;
                    CanvasLoginEvent.Trigger(CanvasLoginEventType.DoQuickly);
                }
                else
                {
                    // Manual path: show touch-to-start, the login canvas and the login music, then
                    // wait before hiding the loading view.
                    MonoSingleton<LoginServiceLocator>.Inst.GetService<CanvasTouchToStart>().ShowCanvas();
                    MonoSingleton<LoginServiceLocator>.Inst.GetService<CanvasTouchToStart>().PlayAnimation();
                    LoginCanvasEvent.Trigger(LoginCanvasEventType.ShowCanvas);
                    SoundEvent.Trigger(SoundEventType.P2P_BGM, SceneType.Login);
                    // 等待閒置後再隱藏載入畫面
                    await GarbageCollectionRunner.WaitIdleAsync(3000);
                    AuthLoadingEvent.Trigger(AuthLoadingEventType.LoginHideCanvas, 0);
                }
            }
            else
            {
                MonoSingleton<LoginServiceLocator>.Inst.GetService<CanvasTouchToStart>().ShowCanvas();
                MonoSingleton<LoginServiceLocator>.Inst.GetService<CanvasTouchToStart>().PlayAnimation();
                LoginCanvasEvent.Trigger(LoginCanvasEventType.ShowCanvas);
                SoundEvent.Trigger(SoundEventType.P2P_BGM, SceneType.Login);
                // 同上：等待閒置後再隱藏載入畫面
                await GarbageCollectionRunner.WaitIdleAsync(3000);
                AuthLoadingEvent.Trigger(AuthLoadingEventType.LoginHideCanvas, 0);
            }
        }

        /// <summary>
        /// 登入時套用上次記憶的大廳音效/音樂設定。
        /// </summary>
        private void ApplyLobbySoundSetting()
        {
            // Called only after GetData returned non-null, so info is not checked here. Effect and
            // music settings go out as two LobbyChangeBGM events, one with S_Effect and one with
            // S_Music, each carrying its own enabled flag and volume.
            LocalConfigInfo info = Singleton<LocalConfig>.Inst.GetData();
            SoundEvent.Trigger(SoundEventType.LobbyChangeBGM, SceneType.Lobby, SoundStateType.S_Effect, null, info.LobbyEffect, false, info.LobbyEffectVolume);
            SoundEvent.Trigger(SoundEventType.LobbyChangeBGM, SceneType.Lobby, SoundStateType.S_Music, null, false, info.LobbyMusic, 0, info.LobbyMusicVolume);
        }

        /// <summary>
        /// Any pending packet wait is cancelled before the services are unregistered. A timeout
        /// therefore cannot close the socket or raise LoginPacketFail after the state has been
        /// left.
        /// </summary>
        public void OnExit(string nextState)
        {
            // 離開登入態時重置登入畫面與相關旗標
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DoReset);
            // Clears the flags set or honoured during login, so the next state sees neither a
            // logout nor a suppressed quick login.
            Singleton<CacheData>.Inst.IsLogOut = false;
            Singleton<CacheData>.Inst.SuppressAutoQuickly = false;
            Singleton<CacheData>.Inst.GoLogin = false;
            CancelWaitPacket();
            UnRegisterService();
            
            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} [onExit]");
            EventMGR.UnSubscribe<CavLoadingEvent>(this);
            EventMGR.UnSubscribe<CanvasLoginEvent>(this);
            EventMGR.UnSubscribe<BaseServiceEvent>(this);
        }

        /// <summary>
        /// Removes the login APIs, the packet handler and the login canvases from the login service
        /// locator. The last four go through UnregisterSafe with a Type instead of the generic
        /// Unregister.
        /// </summary>
        private void UnRegisterService()
        {
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<LoginSystem>();
            
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<DeviceLoginAPI>();
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<CbtLoginAPI>();
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<GoogleLoginAPI>();
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<DiscordStateAPI>();
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<DiscordLoginAPI>();
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<FBLoginAPI>();
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<AppleLoginAPI>();
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<EmailCreateAPI>();
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<EmailVerifyAPI>();
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<EmailLoginAPI>();
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<LoginPacketHandler>();
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<EmailForgotPasswordAPI>();
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<EmailForgotPasswordVerifyAPI>();
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<CanvasTouchToStart>();
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<CanvasLogin>();
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<CanvasLogo>();
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<CanvasGuestLogin>();
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<Login.CanvasPrivacyPolicy>();
            MonoSingleton<LoginServiceLocator>.Inst.Unregister<CanvasLoginTermsOfService>();
            MonoSingleton<LoginServiceLocator>.Inst.UnregisterSafe(typeof(CanvasLoginSelect));
            MonoSingleton<LoginServiceLocator>.Inst.UnregisterSafe(typeof(CanvasAccountLogin));
            MonoSingleton<LoginServiceLocator>.Inst.UnregisterSafe(typeof(CanvasRegister));
            MonoSingleton<LoginServiceLocator>.Inst.UnregisterSafe(typeof(CanvasForgotPassword));
        }

        public void OnUpdate()
        {
            
        }

        /// <summary>
        /// LoadingFinish hides the auth loading canvas only when the base service locator has one
        /// registered; other loading event types are ignored.
        /// </summary>
        public void OnEventTrigger(CavLoadingEvent events)
        {
            switch (events.Type)
            {
                case CavLoadingEventType.LoadingFinish:
                    if (MonoSingleton<BaseServiceLocator>.Inst.TryGetService<CanvasAuthLoading>(out var canvasAuthLoading))
                    {
                        canvasAuthLoading.HideCanvas();
                    }
                    break;
            }
        }

        /// <summary>
        /// 登入頁收到強制登出／被踢時，作廢本輪登入嘗試。
        /// </summary>
        public void OnEventTrigger(BaseServiceEvent events)
        {
            // Only TriggerLogOut is handled; every other service event returns here.
            if (events.Type != BaseServiceEventType.TriggerLogOut)
            {
                return;
            }

            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} 登入頁內登出／被踢 → 作廢登入（等待封包中={_isWaiting}）");
            // Raising LoginAborted loops back into this class's CanvasLoginEvent handler, which
            // cancels the running packet wait.
            CanvasLoginEvent.Trigger(CanvasLoginEventType.LoginAborted);
        }

        public void OnEventTrigger(CanvasLoginEvent events)
        {
            switch (events.Type)
            {
                // These events start a new login step or abort the current one, so any running
                // packet timeout is cancelled.
                case CanvasLoginEventType.DoQuickly:
                case CanvasLoginEventType.DoAgreeTos:
                case CanvasLoginEventType.DoAgreePp:
                case CanvasLoginEventType.DoCbtLogin:
                case CanvasLoginEventType.LoginAborted:
                    CancelWaitPacket();
                    break;
                // WattingPacket starts a fresh timed wait; WaitPacket cancels any earlier wait
                // first.
                case CanvasLoginEventType.WattingPacket:
                    WaitPacket().Forget();
                    break;
                case CanvasLoginEventType.LoginPacketCheck:
                    // The wait ends only when reconnect info and self info are both set and the
                    // table check passes; otherwise the timeout keeps running. It then sends a
                    // RemarkUserGet request for SkinFavorites.
                    if (Singleton<CacheData>.Inst.ReconnectInfo != null && Singleton<CacheData>.Inst.SelfInfo != null && Singleton<TableCheck>.Inst.CheckTable())
                    {
                        CancelWaitPacket();
                        Singleton<ClientSend>.Inst.RemarkUserGet("SkinFavorites");
                    }
                    break;
                case CanvasLoginEventType.LoginSocketClosed:
                    // 等待登入回應期間連線關閉時，作廢本輪登入
                    if (_isWaiting)
                    {
                        Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} 等待登入封包中 WS 關閉 → 作廢登入");
                        CanvasLoginEvent.Trigger(CanvasLoginEventType.LoginAborted);
                        // 提示玩家無法進入
                        MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult(string.Empty, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyLoginFailed), false).Forget();
                    }
                    break;
                // Picks the next state. If tutorial part 2 has started, the tutorial and game UI
                // are built and the machine goes to GameNormal. If the server allows reconnect,
                // the game UI is built and it goes to GameNormal. Otherwise it goes straight to
                // Lobby.
                case CanvasLoginEventType.Remark:
                    {
                        // 記下本輪登入嘗試序號，回呼時若已換輪則略過
                        int loginAttempt = Singleton<CacheData>.Inst.LoginAttemptSerial;
                        // A TutorialPart2Status of 1 or more takes this branch before the
                        // reconnect flag is ever checked.
                        if (Singleton<CacheData>.Inst.TutorialPart2Status >= 1)
                        {
                            Singleton<UICreationService>.Inst.CheckTutorialCreate(() =>
                            {
                                // 登入嘗試已被作廢時整條跳過
                                if (IsLoginAttemptStale(loginAttempt)) return;
                                Singleton<UICreationService>.Inst.CheckGameCreate(() =>
                                    {
                                        if (IsLoginAttemptStale(loginAttempt)) return;
                                        AuthLoadingEvent.Trigger(AuthLoadingEventType.EnterLobby);
                                        AuthLoadingEvent.Trigger(AuthLoadingEventType.ShowCanvas);
                                        AuthLoadingEvent.Trigger(AuthLoadingEventType.SetProgressbar, 100);

                                        // If the position is already Game, the transition is not
                                        // triggered again.
                                        if (Singleton<CacheData>.Inst.GetNowPosition() != NowPosition.Game)
                                        {
                                            State.Trigger(BaseServiceState.GameNormal.ToString());
                                        }
                                    }, (value) =>
                                    {
                                        if (IsLoginAttemptStale(loginAttempt)) return;
                                        // Progress is scaled by 24, so a value of 12 gives 0.5 and
                                        // a value of 24 gives 1.
                                        AuthLoadingEvent.Trigger(AuthLoadingEventType.EnterGame, value / 24f);
                                    }
                                );
                            });
                        }
                        else if (Singleton<CacheData>.Inst.ReconnectInfo != null && Singleton<CacheData>.Inst.ReconnectInfo.Reconnect)
                        {
                            // 伺服器說可重連 → 進斷線前遊戲房
                            Singleton<UICreationService>.Inst.CheckGameCreate(() =>
                                {
                                    if (IsLoginAttemptStale(loginAttempt)) return;
                                    AuthLoadingEvent.Trigger(AuthLoadingEventType.EnterLobby);
                                    AuthLoadingEvent.Trigger(AuthLoadingEventType.ShowCanvas);
                                    AuthLoadingEvent.Trigger(AuthLoadingEventType.SetProgressbar, 100);
                                    if (Singleton<CacheData>.Inst.GetNowPosition() != NowPosition.Game)
                                    {
                                        State.Trigger(BaseServiceState.GameNormal.ToString());
                                    }
                                }, (value) =>
                                {
                                    if (IsLoginAttemptStale(loginAttempt)) return;
                                    AuthLoadingEvent.Trigger(AuthLoadingEventType.EnterGame, value / 24f);
                                }
                            );
                        }
                        else
                        {
                            // This transition runs inside the event itself, so no stale-attempt
                            // check is needed.
                            State.Trigger(BaseServiceState.Lobby.ToString());
                        }
                    }
                    break;
                case CanvasLoginEventType.Default:
                case CanvasLoginEventType.DoReset:
                case CanvasLoginEventType.CloseLogo:
                case CanvasLoginEventType.CbtActivated:
                case CanvasLoginEventType.CbtLoginFailed:
                default:
                    break;
            }
        }

        void Register()
        {
            
        }

        /// <summary>
        /// 登入嘗試序號已換輪（被登出／重登作廢）時回傳 true。
        /// </summary>
        private static bool IsLoginAttemptStale(int loginAttempt)
        {
            // For example, an attempt captured as 3 while the serial is now 4 is stale and is
            // logged as 3→4; equal values mean the attempt is still current.
            if (loginAttempt == Singleton<CacheData>.Inst.LoginAttemptSerial) return false;
            Singleton<EditLog>.Inst.Log($"[BigFSM] LoginState 登入回呼略過：登入嘗試已被登出作廢（{loginAttempt}→{Singleton<CacheData>.Inst.LoginAttemptSerial}）");
            return true;
        }

        private void HideLoading(AsyncOperation v)
        {
        }

        /// <summary>
        /// Source of the running packet wait, or null when none runs; WaitPacket compares its own
        /// source with this field to tell whether it was replaced.
        /// </summary>
        private CancellationTokenSource _cancelToken;
        /// <summary>
        /// True from the start of WaitPacket until CancelWaitPacket; the socket-closed and logout
        /// handlers also read it.
        /// </summary>
        private bool _isWaiting = false;
        
        /// <summary>
        /// Time allowed for the login reply before the attempt fails, in milliseconds.
        /// </summary>
        private const int PacketTimeoutDelayMs = 5000;
        
        // 登入失敗提示的本地化鍵
        private const string LocKeyLoginFailed = "7013";

        /// <summary>
        /// Cancels any earlier wait, records the attempt serial and the current socket, then waits
        /// 5000 ms. Only a timeout that was not cancelled, still owns _cancelToken and finds the
        /// same attempt and socket goes on to hide loading, close the socket and raise
        /// LoginPacketFail.
        /// </summary>
        private async UniTaskVoid WaitPacket()
        {
            CancelWaitPacket();
            _isWaiting = true;
            
            var cts = new CancellationTokenSource();
            _cancelToken = cts;

            int loginAttempt = Singleton<CacheData>.Inst.LoginAttemptSerial;
            WebSocket ws = MonoSingleton<WebSocketService>.Inst.websocket;

            // SuppressCancellationThrow yields true on cancellation, so timedOut is true only when
            // the whole delay elapsed.
            bool timedOut = !await UniTask.Delay(PacketTimeoutDelayMs, cancellationToken: cts.Token).SuppressCancellationThrow();

            // 等待已被取消或換輪時不再處理
            if (timedOut == false || cts != _cancelToken || !_isWaiting)
            {
                return;
            }

            // The wait is cleared before the further checks, so the source is disposed on every
            // timeout path.
            CancelWaitPacket();

            // 登入嘗試已作廢或 socket 已被換置 → 僅取消
            if (IsLoginAttemptStale(loginAttempt) || !ReferenceEquals(ws, MonoSingleton<WebSocketService>.Inst.websocket))
            {
                return;
            }

            AuthLoadingEvent.Trigger(AuthLoadingEventType.LoginHideCanvas, 0);
            // The socket is closed before LoginPacketFail is raised. Because _isWaiting is already
            // false, a resulting LoginSocketClosed event raises neither LoginAborted nor the
            // failure message.
            MonoSingleton<WebSocketService>.Inst.CloseWebsocket();
            CanvasLoginEvent.Trigger(CanvasLoginEventType.LoginPacketFail);
        }

        /// <summary>
        /// Can be called repeatedly: _isWaiting is always cleared, while the source is cancelled
        /// and disposed once and then set to null.
        /// </summary>
        private void CancelWaitPacket()
        {
            _isWaiting = false;
            if (_cancelToken == null) return;
            _cancelToken.Cancel();
            _cancelToken.Dispose();
            _cancelToken = null;
        }
    }
}
