/*
 * Plays the pre-battle "fight" Spine animation on a Play request. When the animation finishes, it
 * hands control back to the game. The localized count-down skeleton data is loaded first, with a
 * 3-second timeout. The canvas is then shown, a sound is played, and the animation runs once. Its
 * completion callback hides the canvas and then either sends a tutorial simulation packet or
 * reports the user ready to fight. `_isPlaying` blocks overlapping runs until HideCanvas clears
 * it.
 */
using Cysharp.Threading.Tasks;
using Spine.Unity;
using System;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace QUAMEDOR
{
    public class CanvasStartFight : BaseUIController, IEventListener<CanvasStartFightEvent>
    {
        private const string ANIM_FIGHT = "fight";
        private const string SPINE_FIGHT_KEY = "spine_Fight";
        private const string READY_GO_SOUND = "ready_go";
        private GameObject _spineFight;
        private SkeletonGraphic _spineFightGraphic;
        private const string COUNT_DOWN_DATA_KEY = "count_down_01_SkeletonData";
        private const string COUNT_DOWN_FALLBACK_SUFFIX = "_tw";
        private const int COUNT_DOWN_LOAD_TIMEOUT_MS = 3000;
        /// <summary>
        /// Set when a run starts and cleared only by HideCanvas, which the animation's completion
        /// callback calls.
        /// </summary>
        private bool _isPlaying = false;

        #region EventHandle

        public void OnEventTrigger(CanvasStartFightEvent events)
        {
            if (events.Type != CanvasStartFightEventType.Play)
                return;
            
            // In a tutorial, the animation runs only when the tutorial is in auto mode.
            if (Utility.Singleton.Singleton<TutorialData>.Inst.IsTutorial && !Utility.Singleton.Singleton<TutorialData>.Inst.IsAuto)
                return;

            if (_isPlaying)
                return;
            
            WaitingAnimation().Forget();
        }

        #endregion

        #region UI

        /// <summary>
        /// Besides hiding the canvas, this deactivates the Spine object and re-enables Play
        /// requests. InitializeData calls it so the animation starts inactive.
        /// </summary>
        public override void HideCanvas()
        {
            _isPlaying = false;
            _spineFight.SetActive(false);
            base.HideCanvas();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _spineFight = Utilities.Select(RootTransformCache, transform, SPINE_FIGHT_KEY);
            _spineFightGraphic = _spineFight.GetComponent<SkeletonGraphic>();
        }

        #endregion

        #region Event

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<CanvasStartFightEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<CanvasStartFightEvent>(this);
        }

        #endregion

        #region Data

        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }
        
        private async UniTaskVoid WaitingAnimation()
        {
            _isPlaying = true;

            var token = this.GetCancellationTokenOnDestroy();
            // If loading takes longer than 3000 ms, the run goes on with whatever skeleton data is
            // already assigned.
            var (isTimeout, countDownData) = await LoadCountDownDataAsync()
                .TimeoutWithoutException(TimeSpan.FromMilliseconds(COUNT_DOWN_LOAD_TIMEOUT_MS));
            // Stops without showing anything if this component was destroyed while the load was
            // pending.
            if (token.IsCancellationRequested)
                return;

            // The asset is swapped and the graphic re-initialised only when a new, different asset
            // arrived in time. This avoids rebuilding the skeleton every run.
            if (!isTimeout && countDownData != null && _spineFightGraphic.skeletonDataAsset != countDownData)
            {
                _spineFightGraphic.skeletonDataAsset = countDownData;
                _spineFightGraphic.Initialize(true);
            }

            ShowCanvas();

            SoundEvent.Trigger(SoundEventType.PlaySFX, SceneType.Battle, SoundStateType.Victory, READY_GO_SOUND);

            _spineFight.gameObject.SetActive(true);
            _spineFightGraphic.AnimationState.SetAnimation(
                trackIndex: 0,
                animationName: ANIM_FIGHT,
                loop: false)
                .Complete += v => {
                // Hiding first clears `_isPlaying` before the follow-up action runs. In a
                // tutorial, a simulated TableFight packet is sent instead of the server ready
                // call. Outside a tutorial, the ready call is skipped when CacheData.EnterRecord
                // is set.
                HideCanvas();
                if (Utility.Singleton.Singleton<TutorialData>.Inst.IsTutorial) {
                    TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, targetMethod: TargetMethod.TableFight);
                    return;
                }

                if (!Utility.Singleton.Singleton<CacheData>.Inst.EnterRecord) {
                    Utility.Singleton.Singleton<ClientSend>.Inst.UserReadyFight();
                }
            };
            
            // Advances the skeleton by zero time and runs LateUpdate so the first animation frame
            // is applied at once. Without this, the previous pose could show for a frame.
            _spineFightGraphic.Update(0);
            _spineFightGraphic.LateUpdate();

            await UniTask.Yield(this.GetCancellationTokenOnDestroy());
        }
        
        /// <summary>
        /// Returns a task that completes when SpineCacheData's callback delivers an asset. Nothing
        /// else completes it, so the caller relies on its timeout.
        /// </summary>
        private UniTask<SkeletonDataAsset> LoadCountDownDataAsync()
        {
            var tcs = new UniTaskCompletionSource<SkeletonDataAsset>();
            var preferredKey = $"{COUNT_DOWN_DATA_KEY}{Utility.Singleton.MonoSingleton<LocalizationMGR>.Inst.CurrentImageSuffix}";
            var fallbackKey = $"{COUNT_DOWN_DATA_KEY}{COUNT_DOWN_FALLBACK_SUFFIX}";

            // If no Addressables entry exists for the current image suffix, both keys become the
            // "_tw" variant, "count_down_01_SkeletonData_tw".
            if (!AddressablesManager.ContainsKey(preferredKey))
            {
                preferredKey = fallbackKey;
            }

            Utility.Singleton.Singleton<SpineCacheData>.Inst.LoadDataWithFallback(
                preferredKey,
                fallbackKey,
                asset => tcs.TrySetResult(asset));

            return tcs.Task;
        }

        #endregion
    }

    #region Event

    public struct CanvasStartFightEvent
    {
        public CanvasStartFightEventType Type;

        /// <summary>
        /// One static instance is reused for every trigger. As a struct, it is passed to SendNotify
        /// by value.
        /// </summary>
        private static CanvasStartFightEvent _event;

        public static void Trigger(CanvasStartFightEventType type)
        {
            _event.Type = type;
            EventMGR.SendNotify(_event);
        }
    }

    #endregion
}
