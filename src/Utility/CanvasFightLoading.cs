/*
 * Runs the fight loading transition from FightMatchCharacterEvent messages. OnShowTransition
 * resets the per-run flags, shows the canvas and plays the Spine transition. After 500 ms it picks
 * a random background and calls CheckGame, which maps game-creation progress onto 0 to 0.95,
 * tweens to 0.95 once creation ends, and later tweens to 1 on OnGameLoadFinish or for a rematch.
 * RecordStart is raised once, only after both the transition animation and game creation have
 * finished, in either order. A separate quit path shows the transition, then tweens the bar from 0
 * toward a target that SetQuitProgress only ever raises. _loadingCts is replaced on every show and
 * cancelled on hide, failure and unregistration, which turns pending awaits and creation callbacks
 * into no-ops; all bar tweens share _fillTween.
 */
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;
using DG.Tweening;
using Cysharp.Threading.Tasks;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Other;

namespace Utility
{
    #region Canvas_FightLoading

    /// <summary>
    /// Fight Loading Canvas
    /// </summary>
    public class CanvasFightLoading : BaseUIController, IEventListener<FightMatchCharacterEvent>, IEventBase
    {
        //UI Node Names - Images
        private const string NodeImgBar = "img_bar";
        /// <summary>
        /// Three alternative backgrounds; PlayChangerScreen activates exactly one of them per run
        /// and HideCanvas deactivates all three.
        /// </summary>
        private const string NodeSpineBg1 = "spine_bg_1";
        private const string NodeSpineBg2 = "spine_bg_2";
        private const string NodeSpineBg3 = "spine_bg_3";
        private const string NodeImgValue = "img_value";      //進度條
        private const string NodeTxtValue = "txt_value";
        private const string NodeTxtValueBack = "txt_value_back";
        private const string NodeSpineLoading = "spine_loading";

        //Localization Keys
        private const string LocalizationKeyLoading = "830";

        //Animation Names
        private const string AnimLoadingScreen = "loading_screen";
        private const string AnimLoadingScreenFinish = "loading_screen_finish";

        //LoadingProgress
        private const int DelayAfterTransitionMs = 500;
        /// <summary>
        /// Creation progress is scaled onto 0..FillProgressTarget, which leaves the last 5 percent
        /// for RunToFullProgress once loading really finishes.
        /// </summary>
        private const float FillProgressTarget = 0.95f;
        /// <summary>
        /// Tween lengths in seconds: 1 s to reach 0.95, 0.5 s to fill to 1, and 0.5 s for each quit
        /// step.
        /// </summary>
        private const float FillProgressDuration = 1f;
        private const float FillFullDuration = 0.5f;
        private const float FillQuitDuration = 0.5f;

        //Number of random spine backgrounds
        private const int RandomSpineCount = 3;

        //Component References - Images
        private Image _imgValue;

        //Component References - Text
        private Text _txtValue;
        private Text _txtValueBack;

        //Data
        private int _onSelectIndex = 0;
        /// <summary>
        /// Shared by every bar tween; each method that starts a new tween kills the active one
        /// first, so two tweens never write fillAmount together.
        /// </summary>
        private Tween _fillTween;
        private bool _isAgain = false;                         //重新對戰：進度條跑到 0.95 後接著補滿
        private bool _isRecord = false;                        //本次過場是否要送 Record
        private bool _screenLoadingFinished;                   //過場動畫結束
        private bool _gameCreated;                             //遊戲元件已建立
        private bool _recordStarted;                           //已送 Record（確保只送一次）
        private bool _isQuitting = false;                      //離開進度 Quit Tween 模式
        private float _quitProgressTarget = 0f;                //離開進度目標（0~1）

        //Component References
        private SkeletonGraphic _spineLoading;
        private GameObject _imgBar;
        private GameObject _spine1;
        private GameObject _spine2;
        private GameObject _spine3;

        //讀取流程生命週期：關閉/隱藏時 Cancel
        private CancellationTokenSource _loadingCts;

        #region Event Handling

        /// <summary>
        /// 實作 IEventHandler 介面 - 處理 Fight Match Character 事件
        /// </summary>
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            switch (events.Type)
            {
                case FightMatchCharacterEventType.OpenFightMatchCharacter:
                    // Only stored here; PlayProgress reads it and clears it.
                    _isAgain = events.Again;
                    break;

                case FightMatchCharacterEventType.ScreenLoadingFinish:
                    // Raised by the animation-complete handler of a non-quit PlayChangerScreen on
                    // the same event bus; RecordStart may fire now if game creation already
                    // finished.
                    _screenLoadingFinished = true;
                    TryFireRecordStart();
                    break;

                case FightMatchCharacterEventType.OnGameLoadFinish:
                    // In tutorial mode the bar is not driven to full from here.
                    if (!TutorialData.Inst.IsTutorial)
                        RunToFullProgress();
                    break;

                case FightMatchCharacterEventType.OnSelectGroupIndex:
                    _onSelectIndex = events.SelectGroupIndex;
                    break;

                case FightMatchCharacterEventType.OnShowTransition:
                    // Resets the per-transition state so that a RecordStart decision from a
                    // previous transition cannot carry over, and empties the bar before showing
                    // it.
                    _isRecord = events.Record;
                    _screenLoadingFinished = false;
                    _gameCreated = false;
                    _recordStarted = false;
                    _imgValue.fillAmount = 0f;
                    ShowCanvas();
                    // CheckGame is passed as the callback and runs only after the 500 ms wait
                    // inside PlayChangerScreen, after the background has been chosen.
                    PlayChangerScreen(CheckGame).Forget();
                    FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnMatchOutEffect);
                    _spineLoading.gameObject.SetActive(true);
                    break;

                case FightMatchCharacterEventType.LoadingFail:
                // Both cases cancel the loading token, which stops a pending wait in
                // PlayChangerScreen and makes the CheckGame callbacks return, then reset the bar
                // via HideCanvas.
                case FightMatchCharacterEventType.HideLoading:                    
                    _isAgain = false;
                    _loadingCts?.Cancel();
                    HideCanvas();
                    break;

                case FightMatchCharacterEventType.PlayTransition:
                    // Plays the same transition without a callback or a state reset, so no game
                    // check, progress or RecordStart follows from it.
                    ShowCanvas();
                    PlayChangerScreen().Forget();
                    _spineLoading.gameObject.SetActive(true);
                    break;

                case FightMatchCharacterEventType.ShowQuitTransition:
                    // The target is reset before the animation so SetQuitProgress values from an
                    // earlier quit cannot leak into this one.
                    _isQuitting = true;
                    _quitProgressTarget = 0f;
                    ShowCanvas();
                    // isQuit makes the animation-complete handler start the quit bar instead of
                    // raising ScreenLoadingFinish; IsMute skips the transition sound.
                    PlayChangerScreen(null, true, events.IsMute).Forget();
                    break;

                // ========== 離開進度 ==========

                case FightMatchCharacterEventType.SetQuitProgress:
                    SetQuitProgressTarget(events.Progress);
                    break;

                case FightMatchCharacterEventType.FinishQuitTransition:
                    // Leaves quit mode and hides; HideCanvas also zeroes the quit target and kills
                    // any running quit tween.
                    _isQuitting = false;
                    HideCanvas();
                    break;
            }
        }

        #endregion

        #region Override Methods

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            // Every show replaces the loading token, cancelling awaits and callbacks that belong
            // to an earlier show.
            RenewLoadingCts();
            if (CacheData.Inst.ReconnectInfo != null)
            {
                // Showing the loading screen clears the reconnect flag on any stored reconnect
                // info.
                CacheData.Inst.ReconnectInfo.Reconnect = false;
            }

            // The position is recorded as match loading only when the flow is not heading back to
            // the lobby.
            if (!CacheData.Inst.GoLobby)
            {
                CacheData.Inst.SetNowPosition(NowPosition.MatchLoading);
            }

            // Both labels get the same loading string; the second one is the text node named as
            // the back copy.
            _txtValue.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyLoading);
            _txtValueBack.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyLoading);
        }

        public override void HideCanvas()
        {
            // Hiding resets the bar to empty and leaves quit mode, so the next show starts from a
            // clean bar.
            base.HideCanvas();
            _spine1.SetActive(false);
            _spine2.SetActive(false);
            _spine3.SetActive(false);

            _imgBar.SetActive(false);
            _imgValue.fillAmount = 0f;

            _isQuitting = false;
            _quitProgressTarget = 0f;

            // IsActive is checked because a tween that has completed or been killed may already be
            // invalid.
            if (_fillTween != null && _fillTween.IsActive())
            {
                _fillTween.Kill();
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _imgBar = RootTransformCache.Select(transform, NodeImgBar).gameObject;
            _spine1 = RootTransformCache.Select(transform, NodeSpineBg1).gameObject;
            _spine2 = RootTransformCache.Select(transform, NodeSpineBg2).gameObject;
            _spine3 = RootTransformCache.Select(transform, NodeSpineBg3).gameObject;
            _imgValue = RootTransformCache.Select(transform, NodeImgValue).GetComponent<Image>();
            _txtValue = RootTransformCache.Select(transform, NodeTxtValue).GetComponent<Text>();
            _txtValueBack = RootTransformCache.Select(transform, NodeTxtValueBack).GetComponent<Text>();
            _spineLoading = RootTransformCache.Select(transform, NodeSpineLoading).GetComponent<SkeletonGraphic>();

        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            // 銷毀時 Cancel 讀取流程（避免殘留 await）
            _loadingCts?.Cancel();
            // After disposal the field is cleared, so LoadingToken falls back to the destroy
            // token.
            _loadingCts?.Dispose();
            _loadingCts = null;
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The canvas starts hidden, which also zeroes the bar and deactivates the backgrounds.
            HideCanvas();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// 讀取流程 CancellationToken
        /// </summary>
        private CancellationToken LoadingToken => _loadingCts?.Token ?? this.GetCancellationTokenOnDestroy();

        /// <summary>
        /// 取消作廢讀取流程並重建，供 await 與回呼共用
        /// </summary>
        private void RenewLoadingCts()
        {
            // The old source is cancelled before disposal so anything holding its token sees
            // cancellation; the new source is linked to the destroy token, so destroying the
            // component also cancels it.
            _loadingCts?.Cancel();
            _loadingCts?.Dispose();
            _loadingCts = CancellationTokenSource.CreateLinkedTokenSource(this.GetCancellationTokenOnDestroy());
        }

        private async UniTaskVoid PlayChangerScreen(Action cb = null, bool isQuit = false, bool isMute = false)
        {
            // The transition sound is skipped only when a muted quit transition was requested.
            if (!isMute)
                SoundEvent.Trigger(SoundEventType.LoadingTransitionAudio, SceneType.Empty, SoundStateType.PlayOnce, "loading_transition");
            // The skeleton is reinitialised before the animation is set, so each transition plays
            // from a fresh state.
            _spineLoading.Initialize(true);
            // Track 0 plays once without looping; the Complete handler belongs to this entry only
            // and runs when the animation ends, independently of the loading token.
            _spineLoading.AnimationState.SetAnimation(0, AnimLoadingScreen, false).Complete += (v) =>
            {
                // A normal run reports ScreenLoadingFinish; a quit run instead starts the quit bar
                // from 0.
                if (!isQuit)
                {
                    FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.ScreenLoadingFinish);
                }

                if (isQuit)
                {
                    QuitFullProgress();
                }
            };

            // If the loading token is cancelled during this 500 ms wait, nothing below runs,
            // including the background pick and cb.
            await UniTask.Delay(DelayAfterTransitionMs, ignoreTimeScale: false, PlayerLoopTiming.Update, LoadingToken);

            //隨機顯示背景
            int randomSpine = UnityEngine.Random.Range(0, RandomSpineCount);
            // Random.Range with int bounds excludes the upper bound, so randomSpine is 0, 1 or 2
            // and exactly one background becomes active.
            switch (randomSpine)
            {
                case 0:
                    _spine1.SetActive(true);
                    _spine2.SetActive(false);
                    _spine3.SetActive(false);
                    break;
                case 1:
                    _spine1.SetActive(false);
                    _spine2.SetActive(true);
                    _spine3.SetActive(false);
                    break;
                case 2:
                    _spine1.SetActive(false);
                    _spine2.SetActive(false);
                    _spine3.SetActive(true);
                    break;
            }

            // The character-match screen is closed only for a normal, non-tutorial transition.
            if (!isQuit && !TutorialData.Inst.IsTutorial)
            {
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.CloseFightMatchCharacter);
            }

            if (cb != null)
            {
                // cb is CheckGame for OnShowTransition and null for PlayTransition and
                // ShowQuitTransition.
                cb.Invoke();
            }
        }

        /// <summary>
        /// 播放進度條動畫（進度跑到 FillProgressTarget = 0.95）
        /// </summary>
        private void PlayProgress()
        {
            _imgBar.SetActive(true);

            if (_fillTween != null && _fillTween.IsActive())
            {
                _fillTween.Kill();
            }
            // Max keeps the bar from moving back: if the fill is already above 0.95, e.g. 1, the
            // tween targets 1 instead of 0.95.
            float target = Mathf.Max(_imgValue.fillAmount, FillProgressTarget);

            // make sure it runs only once
            var isAgain = _isAgain;
            // The flag is copied and cleared before the tween starts, so a later PlayProgress does
            // not chain to full again unless OpenFightMatchCharacter sets Again anew.
            _isAgain = false;

            _fillTween = DOTween.To(() => _imgValue.fillAmount, x => _imgValue.fillAmount = x, target, FillProgressDuration);
            _fillTween.onComplete = delegate
            {
                // For a rematch the bar continues to 1 without waiting for OnGameLoadFinish.
                if (isAgain)
                {
                    RunToFullProgress();
                }
            };
        }

        /// <summary>
        /// 讀取滿（→1、0.5 秒）：實際遊戲讀取完成或重新對戰時呼叫
        /// </summary>
        private void RunToFullProgress()
        {
            _imgBar.SetActive(true);

            if (_fillTween != null && _fillTween.IsActive())
            {
                _fillTween.Kill();
            }
            // Tweens from the current fill to 1 in 0.5 s; killing this tween before it ends means
            // OnFillFullComplete does not run.
            _fillTween = DOTween.To(() => _imgValue.fillAmount, x => _imgValue.fillAmount = x, 1f, FillFullDuration);
            _fillTween.onComplete = OnFillFullComplete;
        }

        /// <summary>
        /// 離開進度：由 0 開始 tween 到 _quitProgressTarget
        /// </summary>
        private void QuitFullProgress()
        {
            //歸零後 tween 到目前的離開進度
            _imgValue.fillAmount = 0f;
            // After the quit animation the bar restarts from empty and catches up to whatever
            // target arrived while the animation played.
            TweenQuitFillTo(_quitProgressTarget);
        }

        /// <summary>
        /// 接收離開整體進度：
        /// 只在 Quit 模式生效、且只增不減地推進進度並補一段 tween。
        /// </summary>
        private void SetQuitProgressTarget(float target)
        {
            // Ignored outside quit mode. The value is clamped and only ever increases: targets
            // 0.3, 0.2 and 1.4 leave 0.3, then 0.3, then 1.
            if (!_isQuitting) return;

            float clamped = Mathf.Clamp01(target);
            if (clamped <= _quitProgressTarget) return;

            _quitProgressTarget = clamped;

            //進度條已顯示後才推進
            if (_imgBar.activeSelf)
            {
                // While the bar is still hidden the target is only stored; QuitFullProgress picks
                // it up when the quit animation completes.
                TweenQuitFillTo(_quitProgressTarget);
            }
        }

        /// <summary>
        /// 離開進度 tween 到指定位置（0.5 秒）
        /// </summary>
        private void TweenQuitFillTo(float target)
        {
            _imgBar.SetActive(true);

            if (_fillTween != null && _fillTween.IsActive())
            {
                _fillTween.Kill();
            }
            // Quit tweens have no completion handler, and each new target starts from the current
            // fill rather than from 0.
            _fillTween = DOTween.To(() => _imgValue.fillAmount, x => _imgValue.fillAmount = x, target, FillQuitDuration);
        }

        /// <summary>
        /// 進度條滿後更新提示文字
        /// </summary>
        private void OnFillFullComplete()
        {
            int gameType = CacheData.Inst.GetCardGameType();

            // Both labels are rewritten for the listed types; other types get this only when a
            // normal room match exists and the type is not TigerDragon, and otherwise keep their
            // text.
            switch (gameType)
            {
                case CardGameType.Export:
                case CardGameType.Mcrps:
                case CardGameType.Ror:
                case CardGameType.Blackjack:
                    _txtValue.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyLoading);
                    _txtValueBack.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyLoading);
                    break;
                default:
                    if (CacheData.Inst.RoomNormalMatch != null && gameType != CardGameType.TigerDragon)
                    {
                        _txtValue.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyLoading);
                        _txtValueBack.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyLoading);
                    }
                    break;
            }

        }

        /// <summary>
        /// 檢查遊戲並播放進度條動畫
        /// </summary>
        private void CheckGame()
        {
            _imgBar.SetActive(true);
            // The token is captured now, so callbacks that arrive after a hide or a newer show see
            // cancellation and return without effect.
            var token = LoadingToken;
            UICreationService.Inst.CheckGameCreate(() =>
            {
                if (token.IsCancellationRequested) return;
                // _gameCreated must be set before TryFireRecordStart, or the check would miss this
                // half of its condition.
                _gameCreated = true;
                TryFireRecordStart();
                PlayProgress();
                if (!GameData.Inst.IsSendStart)
                {
                    // The flag is set before sending, so the ready and table steps below run only
                    // while IsSendStart was still false.
                    GameData.Inst.IsSendStart = true;

                    if (CacheData.Inst.ReconnectInfo != null && CacheData.Inst.ReconnectInfo.Reconnect)
                    {
                        // A reconnecting session sends a "Reconnect" remark before anything else.
                        ClientSend.Inst.RemarkUserGet("Reconnect");
                    }

                    int gameType = CacheData.Inst.GetCardGameType();

                    // Only these card game types send UserReady here; any other type sends nothing
                    // at this point.
                    switch (gameType)
                    {
                        case CardGameType.TigerDragon:
                        case CardGameType.Export:
                        case CardGameType.ExTigerDragon:
                        case CardGameType.Mcrps:
                        case CardGameType.Ror:
                        case CardGameType.Blackjack:
                            ClientSend.Inst.UserReady("user", null);
                            break;
                    }

                    if (!GameData.Inst.IsSendTableInit && GameData.Inst.TableInitInfo != null)
                    {
                        // Stored table info is applied only if it exists and has not been sent
                        // yet.
                        GameData.Inst.SetTableInfo(GameData.Inst.TableInitInfo);
                    }
                }
            }, (percentage) =>
            {
                if (token.IsCancellationRequested) return;
                // 以建立步數為分母映射到 0~0.95，且只增不減
                int totalSteps = Mathf.Max(1, UICreationService.Inst.GameCreateTotalSteps);
                float loadPercentage = (Mathf.Clamp01(percentage / totalSteps)) * FillProgressTarget;
                _imgValue.fillAmount = Mathf.Max(_imgValue.fillAmount, loadPercentage);
            });
        }

        /// <summary>
        /// 條件皆達成才送 RecordStart：過場動畫結束 + 遊戲元件已建立。
        /// </summary>
        private void TryFireRecordStart()
        {
            // Both the animation and game creation call this because they can finish in either
            // order; _recordStarted makes the second caller a no-op, and _isRecord skips
            // transitions that do not record.
            if (!_isRecord || _recordStarted) return;
            if (!_screenLoadingFinished || !_gameCreated) return;

            _recordStarted = true;
            FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.RecordStart);
        }

        #endregion

    }

    #endregion
}
