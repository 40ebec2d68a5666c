/*
 * Shows the tie result screen for a qualifying or friend match. A show event localizes two labels
 * and awaits the Spine skeleton assets for the local player's skins. It then reads the finished
 * table to fill up to three round markers and merges the player's awards with activity awards.
 * These go to character modules that play the score animation and then reveal the award panel.
 * Each HideCanvas bumps a sequence counter so a show still loading skins stops early, and both
 * leave buttons share a flag that only ShowCanvas clears.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace QUAMEDOR
{
	/// <summary>
	/// 決定戰打平結果頁：顯示局序圖、分數動畫與獎品。
	/// </summary>
	public class CanvasFriendPKQualifyingTie : BaseUIController, IEventListener<CanvasFriendPKQualifyingTieEvent>, IEventListener<RecordEvent>,
		IEventListener<FightMatchCharacterEvent>, IEventListener<LobbyEvent>
	{
		/// <summary>
		/// Indexed by a round's ResultType; a type outside the array leaves that round marker
		/// hidden.
		/// </summary>
		[SerializeField] private Sprite[] _spriteRound;
		Character _characterTie;
		GameObject _resultFraction;
		GameObject _resultAward;
		GameObject btn_BackLobby;
		GameObject btn_Again;
		GameObject btn_ResultData;
		bool _isLeaving = false;   // 防 Leave 連點序列競爭
		int _showSeq = 0;          // HideCanvas 時遞增，避免載入完成後殘局
		/// <summary>
		/// The three round marker images in display order; index i shows the i-th collected
		/// ResultType.
		/// </summary>
		Image[] _rounds;
		Image _imgRound1;
		Image _imgRound2;
		Image _imgRound3;
		/// <summary>
		/// Showing the lobby, the match-out effect and showing the record all end in HideCanvas,
		/// which also cancels any show still loading.
		/// </summary>
		public void OnEventTrigger(LobbyEvent events)
		{
			if (events.Type == LobbyEventType.ShowLobby)
			{
				HideCanvas();
			}
		}

		public void OnEventTrigger(FightMatchCharacterEvent events)
		{
			if (events.Type == FightMatchCharacterEventType.OnMatchOutEffect)
			{
				HideCanvas();
			}
		}

		public override void ShowCanvas()
		{
			base.ShowCanvas();
			_isLeaving = false;

		}

		public override void HideCanvas()
		{
			base.HideCanvas();
			// A show awaiting LoadSkin compares its captured value against this and returns, so it
			// never fills a hidden canvas.
			_showSeq++;
			if (_resultAward != null)
			{
				_resultAward.SetActive(false);
			}
			// These buttons come from InitializeUI, so HideCanvas relies on it having run;
			// resetting buttons and modules gives the next show a clean screen.
			btn_Again.SetActive(false);
			btn_BackLobby.SetActive(false);
			btn_ResultData.SetActive(false);
			_characterTie?.FindModule<ResultAwardModule>()?.ResetModule();
			_characterTie?.FindModule<FriendPKResultFractionAnimationModule>()?.ResetModule();
			_characterTie?.FindModule<FriendPKResultFractionAnimationModule>()?.ResetModule();

		}

		/// <summary>
		/// Being async void, control returns to the event sender at the first await, and everything
		/// after LoadSkin runs once the skins finish.
		/// </summary>
		public async void OnEventTrigger(CanvasFriendPKQualifyingTieEvent events)
		{
			switch (events.Type)
			{
				case CanvasFriendPKQualifyingTieEventType.ShowQualifyingCanvas:
					ShowCanvas();
					var round = Utilities.Select(RootTransformCache, this.transform, "txt_Round")?.GetComponent<Text>();
					if (round != null)
					{
						round.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8208");
					}
					var black = Utilities.Select(RootTransformCache, this.transform, "txt_Black")?.GetComponent<Text>();
					if (black != null)
					{
						var blackStr = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("825");
						if (!string.IsNullOrEmpty(blackStr))
							black.text = blackStr;
					}

					// Cleared before the await so a show that stops early does not keep the
					// previous result's awards.
					_resultAwardList = new List<ResultAward>();
					// Example: the show captures 4; a hide while loading makes _showSeq 5, so the
					// check after the await returns.
					int selfSeq = _showSeq;
					List<Spine.Unity.SkeletonDataAsset> finalMatchDataAsset;
					try
					{
						finalMatchDataAsset = await LoadSkin();
					}
					catch (System.Exception ex)
					{
						Debug.LogException(ex);
						finalMatchDataAsset = new List<Spine.Unity.SkeletonDataAsset>();
					}
					if (selfSeq != _showSeq) return;
					// Missing finish info gives an empty list, which leaves every round marker
					// hidden.
					var tableResults = Singleton<GameData>.Inst.TableFinishInfo?.TableResults ?? new List<TableResultInfo>();
					// 收集每個半場中自己的 ResultType。
					var roundTypes = new List<int>();
					// Entries follow TableResults order, so the first matching table result drives
					// the first marker.
					foreach (var tr in tableResults)
					{
						if (tr?.Players != null)
						{
							foreach (var p in tr.Players)
							{
								if (p.Account == Singleton<CacheData>.Inst.SelfInfo.Account)
								{
									roundTypes.Add(p.ResultType);
								}
							}
						}
					}
					// 設定局序方塊圖片。
					foreach (var ro in _rounds)
					{
						ro.gameObject.SetActive(false); // reset visibility
					}
					// Types beyond three are ignored; e.g. types [0,2] show Round1 with
					// _spriteRound[0] and Round2 with _spriteRound[2], and Round3 stays hidden.
					for (int i = 0; i < roundTypes.Count && i < _rounds.Length; i++)
					{
						var t = roundTypes[i];
						if (_spriteRound != null && t >= 0 && t < _spriteRound.Length)
						{
							_rounds[i].sprite = _spriteRound[t];
							_rounds[i].gameObject.SetActive(true);
						}
					}

					var selfPlayer = (Player)null;
					// If several players match the account, the last one is kept.
					foreach (var p in Singleton<GameData>.Inst.TableFinishInfo?.Players ?? new List<Player>())
					{
						if (p.Account == Singleton<GameData>.Inst.UserPlayerData.Account)
							selfPlayer = p;
					}
					// Without the player's own result only the back-to-lobby button appears and no
					// animation plays.
					if (selfPlayer == null)
					{
						Debug.LogWarning($"[CanvasFriendPKQualifyingTie] TableFinishInfo.Players 查無 Account={Singleton<GameData>.Inst.UserPlayerData.Account}");
						btn_BackLobby.SetActive(true);
						return;
					}
					// selfPlayer.Awards 與 selfPlayer.Activitys 內的獎品一起放進 _resultAwardList。
					_resultAwardList = selfPlayer.Awards != null ? new List<ResultAward>(selfPlayer.Awards) : new List<ResultAward>();
					if (selfPlayer.Activitys != null && selfPlayer.Activitys.Count > 0)
					{
						foreach (var act in selfPlayer.Activitys)
						{
							if (act?.Awards != null)
							{
								foreach (var award in act.Awards)
								{
									// Each activity award is tagged with its activity ID as
									// TypeKey on the award object itself, then appended after the
									// plain awards.
									award.TypeKey = $"{act.ActivityID}";
									_resultAwardList.Add(award);
								}
							}
						}
					}
					var isAwards = false;
					if (_resultAwardList.Count > 0) isAwards = true;

					// Every score animation module gets the same skin assets, the "tie" mode and
					// the round types.
					foreach (var Fraction in _characterTie.FindModules<FriendPKResultFractionAnimationModule>())
					{
						Fraction.SetDataMain(finalMatchDataAsset, "tie", roundTypes);
					}
					if (isAwards)
					{
						// The award module only receives data when there is at least one award.
						_characterTie.FindModule<ResultAwardModule>().SetAward(_resultAwardList);
					}
					// Not awaited: it sets the buttons and starts the animation, and the award
					// panel appears from the animation's callback.
					PlaySpineAsync();
					break;
				case CanvasFriendPKQualifyingTieEventType.HideCanvas:
					HideCanvas();
					break;
			}
		}


		public void OnEventTrigger(RecordEvent events)
		{
			if (events.Type == RecordEventType.ShowRecord)
			{
				this.HideCanvas();
			}
		}
		protected override void InitializeUI()
		{
			base.InitializeUI();
			// The character hosts the modules; both panels are added as extra module sources
			// before Initialization so FindModule can reach their modules.
			this._characterTie = this.gameObject.GetOrAddComponent<Character>();
			var resultFractionF = Utilities.Select(RootTransformCache, this.transform, "ResultFraction");
			var resultAwardF = Utilities.Select(RootTransformCache, this.transform, "ResultAward");
			this._characterTie.AdditionalModuleList = new List<GameObject>();
			this._characterTie.AdditionalModuleList.Add(resultFractionF);
			this._characterTie.AdditionalModuleList.Add(resultAwardF);
			this._characterTie.Initialization();
			this._resultFraction = Utilities.Select(RootTransformCache, this.transform, "ResultFraction");
			this._resultAward = Utilities.Select(RootTransformCache, this.transform, "ResultAward");
			this.btn_BackLobby = Utilities.Select(RootTransformCache, this.transform, "btn_BackLobby");
			CloseHintFlash.Attach(btn_BackLobby.transform.Find("txt_Black"));
			this.btn_Again = Utilities.Select(RootTransformCache, this.transform, "btn_Again");
			this.btn_ResultData = Utilities.Select(RootTransformCache, this.transform, "btn_ResultData");
			_imgRound1 = Utilities.Select(RootTransformCache, this.transform, "RoundProgressBar/Round1/img_RoundActive").GetComponent<Image>();
			_imgRound2 = Utilities.Select(RootTransformCache, this.transform, "RoundProgressBar/Round2/img_RoundActive").GetComponent<Image>();
			_imgRound3 = Utilities.Select(RootTransformCache, this.transform, "RoundProgressBar/Round3/img_RoundActive").GetComponent<Image>();
			// A fixed three slots, matching Round1 to Round3 under RoundProgressBar.
			_rounds = new Image[3];
			_rounds[0] = _imgRound1;
			_rounds[1] = _imgRound2;
			_rounds[2] = _imgRound3;
		}

		protected override void InitializeUIClickEvent()
		{
			base.InitializeUIClickEvent();
			Utilities.Select(RootTransformCache, this.transform, "btn_BackLobby").AddComponent<ClickEventWithSound>().OnClickCall = this.DoBackLobby;
			Utilities.Select(RootTransformCache, this.transform, "btn_Again").AddComponent<ClickEventWithSound>().OnClickCall = this.OnClickAgain;
			Utilities.Select(RootTransformCache, this.transform, "btn_ResultData").AddComponent<ClickEventWithSound>().OnClickCall = this.OnClickResultData;
		}

		protected override void RegisterEvent()
		{
			base.RegisterEvent();
			EventMGR.Subscribe<CanvasFriendPKQualifyingTieEvent>(this);
			EventMGR.Subscribe<RecordEvent>(this);
			EventMGR.Subscribe<FightMatchCharacterEvent>(this);
			EventMGR.Subscribe<LobbyEvent>(this);
		}

		protected override void UnregisterEvent()
		{
			base.UnregisterEvent();
			EventMGR.UnSubscribe<CanvasFriendPKQualifyingTieEvent>(this);
			EventMGR.UnSubscribe<RecordEvent>(this);
			EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
			EventMGR.UnSubscribe<LobbyEvent>(this);
		}
		protected override void InitializeData()
		{
			base.InitializeData();
			btn_BackLobby.SetActive(false);
			btn_Again.SetActive(false);
			btn_ResultData.SetActive(false);
			// Starting hidden also bumps _showSeq and resets the modules before any show.
			HideCanvas();
		}

		/// <summary>
		/// 離開結果頁：走 GameEventType.QuitRoom 回大廳。
		/// </summary>
		private void DoBackLobby()
		{
			// Only ShowCanvas clears this flag, so further clicks on either leave button are
			// ignored until the next show.
			if (_isLeaving) return;
			_isLeaving = true;

			Singleton<GameData>.Inst.QuitGame();
			// Both branches send QuitRoom with Null; coming from the record view also clears
			// EnterRecord first.
			if (Singleton<CacheData>.Inst.EnterRecord == true)
			{
				Singleton<CacheData>.Inst.EnterRecord = false;
				GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
			}
			else
			{
				GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
			}
		}
		/// <summary>
		/// 打開戰績：觸發 CanvasResultDataEventType.ShowCanvasQualifying。
		/// </summary>
		private void OnClickResultData()
		{
			CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ShowCanvasQualifying);
		}

		private void OnClickAgain()
		{
			if (_isLeaving) return;
			_isLeaving = true;

			Singleton<GameData>.Inst.QuitGame();
			// Previous table results are cleared so the next match starts with no rounds.
			Singleton<GameData>.Inst.TableResultList.Clear();
			// A friend match re-invites the same enemy by PlayerID after the clone callback;
			// otherwise the qualifying match UI opens, waiting ends and the lobby moves to the
			// match screen.
			if (Singleton<GameData>.Inst.IsFriendPK)
			{
				Singleton<BaseCreate>.Inst.CloneInviteFriendPK(() =>
				{
					// 約戰再來一次：重新邀請對手。
					BaseService.InviteFriendPKEvent.Trigger(BaseService.InviteFriendPKEventType.ShowInvite, Singleton<GameData>.Inst.EnemyPlayerData.PlayerID);
				});
			}
			else
			{
				Singleton<UICreationService>.Inst.OpenQualifyingFightMatch(() =>
				{
					WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
					// 回到排位配對畫面。
					LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.QualifyingFightMatch);
				});
			}
		}
		/// <summary>
		/// Asks the award module to redraw from the data it already holds.
		/// </summary>
		private void Refresh()
		{

			this._characterTie.FindModule<ResultAwardModule>().Refresh();

		}
		/// <summary>
		/// Back and result data buttons are shown at once, while play again stays hidden; the
		/// animation task is started with Forget and not awaited.
		/// </summary>
		private void PlaySpineAsync()
		{
			btn_BackLobby.SetActive(true);
			btn_Again.SetActive(false);
			btn_ResultData.SetActive(true);
			SoundEvent.Trigger(SoundEventType.Play_SFX, SceneType.Lobby, SoundStateType.GetReward, "result");
			bool callAward = false;
			if (_resultAwardList.Count > 0)
			{
				callAward = true;
			}
			// callAward tells the animation whether the award panel will follow it.
			_characterTie.FindModule<FriendPKResultFractionAnimationModule>().PlayAnimation(callAward, "tie", () =>
			{
				// The list is read again when the animation completes, so it uses the list as it
				// is at that moment.
				if (_resultAwardList.Count > 0)
				{
					_resultAward.SetActive(true);
					_characterTie.FindModule<ResultAwardModule>().ShowModule();
					_characterTie.FindModule<ResultAwardAnimationModule>().PlayAnimation();

				}
				else
				{
					_resultAward.SetActive(false);
				}
				_resultFraction.SetActive(true);

			}).Forget();


		}
		/// <summary>
		/// 載入自己裝備的 Skin 資源
		/// </summary>
		async private UniTask<List<Spine.Unity.SkeletonDataAsset>> LoadSkin()
		{
			// Only the self account's entry adds tasks; each SkinID k becomes the key
			// "k_character", e.g. 12 becomes "12_character".
			var PlayList = Singleton<CacheData>.Inst.TableAnimation.Players;
			var tasks = new List<UniTask<Spine.Unity.SkeletonDataAsset>>();
			foreach (var player in PlayList)
			{
				if (player.Account == Singleton<CacheData>.Inst.SelfInfo.Account)
				{
					player.SkinID.ForEach(k =>
					{
						var id = $"{k}_character";
						tasks.Add(LoadSkinAsync(id));
					});
				}
			}
			// Results keep SkinID order; with no matching player WhenAll gets no tasks and the
			// list is empty.
			return new List<Spine.Unity.SkeletonDataAsset>(await UniTask.WhenAll(tasks));
		}

		private UniTask<Spine.Unity.SkeletonDataAsset> LoadSkinAsync(string skinId)
		{
			var tcs = new UniTaskCompletionSource<Spine.Unity.SkeletonDataAsset>();
			// The completion source turns the loader's callback into an awaitable task;
			// TrySetResult ignores any later callback.
			Singleton<GameSkinCacheData>.Inst.LoadDataAsset(skinId, true, v => tcs.TrySetResult(v));
			return tcs.Task;
		}

		List<ResultAward> _resultAwardList = new List<ResultAward>();// 獎品列表
	}
	/// <summary>
	/// Payload for the tie screen's events; Trigger sets Type and PlayerResult and leaves Awards as
	/// it was.
	/// </summary>
	public struct CanvasFriendPKQualifyingTieEvent
	{
		public CanvasFriendPKQualifyingTieEventType Type;
		public Player PlayerResult;//系統自己
		public List<ResultAward> Awards;

		/// <summary>
		/// One shared instance is refilled on every Trigger before it is sent.
		/// </summary>
		static CanvasFriendPKQualifyingTieEvent _event;
		public static void Trigger(CanvasFriendPKQualifyingTieEventType type, Player playerResult = null)
		{
			_event.Type = type;
			_event.PlayerResult = playerResult;
			EventMGR.SendNotify(_event);
		}
	}
}
