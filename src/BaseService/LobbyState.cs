/*
 * Runs the lobby state of a state machine. On entry it loads the lobby scene additively through
 * Addressables and sends the lobby enter packets. It then shows the lobby UI and sound, unloads
 * the previous login or game scene, and marks the lobby ready. A login-attempt serial captured at
 * entry is compared after each asynchronous wait, so a logout during loading aborts the build and
 * releases the scenes. Static fields let the static entry points ResyncAfterReconnect and
 * ResumeBattle act on the live lobby or defer until it is ready, while OnExit tears down lobby
 * services and the loading-event subscription.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Utility;
using Utility.FSM;
using Utility.Event;
using Utility.Singleton;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using BaseService;
using Addressable;

namespace BaseService
{
	public class LobbyState : IState, IEventListener<CavLoadingEvent>
	{
		public FSState State { get; set; }

		/// <summary>
		/// Set true only near the end of the scene-load callback, after NowState becomes Lobby, and
		/// cleared in OnExit; the static entry points check it before acting.
		/// </summary>
		public static bool IsReady { get; private set; }

		/// <summary>
		/// The most recently entered instance; ResumeBattle captures it and later compares it so a
		/// callback belonging to an earlier entry does nothing.
		/// </summary>
		private static LobbyState _current;

		public LobbyState()
		{
			Register();
		}

		public void OnEnter(string prevState)
		{
			EditLog.Inst.Log("[BigFSM] " + GetType().Name + " [onEnter]");
			_current = this;
			EventMGR.Subscribe<CavLoadingEvent>(this);
			TutorialSimulationEvent.Trigger(TutorialSimulationEventType.ResetTutorial, null, TargetMethod.TutorialStart, false, null, null, null, null, null, 0, null, 0, null, null, 0, 0, 0, 0, 0, 0, 0, true);

			// Each clone call runs its callback after the previous one, so the quit progress is
			// set to 0.35 only after all three are created; later steps raise it to 0.6, 0.9 and
			// 1.0.
			BaseCreate.Inst.CloneQualifyingRoundMatchCharacter(delegate
			{
				BaseCreate.Inst.CloneFightMatchCharacter(delegate
				{
					BaseCreate.Inst.CloneFightLoading(delegate
					{
						FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.SetQuitProgress, 0, false, false, false, 0, false, 0.35f);
					});
				});
			});
			// Captured before the scene load so the completion handler can tell whether a logout
			// or a new login attempt happened while it waited, and which login scene to release on
			// abort.
			var loginAttempt = CacheData.Inst.LoginAttemptSerial;
			var fromLogin = CacheData.Inst.NowState == BaseServiceState.Login;
			var loginSceneHandle = MonoSingleton<AddressableConfig>.Inst.SceneHandleLogin;
			MonoSingleton<AddressableConfig>.Inst.SceneHandleLobby = Addressables.LoadSceneAsync(MonoSingleton<AddressableConfig>.Inst.Lobby, LoadSceneMode.Additive);
			// The handler is async, so the serial and logout checks are repeated after the await
			// of the enter packets.
			MonoSingleton<AddressableConfig>.Inst.SceneHandleLobby.Completed += async handle =>
			{
				// 等待大廳場景期間若已登出，本次進入即視為失效。
				if (loginAttempt != CacheData.Inst.LoginAttemptSerial || CacheData.Inst.IsLogOut)
				{
					EditLog.Inst.Log("[BigFSM] LobbyState 載入完成但已登出 → 中止大廳建立、釋放場景");
					AbortLobbyBuild(handle, fromLogin, loginSceneHandle);
					return;
				}

				BaseCreate.Inst.CloneFightLoading(delegate
					{
						FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.SetQuitProgress, 0, false, false, false, 0, false, 0.6f);
					});
				var prevState = CacheData.Inst.NowState;
				// Gets -1 unless the lobby is entered from GameNormal, so the switch at the end of
				// loading then matches no case.
				CacheData.Inst.PrevCardGameType = (prevState == BaseServiceState.GameNormal) ? CacheData.Inst.GetCardGameType() : -1;
				// Takes at least 30 frames because of the two 15-frame delays inside.
				await SendEnterPackets();
				if (loginAttempt != CacheData.Inst.LoginAttemptSerial || CacheData.Inst.IsLogOut)
				{
					EditLog.Inst.Log(string.Format("[BigFSM] LobbyState 送進大廳封包期間已登出（序號 {0}→{1}）→ 中止大廳建立、釋放場景", loginAttempt, CacheData.Inst.LoginAttemptSerial));
					AbortLobbyBuild(handle, fromLogin, loginSceneHandle);
					return;
				}
				FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.UpdateData, 0, false, false, false, 0, false, 0f);
				GameCanvasEvent.Trigger(GameCanvasEventType.HideCanvas);
				LobbyCanvasEvent.Trigger(LobbyCanvasEventType.ShowCanvas, 0, StoreTarget.None);
				BaseCreate.Inst.CloneFightLoading(delegate
				{
					FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.SetQuitProgress, 0, false, false, false, 0, false, 0.9f);
				});
				LoginCanvasEvent.Trigger(LoginCanvasEventType.HideCanvas);
				CacheData.Inst.SetNowPosition(NowPosition.Lobby);

				SoundEvent.Trigger(SoundEventType.Normal, SceneType.Lobby, SoundStateType.Decorate, null, LocalConfig.Inst.GetData().LobbyEffect, false, LocalConfig.Inst.GetData().LobbyEffectVolume, 0, false);
				SoundEvent.Trigger(SoundEventType.Normal, SceneType.Lobby, SoundStateType.SingleBGM, null, false, LocalConfig.Inst.GetData().LobbyMusic, 0, LocalConfig.Inst.GetData().LobbyMusicVolume, false);

				// 場景物件已掛上本場景，原子切換前釋放上一個場景，避免畫面空窗。
				switch (CacheData.Inst.NowState)
				{
					case BaseServiceState.Login:
						MonoSingleton<AddressableConfig>.Inst.UnloadSceneAsync(loginSceneHandle);
						break;
					case BaseServiceState.GameNormal:
						MonoSingleton<AddressableConfig>.Inst.UnloadSceneAsync(MonoSingleton<AddressableConfig>.Inst.SceneHandleGameNormal);
						break;
				}
				CacheData.Inst.NowState = BaseServiceState.Lobby;
				IsReady = true;

				if (prevState == BaseServiceState.GameNormal)
				{
					// Card game type 4 reopens the main story and 41 the plot; any other value
					// stays on the plain lobby.
					switch (CacheData.Inst.PrevCardGameType)
					{
						case 4:
							UICreationService.Inst.OpenMainStory(() =>
							{
								LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.FocusMainStory);
							});
							break;
						case 41:
							LobbyCreate.Inst.ClonePlot(() =>
							{
								LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Plot);
							});
							break;
					}
				}
				// The loading canvas is hidden only if the same login attempt is still active, but
				// the steps after it run either way.
				await GarbageCollectionRunner.WaitIdleAsync(3000);
				if (loginAttempt == CacheData.Inst.LoginAttemptSerial && !CacheData.Inst.IsLogOut)
					AuthLoadingEvent.Trigger(AuthLoadingEventType.HideCanvas);
				AnalyticsLoadingTracker.Complete("lobby", success: true);
				BaseCreate.Inst.CloneFightLoading(delegate
				{
					FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.SetQuitProgress, 0, false, false, false, 0, false, 1.0f);
					FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.FinishQuitTransition, 0, false, false, false, 0, false, 0);
				});
				FrameBasedLoadingTool.Inst.FrameBasedLoadingLobby();
				AtlasBindingDiagnostics.ScanAndRepairDelayed("LobbyLoaded");
				// Runs after IsReady is true, so a deferred battle resume or a resync can act on
				// the finished lobby.
				ResumeConnectionAfterEnter();
				TryResumePendingBattle();
			};
		}

		public void OnExit(string nextState)
		{
			CacheData.Inst.IsFirstOpenLobby = false;
			// Cleared first so the static entry points stop treating the lobby as live while its
			// services are being unregistered.
			IsReady = false;
			Lobby.LobbyLoginPopupQueue.Reset();
			if (MonoSingleton<BaseServiceLocator>.Inst.TryGetService<CanvasFriendRequestNotify>(out var _notify) && _notify != null)
				_notify.OnLeaveLobby();
			Lobby.SocietiesDispatchTimer.Stop();
			Lobby.FriendInfoUpdateComment.ClearPendingAddTip();
			ThemeSeasonNet.DropPageCallbacks();
			MonoSingleton<Lobby.LobbyServiceLocator>.Inst.Unregister<Lobby.LobbySystem>();
			MonoSingleton<Lobby.LobbyServiceLocator>.Inst.Unregister<EmailCreateAPI>();
			MonoSingleton<Lobby.LobbyServiceLocator>.Inst.Unregister<EmailVerifyAPI>();
			MonoSingleton<Lobby.LobbyServiceLocator>.Inst.Unregister<DiscordStateAPI>();
			MonoSingleton<Lobby.LobbyServiceLocator>.Inst.Unregister<Lobby.LobbyPacketHandler>();
			EditLog.Inst.Log("[BigFSM] " + GetType().Name + " [onExit]");
			EventMGR.UnSubscribe<CavLoadingEvent>(this);
		}

		public void OnUpdate()
		{
		}

		private void Register()
		{
		}

		/// <summary>
		/// Set when ResumeBattle is called before the lobby is ready; consumed by
		/// TryResumePendingBattle at the end of loading or cleared by ClearPendingBattleResume.
		/// </summary>
		private static bool _pendingBattleResume;
		/// <summary>
		/// Day of the last enter-packet send; the default value means none was sent, so no day
		/// change is reported.
		/// </summary>
		private static DateTime _enterPacketsDay;
		/// <summary>進廳封包送出期間 WS 未連上 → 恢復連線後重送進廳封包。</summary>
		private static bool _enterPacketsDropped;

		/// <summary>
		/// Acts only when the lobby is ready, logged in, in Lobby and the socket is open. For
		/// example, if packets were sent one day and the reconnect happens the next, the full enter
		/// packets are resent and the monthly sign state is requested; otherwise only SelfVersion
		/// is sent. Red points are refreshed through an existing CanvasLobby, else by requesting
		/// the mail list.
		/// </summary>
		public static void ResyncAfterReconnect()
		{
			if (!IsReady || CacheData.Inst.IsLogOut ||
			    CacheData.Inst.NowState != BaseServiceState.Lobby)
				return;
			if (WebSocketService.Inst == null || !WebSocketService.Inst.IsOpen)
				return;
			var today = SeasonTime.DateOf(SeasonTime.NowMs());
			var dayChanged = _enterPacketsDay != default(DateTime) && today != _enterPacketsDay;
			if (dayChanged || _enterPacketsDropped)
			{
				SendEnterPackets().Forget();
				if (dayChanged)
					Lobby.MonthlySignEntry.RequestState();
			}
			else
			{
				ClientSend.Inst.SelfVersion();
			}
			ClientSend.Inst.SelfPrizeType(PrizeTable.Inst.GetSelfPrizeTypes(SeasonTime.NowMs()));
			Lobby.CanvasLobby _canvasLobby;
			if (MonoSingleton<Lobby.LobbyServiceLocator>.Inst
			    .TryGetService<Lobby.CanvasLobby>(out _canvasLobby) && _canvasLobby != null)
			{
				// Existing CanvasLobby instance rechecks its red points.
				_canvasLobby.RefreshRedPointsAfterReconnect();
				return;
			}
			ClientSend.Inst.MailList("RedPoint"); // 郵件
		}

		/// <summary>
		/// Returns quietly on logout or while TutorialPart2Status is nonzero, and defers through
		/// _pendingBattleResume when the lobby is not ready. The final callback re-checks logout,
		/// readiness, the captured instance and the reconnect flag before switching to GameNormal.
		/// </summary>
		public static void ResumeBattle()
		{
			if (CacheData.Inst.IsLogOut) return;
			if (CacheData.Inst.TutorialPart2Status != 0)
				return;
			if (!IsReady || _current == null ||
				CacheData.Inst.NowState != BaseServiceState.Lobby)
			{
				_pendingBattleResume = true;
				return;
			}
			_pendingBattleResume = false;
			if (CacheData.Inst.ReconnectInfo == null)
				CacheData.Inst.ReconnectInfo = new ReconnectInfo();
			CacheData.Inst.ReconnectInfo.Reconnect = true;
			Lobby.SocietiesRoom.LeaveForBattle();
			var state = _current;
			BaseCreate.Inst.CloneQualifyingRoundMatchCharacter(delegate
			{
				BaseCreate.Inst.CloneFightMatchCharacter(delegate
				{
					BaseCreate.Inst.CloneFightLoading(delegate
					{
						UICreationService.Inst.CheckGameCreate(delegate
						{
							if (CacheData.Inst.IsLogOut || !IsReady || !ReferenceEquals(_current, state))
								return;
							if (CacheData.Inst.ReconnectInfo == null ||
								!CacheData.Inst.ReconnectInfo.Reconnect)
								return;
							AuthLoadingEvent.Trigger(AuthLoadingEventType.EnterLobby);
							AuthLoadingEvent.Trigger(AuthLoadingEventType.ShowCanvas);
							AuthLoadingEvent.Trigger(AuthLoadingEventType.SetProgressbar, 100f);
							state.State.Trigger(BaseServiceState.GameNormal.ToString());
						}, (progress) =>
						{
							// Progress is scaled by 24, so a progress of 12 is reported as 0.5.
							AuthLoadingEvent.Trigger(AuthLoadingEventType.EnterGame, progress/24f);
						});
					});
				});
			});
		}

		public static void ClearPendingBattleResume()
		{
			_pendingBattleResume = false;
		}

		/// <summary>
		/// Sends the enter requests in three batches separated by 15 frames and records whether the
		/// socket was closed at the start or before a later batch; the flag is reassigned on every
		/// call, so a resend from ResyncAfterReconnect clears it when the socket is open.
		/// </summary>
		private static async UniTask SendEnterPackets()
		{
			_enterPacketsDay = SeasonTime.DateOf(SeasonTime.NowMs());
			_enterPacketsDropped = !IsWsOpen();
			var characterIds = new List<int>();
			foreach (var character in CharacterTable.Inst.GetAllCharacters())
				characterIds.Add(character.CHARACTERS_ID);
			Lobby.LobbyLoginPopupQueue.BeginLobbyEnter(Lobby.MonthlySignEntry.Available);
			ThemeSeasonLoginBonusPopup.TryQueue();
			ClientSend.Inst.SelfVersion();
			// System conditions are skipped while a guide runs or its point lies between 1 and
			// 8398; for example, point 5 skips the request and 8399 sends it.
			var guideRunning = CacheData.Inst.IsGuideRunning ||
				(CacheData.Inst.GuideStatePoint > 0 && CacheData.Inst.GuideStatePoint < 8399);
			if (!guideRunning)
				ClientSend.Inst.SystemCondition();
			ClientSend.Inst.FriendList("CacheData");
			ClientSend.Inst.BlacklistList("CacheData");
			ClientSend.Inst.GroupRankPrizeList(CacheData.Inst.SeasonID, "Cache");
			ClientSend.Inst.RemarkCharacterGet(characterIds, "");
			ClientSend.Inst.FightingRecordList();
			ClientSend.Inst.MissionNewbieList("RedPoint");
			ClientSend.Inst.ActivityList();
			ClientSend.Inst.ChapterMainList(new List<string>(), "Cache");
			await UniTask.DelayFrame(15);
			if (!IsWsOpen())
				_enterPacketsDropped = true;
			ClientSend.Inst.CardGameList();
			await UniTask.DelayFrame(15);
			if (!IsWsOpen())
				_enterPacketsDropped = true;
			ClientSend.Inst.ChapterCharacterList(new List<string>(), "Cache");
		}

		private static bool IsWsOpen()
		{
			return WebSocketService.Inst != null && WebSocketService.Inst.IsOpen;
		}

		/// <summary>
		/// Marks the lobby load for retry in analytics and releases the lobby scene; the login
		/// scene is released only when this entry came from Login and its handle is still valid.
		/// </summary>
		static void AbortLobbyBuild(AsyncOperationHandle<SceneInstance> lobbyHandle, bool unloadLoginScene, AsyncOperationHandle<SceneInstance> loginSceneHandle)
		{
			AnalyticsLoadingTracker.Retry("lobby");
			MonoSingleton<AddressableConfig>.Inst.UnloadSceneAsync(lobbyHandle);
			if (unloadLoginScene && loginSceneHandle.IsValid())
				MonoSingleton<AddressableConfig>.Inst.UnloadSceneAsync(loginSceneHandle);
		}

		/// <summary>
		/// Clears the flag before calling ResumeBattle so that call can set it again if the lobby
		/// is still not ready.
		/// </summary>
		static void TryResumePendingBattle()
		{
			if (!_pendingBattleResume)
				return;
			_pendingBattleResume = false;
			ResumeBattle();
		}

		/// <summary>
		/// Only LoadingFinish is handled, and only between OnEnter and OnExit while subscribed.
		/// </summary>
		public void OnEventTrigger(CavLoadingEvent events)
		{
			switch (events.Type)
			{
				case CavLoadingEventType.LoadingFinish:
					DoChangeState();
					break;
			}
		}

		/// <summary>
		/// GoLogin takes precedence over GoGameNormal; the flags are reset after the trigger, and
		/// when neither is set nothing happens.
		/// </summary>
		public void DoChangeState()
		{
			if (CacheData.Inst.GoLogin)
			{
				State.Trigger(BaseServiceState.Login.ToString());
				CacheData.Inst.ResetGoing();
				return;
			}
			if (CacheData.Inst.GoGameNormal)
			{
				State.Trigger(BaseServiceState.GameNormal.ToString());
				CacheData.Inst.ResetGoing();
				return;
			}
		}

		/// <summary>
		/// With an open socket it only resyncs when enter packets were dropped; it starts no
		/// reconnect while the socket is connecting or the reachability manager is already
		/// reconnecting.
		/// </summary>
		private static void ResumeConnectionAfterEnter()
		{
			// 大廳就緒時 WS 未連上 → 補發重連請求。
			if (CacheData.Inst.IsLogOut || WebSocketService.Inst == null)
				return;
			if (WebSocketService.Inst.IsOpen)
			{
				// 進廳封包送出期間曾掉線 → 補一次同步。
				if (_enterPacketsDropped)
					ResyncAfterReconnect();
				return;
			}
			var _wsState = WebSocketService.Inst.GetWebSocketState();
			if (_wsState == NativeWebSocket.WebSocketState.Connecting)
				return;  // 已在連線中
			var _net = default(CanvasNetworkReachabilityMGR);
			if (MonoSingleton<BaseServiceLocator>.Inst.TryGetService<CanvasNetworkReachabilityMGR>(out _net)
				&& _net.IsReconnecting)
				return;  // 本輪重連已在進行中，不重複啟動
			EditLog.Inst.Log("[BigFSM] LobbyState 大廳就緒但 WS 未連上 → 補發重連");
			WebSocketService.Inst.ReconnectDeadConnection("LobbyEnter");
		}
	}
}
