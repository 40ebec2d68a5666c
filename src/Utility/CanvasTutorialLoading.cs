/*
 * Plays three kinds of transition on one canvas, selected by TutorialLoadingEvent. The first is a
 * game-start loading screen that also shows the looping background canvas. The second is a
 * nickname login transition gated by a flag set through SetLoadingTransition. The third is a long
 * tutorial transition that starts tutorial step 2 when its animation completes. InitializeUI must
 * run before any event, because every handler uses the node references it caches by name. The
 * transitions run as fire-and-forget async methods that toggle nodes, start Spine animations and
 * play sounds, then finish after short delays or in Spine Complete callbacks.
 */
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 啟動過場動畫 Canvas（包含三種不同過場）
    /// 1.啟動遊戲動畫
    /// 2.登入動畫
    /// 3.教學動畫
    /// 本類負責：
    /// 1) 顯示過場動畫（依類型播放對應 Spine 動畫或底圖）
    /// 2) 與全域事件整合（顯示／隱藏、進度與說明文案）
    /// </summary>
    public class CanvasTutorialLoading : BaseUIController,
         IEventListener<TutorialLoadingEvent>
    {
        /// <summary>啟動遊戲轉場的 Spine 節點名稱</summary>
        private const string NodeSpineLoadingGame = "spine_loadingGame";

        /// <summary>登入流程轉場的 Spine 節點名稱</summary>
        private const string NodeSpineLoading = "spine_loading";

        /// <summary>轉場時顯示遮罩（全螢幕攔截點擊）</summary>
        private const string NodeImgBackGroundBlock = "img_backGroundBlock";

        /// <summary>轉場底圖</summary>
        private const string NodeImgBackGround = "img_backGround";

        /// <summary>進度條背景節點</summary>
        private const string NodeImgBar = "img_back";

        /// <summary>底部說明文字節點</summary>
        private const string NodeTxtTip = "txt_Tip";

        /// <summary>登入轉場：暱稱設定底圖（開始段）</summary>
        private const string NodeSpineNickNameBgStart = "spine_NickNameBG_Start";

        /// <summary>登入轉場：暱稱設定底圖（結束段）</summary>
        private const string NodeSpineNickNameBgEnd = "spine_NickNameBG_End";

        /// <summary>教學轉場動畫 Spine 節點</summary>
        private const string NodeSpineTutorialLoading = "spine_TutorialLoading";

        /// <summary>教學轉場 A 版底圖（過渡用）</summary>
        private const string NodeImgTutorialBgA = "Img_TutorialBgA";

        /// <summary>教學轉場 B 版底圖</summary>
        private const string NodeImgTutorialBgB = "Img_TutorialBgB";

        /// <summary>教學轉場上方長說明區塊</summary>
        private const string NodeTxtLongTitle = "txt_LongTitle";

        /// <summary>登入短轉場 Spine 動畫名</summary>
        private const string AnimLoadingScreen = "loading_screen";

        /// <summary>教學完整長轉場 Spine 動畫名</summary>
        private const string AnimLoadingScreenLongTime = "loading_screen_long_time";

        /// <summary>登入轉場循環 Spine 動畫名</summary>
        private const string AnimLoadingScreenLoop = "loading_screen_loop";

        /// <summary>長轉場上方提示的本地化鍵</summary>
        private const string LocKeyLongTitle = "6063";

        /// <summary>登入轉場底部提示的本地化鍵</summary>
        private const string LocKeyTip = "330";

        /// <summary>轉場延遲（ms）</summary>
        private const int TransitionDelayMs = 500;

        /// <summary>暱稱轉場開始後顯示結束底圖的延遲（ms），亦用於關閉 Canvas 前的延遲</summary>
        private const int NickNameTransitionDelayMs = 300;

        /// <summary>教學轉場開始後切換 A/B 底圖的延遲（ms）</summary>
        private const int DelayTutorialBgSwitchMs = 400;

        /// <summary>教學長轉場結束後啟動教學 Step2 的固定教學步驟編號</summary>
        private const int TutorialStep2 = 2;

        #region Private Field

        /// <summary>過場動畫根 Canvas</summary>
        private Canvas _canvas;

        /// <summary>登入轉場 Spine</summary>
        private SkeletonGraphic _spineLoading;

        /// <summary>啟動轉場 Spine</summary>
        private SkeletonGraphic _spineLoadingGame;

        /// <summary>教學轉場 Spine</summary>
        private SkeletonGraphic _spineTutorialLoading;

        /// <summary>是否在暱稱流程顯示登入轉場。</summary>
        private bool _isOpenLoadingTransition;

        /// <summary>轉場遮罩</summary>
        private GameObject _imgBackGroundBlock;
        /// <summary>進度條底圖</summary>
        private GameObject _imgBar;

        /// <summary>提示說明標籤</summary>
        private Text _txtTip;

        /// <summary>暱稱背景開始物件</summary>
        private GameObject _spineNickNameBgStart;

        /// <summary>暱稱背景結束物件</summary>
        private GameObject _spineNickNameBgEnd;

        /// <summary>轉場底圖</summary>
        private GameObject _imgBackGround;

        /// <summary>教學長轉場 A 版底</summary>
        private GameObject _imgTutorialBgA;

        /// <summary>教學長轉場 B 版底</summary>
        private GameObject _imgTutorialBgB;

        /// <summary>教學長轉場上方長說明文字</summary>
        private GameObject _txtLongTitle;

        #endregion

        #region 全域事件處理

        /// <summary>
        /// 轉場類全域事件（Off Game Scene）
        /// </summary>
        public void OnEventTrigger(TutorialLoadingEvent events)
        {
            switch (events.Type)
            {
                case TutorialLoadingEventType.SetLoadingTransition:
                    // This only stores the flag; nothing is shown until a
                    // ShowLoadingTransitionNickName event arrives.
                    _isOpenLoadingTransition = events.OpenLoadingTransition;
                    break;
                case TutorialLoadingEventType.ShowLoadingTransitionNickName:
                    // The nickname transition plays only while the flag is true, and its Complete
                    // callback sets it back to false, so each playback needs a fresh
                    // SetLoadingTransition with true.
                    if (_isOpenLoadingTransition)
                    {
                        ShowLoadingTransitionNickNameAsync().Forget();
                    }
                    break;
                case TutorialLoadingEventType.ShowTutorialGameLoading:
                    // Passing true also sends ShowLoop, so the looping background canvas appears;
                    // the login spine is hidden and the game-start spine is shown.
                    ShowCanvasLoading(true);
                    _imgBackGround.SetActive(true);
                    _imgBackGroundBlock.SetActive(true);
                    _spineLoading.gameObject.SetActive(false);
                    _spineLoadingGame.gameObject.SetActive(true);
                    break;
                case TutorialLoadingEventType.ShowTutorialTransition:
                    _imgBackGround.SetActive(true);
                    _imgBackGroundBlock.SetActive(true);
                    // The backdrop and block are turned on before showing, so the tutorial
                    // transition starts covered; the async sequence then continues on its own.
                    ShowCanvas();
                    ShowTutorialLoading().Forget();
                    break;
                case TutorialLoadingEventType.HideCanvas:
                    // Hide is not awaited; the canvas closes after Hide's own 300 ms delay.
                    Hide();
                    break;
            }
        }

        #endregion

        #region Override Method

        /// <summary>
        /// 顯示整個轉場 Canvas，並疊加底部提示文案。
        /// </summary>
        public override void ShowCanvas()
        {
            // The tip is replaced only by a non-empty localized string, so an empty lookup keeps
            // the text that was shown before.
            var tipText = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyTip);
            if (_txtTip != null && !string.IsNullOrEmpty(tipText))
            {
                _txtTip.text = tipText;
            }

            base.ShowCanvas();
        }

        #endregion

        #region Protected Method

        /// <summary>
        /// 快取轉場相關 UI，並預設隱藏補充說明節點。
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _canvas = GetComponent<Canvas>();
            _spineNickNameBgStart = Utilities.Select(RootTransformCache, transform, NodeSpineNickNameBgStart);
            _spineNickNameBgEnd = Utilities.Select(RootTransformCache, transform, NodeSpineNickNameBgEnd);
            _spineLoadingGame = Utilities.Select(RootTransformCache, transform, NodeSpineLoadingGame).GetComponent<SkeletonGraphic>();
            _spineLoading = Utilities.Select(RootTransformCache, transform, NodeSpineLoading).GetComponent<SkeletonGraphic>();
            _imgBackGroundBlock = Utilities.Select(RootTransformCache, transform, NodeImgBackGroundBlock);
            _imgBackGround = Utilities.Select(RootTransformCache, transform, NodeImgBackGround);
            _imgBar = Utilities.Select(RootTransformCache, transform, NodeImgBar);
            _txtTip = Utilities.Select(RootTransformCache, transform, NodeTxtTip).GetComponent<Text>();
            _spineTutorialLoading = Utilities.Select(RootTransformCache, transform, NodeSpineTutorialLoading).GetComponent<SkeletonGraphic>();
            _imgTutorialBgA = Utilities.Select(RootTransformCache, transform, NodeImgTutorialBgA);
            _imgTutorialBgB = Utilities.Select(RootTransformCache, transform, NodeImgTutorialBgB);
            _txtLongTitle = Utilities.Select(RootTransformCache, transform, NodeTxtLongTitle);

            // The long title starts hidden, and only ShowLongTip shows it during the tutorial
            // transition.
            if (_txtLongTitle != null)
            {
                _txtLongTitle.SetActive(false);
            }

            // Binds the canvas to the scene's main camera, as CanvasLaunchLoading does.
            _canvas.worldCamera = Camera.main;
        }

        /// <summary>
        /// 訂閱轉場事件。
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<TutorialLoadingEvent>(this);
        }

        /// <summary>退訂轉場事件。</summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<TutorialLoadingEvent>(this);
        }

        #endregion

        #region Private Method

        /// <summary>
        /// 顯示主 Canvas，必要時啟動 CAV 跑馬燈。
        /// </summary>
        private void ShowCanvasLoading(bool isLoop = true)
        {
            ShowCanvas();
            // The nickname transition passes false, so the looping background canvas is not shown;
            // the game-start path passes true.
            if (isLoop)
            {
                CavLoadingEvent.Trigger(CavLoadingEventType.ShowLoop);
            }
        }

        /// <summary>
        /// 登入轉場開始段：在暱稱頁上播暱稱底圖與登入短動畫，延遲後顯示結束段底圖。
        /// </summary>
        private async UniTaskVoid ShowLoadingTransitionNickNameAsync()
        {
            try
            {
                // With the full backdrop and block turned off, the nickname backdrop and the login
                // spine are the visible layers of this canvas.
                _imgBackGround.SetActive(false);
                _imgBackGroundBlock.SetActive(false);
                _spineLoadingGame.gameObject.SetActive(false);
                _spineNickNameBgStart.SetActive(true);
                _spineLoading.gameObject.SetActive(true);
                _imgBar.gameObject.SetActive(false);

                // The canvas is shown only after the nodes are set, and without ShowLoop.
                ShowCanvasLoading(false);
                SoundEvent.Trigger(SoundEventType.Sfx, SceneType.CharacterCreateNickName);
                // Two sounds are requested: the nickname scene effect and a looping transition
                // sound started with LoopStart.
                SoundEvent.Trigger(SoundEventType.LoadingTransition, 0, SoundStateType.LoopStart, "loading_transition");

                // Initialize(true) rebuilds the skeleton, so the animation starts fresh even if a
                // previous run left it mid-track.
                _spineLoading.Initialize(true);

                var nickNameEntry = _spineLoading.AnimationState.SetAnimation(0, AnimLoadingScreen, false);

                // The delegate is declared before it is assigned, so the lambda can refer to
                // itself and unsubscribe from the entry after running once.
                Spine.AnimationState.TrackEntryDelegate onNickNameComplete = null;
                onNickNameComplete = v =>
                {
                    // On completion, both tutorial backdrops and both nickname backdrops are
                    // hidden and the gating flag is cleared.
                    _imgTutorialBgA.SetActive(false);
                    _imgTutorialBgB.SetActive(false);
                    _isOpenLoadingTransition = false;
                    _spineNickNameBgStart.SetActive(false);
                    _spineNickNameBgEnd.SetActive(false);
                    nickNameEntry.Complete -= onNickNameComplete;
                };

                nickNameEntry.Complete += onNickNameComplete;

                // The end backdrop appears 300 ms after the start; destroying the object cancels
                // this wait.
                await UniTask.Delay(NickNameTransitionDelayMs,
                    cancellationToken: this.GetCancellationTokenOnDestroy());
                // The end backdrop stays up until the Complete callback hides it together with the
                // start backdrop.
                _spineNickNameBgEnd.SetActive(true);
            }
            catch (System.OperationCanceledException)
            {
                // 物件銷毀時取消
            }
            catch (System.Exception e)
            {
                // Other exceptions are logged, because a UniTaskVoid has no caller to rethrow to.
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// 關閉上方長說明區塊UI物件（供 Invoke 呼叫）。
        /// </summary>
        private void CloseLongTip()
        {
            if (_txtLongTitle != null)
            {
                _txtLongTitle.SetActive(false);
            }
        }

        /// <summary>
        /// 長轉場上方透過本地化 key 顯示的文字區塊
        /// </summary>
        private void ShowLongTip()
        {
            var txt = _txtLongTitle.GetComponent<Text>();
            if (txt != null)
            {
                var tipText = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyLongTitle);
                // The text is replaced only when the localized string is non-empty; the block is
                // shown either way.
                if (!string.IsNullOrEmpty(tipText))
                {
                    txt.text = tipText;
                }
            }

            _txtLongTitle.SetActive(true);
            // CloseLongTip runs 3 seconds later through MonoBehaviour.Invoke, which is why it is
            // passed by name with nameof.
            Invoke(nameof(CloseLongTip), 3f);
        }
        
        /// <summary>
        /// 開啟教學Loading
        /// </summary>
        private async UniTaskVoid ShowTutorialLoading()
        {
            try
            {
                // The sequence starts on backdrop A with the progress bar and login spine hidden,
                // then swaps to backdrop B after 400 ms.
                _imgBar.SetActive(false);
                _imgTutorialBgA.SetActive(true);
                _imgTutorialBgB.SetActive(false);
                _spineLoading.gameObject.SetActive(false);
                _spineTutorialLoading.gameObject.SetActive(true);
                // This is the same sound pair as the nickname transition: a scene effect plus the
                // looping transition sound.
                SoundEvent.Trigger(SoundEventType.Sfx, SceneType.CharacterCreateNickName);
                SoundEvent.Trigger(SoundEventType.LoadingTransition, 0, SoundStateType.LoopStart, "loading_transition");
                _spineTutorialLoading.Initialize(true);
                // Sets the shared IsShowTutorialLoading flag on TutorialData before the animation
                // starts.
                TutorialData.Inst.IsShowTutorialLoading = true;

                // From here on, the long title appears at 0.3 s and is closed by CloseLongTip at
                // 3.3 s unless the animation completes first; the backdrop swaps at 0.4 s.
                Invoke(nameof(ShowLongTip), 0.3f);

                // The login attempt serial is captured now and compared in the Complete callback:
                // if a logout or new login changes it, say from 5 to 6, or IsLogOut is set, step 2
                // is not started.
                int loginAttempt = CacheData.Inst.LoginAttemptSerial;
                _spineTutorialLoading.AnimationState.SetAnimation(0, AnimLoadingScreenLongTime, false).Complete +=
                    v =>
                    {
                        if (_txtLongTitle != null)
                        {
                            _txtLongTitle.SetActive(false);
                        }

                        // Clearing the tracks and hiding the spine happen before the logout check,
                        // so the transition ends visually in both branches.
                        _spineTutorialLoading.AnimationState.ClearTracks();
                        _spineTutorialLoading.gameObject.SetActive(false);
                        if (loginAttempt != CacheData.Inst.LoginAttemptSerial ||
                            CacheData.Inst.IsLogOut)
                        {
                            // The log records both the captured and the current serial, so a
                            // skipped step 2 can be traced.
                            EditLog.Inst.Log($"[Tutorial] 長轉場播完時已登出（序號 {loginAttempt}→{CacheData.Inst.LoginAttemptSerial}）→ 不開教學 Step2");
                            return;
                        }

                        // Tutorial state is written before StartTutorialStep2 is sent, so handlers
                        // of that event see IsTutorial true and step 2.
                        TutorialData.Inst.IsTutorial = true;
                        TutorialData.Inst.TutorialStep = TutorialStep2;
                        TutorialPart2Event.Trigger(TutorialPart2Type.StartTutorialStep2);
                    };

                // Destroying the object cancels this wait, and the catch below swallows the
                // cancellation; the Complete callback is separate from this wait and is not
                // cancelled by it.
                await UniTask.Delay(DelayTutorialBgSwitchMs,
                    cancellationToken: this.GetCancellationTokenOnDestroy());
                _imgTutorialBgB.SetActive(true);
                _imgTutorialBgA.SetActive(false);
            }
            catch (System.OperationCanceledException)
            {
                // 物件銷毀時取消
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// 轉場結尾：延遲後關閉 Canvas、停止循環載入畫面，並關閉提示文字與啟動 Spine。
        /// </summary>
        private async Task Hide()
        {
            // After 300 ms the canvas hides, HideLoop hides the looping background canvas, and the
            // tip and game-start spine are turned off.
            await UniTask.Delay(NickNameTransitionDelayMs);
            HideCanvas();
            CavLoadingEvent.Trigger(CavLoadingEventType.HideLoop);
            _txtTip.gameObject.SetActive(false);
            _spineLoadingGame.gameObject.SetActive(false);
        }

        #endregion
    }
}
