/*
 * Plays the deploy sequence when a FightDeploy lobby character event arrives. It loads the
 * character's title spine and the shared backdrop spine for the current language, shows both, then
 * runs the loading-screen animation and hides the canvas. _isPlaying drops overlapping requests.
 * One CancellationTokenSource lets ResetToDefault, HideCanvas or destruction abort a run in
 * progress. FightDeployFinish is raised once the loading start animation finishes, or from the
 * error path if a step fails before that; a cancelled run raises nothing.
 */
using UnityEngine;
using Spine.Unity;
using Cysharp.Threading.Tasks;
using System.Threading;
using Utility.Event;
using Utility.Localization;
using Utility.Singleton;
using Utility.Other;

namespace Utility
{
    /// <summary>
    /// 出陣演出畫面控制器
    /// 由 LobbyCharacterEvent（FightDeploy）觸發，播放出陣演出動畫
    /// </summary>
    public class CanvasFightDeploy : global::BaseUIController, 
        Utility.Event.IEventListener<LobbyCharacterEvent>, Utility.Event.IEventListener<LobbyEvent>
    {
        private SkeletonGraphic _spineBg;
        private SkeletonGraphic _spineName;
        private SkeletonGraphic _spineLoading;
        private GameObject _imgBackground;

        private const string AnimBgDeploy = "bg_deploy";
        private const string AnimName = "animation";
        private const string AnimLoadingStart = "loading_screen_start";
        private const string AnimLoadingLoop = "loading_screen_loop";
        private const string AnimLoadingFinish = "loading_screen_finish";

        // Per-character deploy asset key format
        private const string DeployAssetKeyFormatEn = "{0}_FightDeploy_en";
        /// <summary>
        /// For character 1001, English loads "1001_FightDeploy_en"; every other language suffix
        /// loads "1001_FightDeploy_tw".
        /// </summary>
        private const string DeployAssetKeyFormatTw = "{0}_FightDeploy_tw";

         // Shared backdrop spine assets (one per language)
         private const string BgDeployAssetKeyEn = "bg_deploy_SkeletonData_en";
         private const string BgDeployAssetKeyTw = "bg_deploy_SkeletonData_tw";

        /// <summary>
        /// Holds the source for the current run; it is cancelled and disposed before it is replaced
        /// and whenever the flow stops.
        /// </summary>
        private CancellationTokenSource _cts;
        private bool _isPlaying;
        /// <summary>
        /// Set just before the finish event is raised, so the error path does not raise it a second
        /// time.
        /// </summary>
        private bool _finishSent;

        public void OnEventTrigger(LobbyCharacterEvent events)
        {
            if (events.Type == LobbyCharacterEventType.FightDeploy)
            {
                // The task is not awaited; PlayFightDeployInternal catches its own exceptions.
                PlayFightDeploy(events.CharacterID).Forget();
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.ResetToDefault)
            {
                // HideCanvas calls StopAllFlow again; on that second call _cts is already null, so
                // only the flag is cleared.
                StopAllFlow();
                HideCanvas();
            }
        }

        /// <summary>
        /// Stops all async flow before hiding.
        /// </summary>
        public override void HideCanvas()
        {
            // Any hide cancels the running sequence, including the HideCanvas at the end of
            // PlayLoadingSequence, which disposes that run's own source.
            StopAllFlow();
            base.HideCanvas();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _imgBackground = Utilities.Select(RootTransformCache, transform, "img_background");
            _spineBg = Utilities.Select(RootTransformCache, transform, "spine_bg").GetComponent<SkeletonGraphic>();
            _spineName = Utilities.Select(RootTransformCache, transform, "spine_name").GetComponent<SkeletonGraphic>();
            _spineLoading = Utilities.Select(RootTransformCache, transform, "spine_Loading").GetComponent<SkeletonGraphic>();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<LobbyCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The loading spine and the canvas start hidden until a deploy is triggered.
            _spineLoading.gameObject.SetActive(false);
            HideCanvas();
        }

        protected override void OnDestroy()
        {
            StopAllFlow();
            base.OnDestroy();
        }

        /// <summary>
        /// Cancel any in-flight sequence and unblock the busy flag. Safe to call
        /// from any lifecycle point (event, destroy, panel hide).
        /// </summary>
        private void StopAllFlow()
        {
            // Clearing the flag here lets a new deploy start at once, before the cancelled task
            // reaches its finally block.
            _isPlaying = false;
            CancelExistingCts();
        }

        private void CancelExistingCts()
        {
            if (_cts != null)
            {
                // Cancel runs the registered callbacks, which cancel any pending load or animation
                // wait before the source is disposed.
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
        }

        private UniTask PlayFightDeploy(int characterID)
        {
            if (_isPlaying)
                return UniTask.CompletedTask;

            _isPlaying = true;
            CancelExistingCts();

            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;

            return PlayFightDeployInternal(characterID, token);
        }

        private async UniTask PlayFightDeployInternal(int characterID, CancellationToken token)
        {
            _finishSent = false;
            try
            {
                // Any suffix other than "_en" selects the tw assets for both the title and the
                // backdrop.
                bool isEn = LocalizationMGR.Inst.CurrentImageSuffix == "_en";
                string formatKey = isEn ? DeployAssetKeyFormatEn : DeployAssetKeyFormatTw;
                string deployAssetKey = string.Format(formatKey, characterID);
                string bgAssetKey = isEn ? BgDeployAssetKeyEn : BgDeployAssetKeyTw;

                // Load per-character deploy title
                SkeletonDataAsset nameDataAsset = await LoadSpineDataAsync(deployAssetKey, token);

                // Load the shared backdrop, then show it together with the title
                SkeletonDataAsset bgDataAsset = await LoadSpineDataAsync(bgAssetKey, token);
                // The canvas is shown only after both loads finish, so nothing appears while
                // assets are loading.
                ShowCanvas();
                _imgBackground.SetActive(true);

                _spineBg.skeletonDataAsset = bgDataAsset;
                _spineBg.gameObject.SetActive(true);
                _spineBg.Initialize(true);
                // The backdrop animation is not awaited; the sequence is paced by the title
                // animation.
                _spineBg.AnimationState.SetAnimation(0, AnimBgDeploy, false);

                // Play the per-character title
                _spineName.skeletonDataAsset = nameDataAsset;
                _spineName.gameObject.SetActive(true);
                _spineName.Initialize(true);
                await PlayAndWaitComplete(_spineName, AnimName, false, token);

                await PlayLoadingSequence(token);
            }
            catch (System.OperationCanceledException)
            {
            }
            catch (System.Exception ex)
            {
                // Cancellation is caught above and does nothing. Any other failure is logged,
                // hides the canvas, and still raises the finish event if it was not yet sent, so
                // listeners are not left waiting.
                Debug.LogException(ex);
                HideCanvas();

                // Finish notification must not be swallowed even on load failure.
                if (!_finishSent)
                {
                    // Every argument equals the Trigger default, so listeners receive CharacterID
                    // 0.
                    LobbyCharacterEvent.Trigger(LobbyCharacterEventType.FightDeployFinish, 0, 0, null, null, null, null, 0, 0, CharacterMode.None, 0, global::SkillEditorType.TrailEditor, false, false, false, null, null, null, null, 0, null, null, null);
                }
            }
            finally
            {
                _isPlaying = false;
            }
        }

        private UniTask<SkeletonDataAsset> LoadSpineDataAsync(string assetKey, CancellationToken token)
        {
            UniTaskCompletionSource<SkeletonDataAsset> tcs = new UniTaskCompletionSource<SkeletonDataAsset>();
            // Cancelling completes the wait even if the loader never calls back.
            token.Register(() => { tcs.TrySetCanceled(token); });

            SpineCacheData.Inst.LoadData(assetKey, (SkeletonDataAsset dataAsset) =>
            {
                // A callback that arrives after cancellation is ignored, because the task has
                // already ended as cancelled.
                if (token.IsCancellationRequested)
                    return;
                tcs.TrySetResult(dataAsset);
            }, true);

            return tcs.Task;
        }

        private async UniTask PlayLoadingSequence(CancellationToken token)
        {
            _spineLoading.gameObject.SetActive(true);
            _spineLoading.Initialize(true);

            // Lobby audio is stopped before the transition sound starts.
            SoundEvent.Trigger(SoundEventType.Stop, SceneType.Lobby, SoundStateType.Default, null, false, false, 0f, 0f, false, null, false, null, false);
            SoundEvent.Trigger(SoundEventType.Play, SceneType.None, SoundStateType.None, "loading_transition", false, false, 0f, 0f, false, null, false, null, false);

            await PlayAndWaitComplete(_spineLoading, AnimLoadingStart, false, token);

            // The backdrop, title and background image are hidden only after the loading start
            // animation completes.
            _imgBackground.SetActive(false);
            _spineBg.gameObject.SetActive(false);
            _spineName.gameObject.SetActive(false);

            // The flag is set before Trigger, so if a listener throws, the catch block does not
            // send the event again.
            _finishSent = true;
            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.FightDeployFinish, 0, 0, null, null, null, null, 0, 0, CharacterMode.None, 0, global::SkillEditorType.TrailEditor, false, false, false, null, null, null, null, 0, null, null, null);

            // The loop animation is played once, not looped, and then the sequence pauses for 300
            // ms before the finish animation.
            await PlayAndWaitComplete(_spineLoading, AnimLoadingLoop, false, token);

            await UniTask.Delay(System.TimeSpan.FromMilliseconds(300), cancellationToken: token);

            await PlayAndWaitComplete(_spineLoading, AnimLoadingFinish, false, token);

            _spineLoading.gameObject.SetActive(false);

            // Also cancels and disposes this run's source, which is harmless at this point because
            // nothing is still awaited.
            HideCanvas();
        }

        private UniTask PlayAndWaitComplete(SkeletonGraphic graphic, string animName, bool loop, CancellationToken token)
        {
            if (graphic == null)
                return UniTask.CompletedTask;

            UniTaskCompletionSource tcs = new UniTaskCompletionSource();
            token.Register(() => { tcs.TrySetCanceled(token); });

            Spine.TrackEntry entry = graphic.AnimationState.SetAnimation(0, animName, loop);
            // With loop false, Complete fires once; TrySetResult ignores any later call.
            entry.Complete += (trackEntry) =>
            {
                if (token.IsCancellationRequested)
                    return;
                tcs.TrySetResult();
            };

            return tcs.Task;
        }
    }
}
