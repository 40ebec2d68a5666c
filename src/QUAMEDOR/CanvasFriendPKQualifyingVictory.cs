/*
 * Shows the victory result screen and is driven by events. A CanvasFriendPKQualifyingVictoryEvent
 * of type ShowQualifyingCanvas shows the canvas and loads the local player's Spine skins. It then
 * fills the per-round dots and collects the player's awards from GameData.Inst.TableFinishInfo,
 * hands these to modules on a Character component, and plays the result animation. Lobby,
 * fight-match, record and hide events all route to HideCanvas, which bumps a sequence counter so
 * that a show still awaiting skin loading drops its result. The buttons go back to the lobby (or
 * the next tutorial step), start another match, or open the result-data canvas, and an _isLeaving
 * flag cleared on each show lets only the first leave click act.
 */
using System;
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
using Spine.Unity;
using Cysharp.Threading.Tasks;

namespace QUAMEDOR
{
    /// <summary>
    /// CanvasFriendPKQualifyingVictory - 勝利結算畫面
    /// 同時支援：交友 PK / 排位賽 / 非交友模式
    /// </summary>
    public class CanvasFriendPKQualifyingVictory : BaseUIController, IEventListener<CanvasFriendPKQualifyingVictoryEvent>
        , IEventListener<RecordEvent>
        , IEventListener<FightMatchCharacterEvent>
        , IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Round-dot sprites, indexed directly by a player's per-round ResultType; a value outside
        /// 0..Length-1 leaves that dot hidden.
        /// </summary>
        [SerializeField] private Sprite[] _spriteRound;
        /// <summary>
        /// Character component on this canvas; its award, award-animation and fraction-animation
        /// modules do the drawing. It is created and initialized in InitializeUI.
        /// </summary>
        private Character _characterVictory;
        private GameObject _resultFraction;
        private GameObject _resultAward;
        private GameObject btn_BackLobby;
        private GameObject btn_Again;
        private GameObject btn_ResultData;
        /// <summary>
        /// Awards revealed after the animation: the player's own awards first, then activity
        /// awards. The list is rebuilt on every show.
        /// </summary>
        private List<ResultAward> _resultAwardList = new List<ResultAward>();
        /// <summary>
        /// Set by the first leave click and cleared by ShowCanvas, so a double tap on back or again
        /// runs the leave logic only once.
        /// </summary>
        private bool _isLeaving;
        /// <summary>
        /// Incremented by every HideCanvas. A show captures it before awaiting and gives up if the
        /// value has changed.
        /// </summary>
        private int _showSeq = 0;

        /// <summary>
        /// The three round dots in progress-bar order, Round1 to Round3, so at most three round
        /// results are ever shown.
        /// </summary>
        private Image[] _rounds;
        private Image _imgRound1;
        private Image _imgRound2;
        private Image _imgRound3;

        #region temporarily add
        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.SelectType:
                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// A fight-match out effect hides this canvas; GoTutorialStep2 sends that event itself when
        /// the tutorial moves on from this screen.
        /// </summary>
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            switch (events.Type)
            {
                case FightMatchCharacterEventType.OnMatchOutEffect:
                    HideCanvas();
                    break;
            }
        }
        #endregion

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            // Re-arms the leave buttons for the new showing.
            _isLeaving = false;
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            // Invalidates any show still awaiting LoadSkin. For example, a show captures 4, a hide
            // during loading makes it 5, and the show returns right after its await.
            _showSeq++;
            _resultAward.SetActive(false);
            btn_Again.SetActive(false);
            btn_BackLobby.SetActive(false);
            btn_ResultData.SetActive(false);
            // The modules are reset so that a later show starts from an empty award list and
            // fraction animation.
            _characterVictory?.FindModule<ResultAwardModule>()?.ResetModule();
            _characterVictory?.FindModule<FriendPKResultFractionAnimationModule>()?.ResetModule();
            _characterVictory?.FindModule<FriendPKResultFractionAnimationModule>()?.ResetModule();
        }

        /// <summary>
        /// This handler is async void because skin loading is awaited inside it; whoever triggers
        /// the event does not wait for the show to finish.
        /// </summary>
        public async void OnEventTrigger(CanvasFriendPKQualifyingVictoryEvent events)
        {
            switch (events.Type)
            {
                case CanvasFriendPKQualifyingVictoryEventType.HideCanvas:
                    HideCanvas();
                    break;

                case CanvasFriendPKQualifyingVictoryEventType.ShowQualifyingCanvas:
                    ShowCanvas();
                    // Both labels are looked up by name on each show and left untouched if
                    // missing; the second label keeps its old text when the localized string is
                    // empty.
                    var mobileWin = Utilities.Select(RootTransformCache, transform, "txt_Round")?.GetComponent<Text>();
                    if (mobileWin != null)
                    {
                        mobileWin.text = LocalizationMGR.Inst.GetLocalizedString("8208");
                    }

                    var mobileLose = Utilities.Select(RootTransformCache, transform, "txt_Black")?.GetComponent<Text>();
                    if (mobileLose != null)
                    {
                        string completeString = LocalizationMGR.Inst.GetLocalizedString("825");
                        if (!string.IsNullOrEmpty(completeString))
                        {
                            mobileLose.text = completeString;
                        }
                    }
                    // The list is cleared before the await so that a show returning early does not
                    // keep awards from a previous result.
                    _resultAwardList = new List<ResultAward>();

                    // Captured before the await and compared with _showSeq after it.
                    int localSeq = _showSeq;

                    // 載入自己的 Spine SkinData
                    List<SkeletonDataAsset> skinDataList;
                    // A failed skin load is logged and replaced by an empty list, so the result
                    // still shows, only without skins.
                    try
                    {
                        skinDataList = await LoadSkin();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                        skinDataList = new List<SkeletonDataAsset>();
                    }

                    // await 期間可能已被隱藏，需中止避免顯示舊結果
                    if (localSeq != _showSeq) return;

                    // 取自己在每局 TableResults 中的結果，用於顯示多局圓點
                    var tableResults = GameData.Inst.TableFinishInfo?.TableResults ?? new List<TableResultInfo>();
                    // Collects the own ResultType from each table, in table order. A table without
                    // Players is skipped, and a table listing the own account twice adds two
                    // entries.
                    var showTableResults = new List<int>();
                    foreach (var tr in tableResults)
                    {
                        if (tr?.Players == null) continue;
                        foreach (var p in tr.Players)
                        {
                            if (p.Account == CacheData.Inst.SelfInfo.Account)
                            {
                                showTableResults.Add(p.ResultType);
                            }
                        }
                    }

                    // 顯示多局圓點，隱藏多餘的格子
                    foreach (var img in _rounds)
                    {
                        // Every dot is hidden first so that a shorter result list than last time
                        // leaves no stale dots lit.
                        img.gameObject.SetActive(false);
                    }
                    // For example, results [1, 0] put _spriteRound[1] on Round1 and
                    // _spriteRound[0] on Round2 while Round3 stays hidden; a fourth result would
                    // be ignored.
                    for (int i = 0; i < showTableResults.Count && i < _rounds.Length; i++)
                    {
                        int r = showTableResults[i];
                        if (_spriteRound != null && r >= 0 && r < _spriteRound.Length)
                        {
                            _rounds[i].sprite = _spriteRound[r];
                            _rounds[i].gameObject.SetActive(true);
                        }
                    }

                    // 找自己（用 Account 比對）
                    Player me = null;
                    // The last matching entry wins. This match uses
                    // GameData.Inst.UserPlayerData.Account, while the round dots above use
                    // CacheData.Inst.SelfInfo.Account.
                    foreach (var p in GameData.Inst.TableFinishInfo?.Players ?? new List<Player>())
                    {
                        if (p.Account == GameData.Inst.UserPlayerData.Account) me = p;
                    }

                    // 防護：TableFinishInfo.Players 可能查無自己
                    if (me == null)
                    {
                        Debug.LogWarning($"[CanvasFriendPKQualifyingVictory] TableFinishInfo.Players 查無 Account={GameData.Inst.UserPlayerData.Account}");
                        // Without the player's own entry only the back button is offered, and the
                        // break skips awards and animation while the canvas stays shown.
                        btn_BackLobby.SetActive(true);
                        break;
                    }

                    // A copy is taken, so appending activity awards below does not grow me.Awards
                    // itself.
                    _resultAwardList = me.Awards != null 
                        ? new List<ResultAward>(me.Awards) 
                        : new List<ResultAward>();

                    if (me.Activitys?.Count > 0)
                    {
                        foreach (var ra in me.Activitys)
                        {
                            if (ra?.Awards != null)
                            {
                                foreach (var aw in ra.Awards)
                                {
                                    // Each activity award is tagged in place with its ActivityID
                                    // as text and appended after the regular awards; for example,
                                    // activity 12 gives TypeKey "12".
                                    aw.TypeKey = $"{ra.ActivityID}";
                                    _resultAwardList.Add(aw);
                                }
                            }
                        }
                    }

                    bool hasAward = false;
                    if (_resultAwardList.Count > 0)
                    {
                        hasAward = true;
                    }

                    // Every fraction animation module receives the skins, the "victory" key and
                    // the round results. SetAward runs only when there is at least one award.
                    var friendPKFractionAnimationModule = _characterVictory.FindModules<FriendPKResultFractionAnimationModule>();

                    foreach (var module in friendPKFractionAnimationModule)
                    {
                        module.SetDataMain(skinDataList, "victory", showTableResults);
                    }
                    
                    if (hasAward)
                    {
                        _characterVictory?.FindModule<ResultAwardModule>()?.SetAward(_resultAwardList);
                    }
                    // Playback starts without being awaited; the handler ends here.
                    PlaySpineAsync();
                    break;
            }
        }

        public void OnEventTrigger(RecordEvent events)
        {
            switch (events.Type)
            {
                case RecordEventType.CloseCanvasResultData:
                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// Builds the Character with the ResultFraction and ResultAward objects in
        /// AdditionalModuleList before calling Initialization. It then caches the panels, buttons
        /// and round dots. The FindModule calls elsewhere look up modules on this Character.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _characterVictory = gameObject.GetOrAddComponent<Character>();

            var resultFraction = Utilities.Select(RootTransformCache, transform, "ResultFraction");
            var resultAward = Utilities.Select(RootTransformCache, transform, "ResultAward");
            _characterVictory.AdditionalModuleList = new List<GameObject>();
            _characterVictory.AdditionalModuleList.Add(resultFraction);
            _characterVictory.AdditionalModuleList.Add(resultAward);
            _characterVictory.Initialization();

            _resultFraction = Utilities.Select(RootTransformCache, transform, "ResultFraction");
            _resultAward = Utilities.Select(RootTransformCache, transform, "ResultAward");

            btn_BackLobby = Utilities.Select(RootTransformCache, transform, "btn_BackLobby");
            // CloseHintFlash is attached to the back button's txt_Black label.
            CloseHintFlash.Attach(btn_BackLobby.transform.Find("txt_Black"));

            btn_Again = Utilities.Select(RootTransformCache, transform, "btn_Again");
            btn_ResultData = Utilities.Select(RootTransformCache, transform, "btn_ResultData");

            _imgRound1 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round1/img_RoundActive").GetComponent<Image>();
            _imgRound2 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round2/img_RoundActive").GetComponent<Image>();
            _imgRound3 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round3/img_RoundActive").GetComponent<Image>();

            _rounds = new Image[3];
            _rounds[0] = _imgRound1;
            _rounds[1] = _imgRound2;
            _rounds[2] = _imgRound3;
        }

        /// <summary>
        /// Each call adds another ClickEventWithSound to each button, so running it again would
        /// give a button a second handler.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            GameObject go_BackLobby = Utilities.Select(RootTransformCache, transform, "btn_BackLobby");
            ClickEventWithSound clickEventWithSound = go_BackLobby.AddComponent<ClickEventWithSound>();
            clickEventWithSound.OnClickCall = DoBackLobby;

            GameObject go_Again = Utilities.Select(RootTransformCache, transform, "btn_Again");
            ClickEventWithSound clickEventWithSound_a = go_Again.AddComponent<ClickEventWithSound>();
            clickEventWithSound_a.OnClickCall = OnClickAgain;

            GameObject go_ResultData = Utilities.Select(RootTransformCache, transform, "btn_ResultData");
            ClickEventWithSound clickEventWithSound_rd = go_ResultData.AddComponent<ClickEventWithSound>();
            clickEventWithSound_rd.OnClickCall = OnClickResultData;
        }

        /// <summary>
        /// The four subscriptions here match the four removals in UnregisterEvent; a new event type
        /// needs both.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CanvasFriendPKQualifyingVictoryEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasFriendPKQualifyingVictoryEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Starts with the canvas hidden and all buttons off. This relies on the buttons and panels
        /// cached by InitializeUI, and HideCanvas also bumps _showSeq here.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            btn_BackLobby.SetActive(false);
            btn_Again.SetActive(false);
            btn_ResultData.SetActive(false);
            HideCanvas();
        }

        /// <summary>
        /// Clears game state and the round results. In friend PK it then reopens the invite for the
        /// same opponent's PlayerID; otherwise it opens the qualifying match and, once that is
        /// created, ends waiting and sends the lobby there.
        /// </summary>
        private void OnClickAgain()
        {
            if (_isLeaving) return;
            _isLeaving = true;
            GameData.Inst.QuitGame();
            GameData.Inst.TableResultList.Clear();

            if (GameData.Inst.IsFriendPK)
            {
                BaseCreate.Inst.CloneInviteFriendPK(() =>
                {
                    BaseService.InviteFriendPKEvent.Trigger(BaseService.InviteFriendPKEventType.ShowInvite, GameData.Inst.EnemyPlayerData.PlayerID);
                });
            }
            else
            {
                UICreationService.Inst.OpenQualifyingFightMatch(() =>
                {
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                    LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.QualifyingFightMatch);
                });
            }
        }

        /// <summary>
        /// Marks tutorial step 2 with tutorial loading and opens the fight loading. The loading's
        /// callback sends OnMatchOutEffect, which hides this canvas, and PlayTransition. After a
        /// fixed 1000 ms delay the method starts step 2.
        /// </summary>
        private async void GoTutorialStep2()
        {
            TutorialData.Inst.TutorialStep = 2;
            TutorialData.Inst.IsShowTutorialLoading = true;
            BaseCreate.Inst.CloneFightLoading(() =>
            {
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnMatchOutEffect);
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.PlayTransition);
            });

            await UniTask.Delay(1000);

            TutorialPart2Event.Trigger(TutorialPart2Type.StartTutorialStep2);
        }

        /// <summary>
        /// QuitGame runs before any branch, including the tutorial path.
        /// </summary>
        private void DoBackLobby()
        {
            if (_isLeaving) return;
            _isLeaving = true;

            GameData.Inst.QuitGame();

            // 教學模式：透過 btn_BackLobby 按鈕推進下一步
            if (TutorialData.Inst.IsTutorial)
            {
                // During a tutorial the back button only advances it: step 1 goes to step 2, step
                // 2 starts nickname entry, other steps do nothing, and QuitRoom is not sent.
                switch (TutorialData.Inst.TutorialStep)
                {
                    case 1:
                        GoTutorialStep2();
                        break;

                    case 2:
                        TutorialPart2Event.Trigger(TutorialPart2Type.StartTutorialNickname);
                        break;
                    default:
                        break;
                }
                return;
            }

            // Outside the tutorial QuitRoom is sent in both branches; when a record was entered,
            // the EnterRecord flag is cleared first.
            if (CacheData.Inst.EnterRecord)
            {
                CacheData.Inst.EnterRecord = false;
                GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
            }
            else
            {
                GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
            }
        }

        private void OnClickResultData()
        {
            // Opens the qualifying variant of the result-data canvas. A RecordEvent of type
            // CloseCanvasResultData, handled above, hides this canvas.
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ShowCanvasQualifying);
        }

        private void Refresh()
        {
            _characterVictory.FindModule<ResultAwardModule>().Refresh();
        }

        /// <summary>
        /// Shows the back and result-data buttons at once and keeps again hidden, then plays the
        /// result sound and runs the fraction animation. Its callback opens the award panel with
        /// its animation when there are awards, otherwise hides that panel, and always shows the
        /// fraction panel.
        /// </summary>
        private void PlaySpineAsync()
        {
            btn_BackLobby.SetActive(true);
            btn_Again.SetActive(false);
            btn_ResultData.SetActive(true);

            SoundEvent.Trigger(SoundEventType.PlayUI, SceneType.CharacterRecord, SoundStateType.TheEnd, "result");

            bool hasAward = false;
            if (_resultAwardList.Count > 0)
            {
                hasAward = true;
            }

            FriendPKResultFractionAnimationModule fractionFriendPKAnimationModule = _characterVictory.FindModule<FriendPKResultFractionAnimationModule>();
            fractionFriendPKAnimationModule.PlayAnimation(hasAward, "victory", () =>
            {
                if (_resultAwardList.Count > 0)
                {
                    _resultAward.SetActive(true);
                    _characterVictory.FindModule<ResultAwardModule>().ShowModule();
                    _characterVictory.FindModule<ResultAwardAnimationModule>().PlayAnimation();
                }
                else
                {
                    _resultAward.SetActive(false);
                }
                _resultFraction.SetActive(true);
            }).Forget();
        }

        /// <summary>
        /// Starts one load per skin ID of the own account in TableAnimation.Players and waits for
        /// all of them. WhenAll keeps task order, so the list follows SkinID order; for example,
        /// SkinID [3, 7] loads "3_character" then "7_character".
        /// </summary>
        private async UniTask<List<SkeletonDataAsset>> LoadSkin()
        {
            var players = CacheData.Inst.TableAnimation.Players;
            var tasks = new List<UniTask<SkeletonDataAsset>>();

            foreach (var charge in players)
            {
                if (charge.Account == CacheData.Inst.SelfInfo.Account)
                {
                    charge.SkinID.ForEach(id =>
                    {
                        string skinId = $"{id}_character";
                        tasks.Add(LoadSkinAsync(skinId));
                    });
                }
            }

            return new List<SkeletonDataAsset>(await UniTask.WhenAll(tasks));
        }

        /// <summary>
        /// Turns the callback-based LoadDataAsset into an awaitable task. The task completes only
        /// when the callback runs, so LoadSkin waits for every callback.
        /// </summary>
        private UniTask<SkeletonDataAsset> LoadSkinAsync(string skinId)
        {
            var tcs = new UniTaskCompletionSource<SkeletonDataAsset>();

            GameSkinCacheData.Inst.LoadDataAsset(skinId, true, (v) =>
            {
                tcs.TrySetResult(v);
            });

            return tcs.Task;
        }

    }

    /// <summary>
    /// Event payload sent through EventMGR. Trigger fills one static instance and sends it, and the
    /// victory screen reads only Type.
    /// </summary>
    public struct CanvasFriendPKQualifyingVictoryEvent
    {
        public CanvasFriendPKQualifyingVictoryEventType Type;
        public Player PlayerResult;
        public List<ResultAward> Awards;

        static CanvasFriendPKQualifyingVictoryEvent _event;

        /// <summary>
        /// Arguments left out are sent as null.
        /// </summary>
        public static void Trigger(CanvasFriendPKQualifyingVictoryEventType type, Player playerResult = null, List<ResultAward> awards = null)
        {
            _event.Type = type;
            _event.PlayerResult = playerResult;
            _event.Awards = awards;
            EventMGR.SendNotify(_event);
        }
    }
}
