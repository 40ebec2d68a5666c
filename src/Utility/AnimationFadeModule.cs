/*
 * Drives a two-step fade of the character's tip through CharacterFader: Play shows the tip UI and
 * starts the first step, and each completion event from the fader runs OnComplete, which starts
 * the next step or hides the tip. The listener is added in Initialization and removed in
 * ResetModule, so the chain only advances between those calls. Step progress is kept in _config,
 * which every Play replaces.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility.Extensions;

namespace Utility
{
    [RequireComponent(typeof(CharacterFader))]
    public class AnimationFadeModule : CharacterModule
    {
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private FadeConfig _config;
        private CharacterFader _fade;
        public override void Initialization()
        {
            base.Initialization();
            _fade = Character.FindModule<CharacterFader>() ?? gameObject.GetOrAddComponent<CharacterFader>();
            _config = new FadeConfig();
            _fade.OnComplete.AddListener(OnComplete);
        }
        public override void ResetModule()
        {
            base.ResetModule();
            _fade.OnComplete.RemoveListener(OnComplete);
        }

        public void Play(CancellationTokenSource cts = null)
        {
            if (!Authorized)
            {
                Debug.LogWarning($"{this} Module is not authorized");
                return;
            }
            if (!IsInitialized)
            {
                // A module that is not yet initialized only initializes here; the tip plays on the
                // next call.
                Initialization();
                return;
            }
            // The same source is kept so OnComplete can check it and pass it on to the later
            // steps.
            _cts = cts;
            _config = new FadeConfig();
            Character.FindModule<CharacterTipUIMoudle>().Enabled();
            _fade.Duration = _config.AnimationSteps[_config.CurrentAnimationStep].duration;
            _fade.DelayTime = _config.AnimationSteps[_config.CurrentAnimationStep].delayTime;
            if (_config.AnimationSteps[_config.CurrentAnimationStep].type == FadeType.FadeIn)
            {
                _fade.DoFadeIn(cts);
            }
            else if (_config.AnimationSteps[_config.CurrentAnimationStep].type == FadeType.FadeOut)
            {
                _fade.DoFadeOut(cts);
            }
        }

        /// <summary>
        /// Uses the fader's completion event as its trigger but waits on the fader's status before
        /// acting: on cancellation it waits for Idle before hiding, otherwise it waits for Complete
        /// so the next step is not set up while the fader still reports the previous fade.
        /// </summary>
        private async void OnComplete(Character character)
        {
            if (_cts.IsCancellationRequested)
            {
                await UniTask.WaitUntil(() => _fade.CurrentStatus == CharacterTween.AnimationStatus.Idle);
                ResetTip();
                return;
            }
            await UniTask.WaitUntil(() => _fade.CurrentStatus == CharacterTween.AnimationStatus.Complete);
            // Default steps: fade in over 0.5s at once, then fade out over 0.5s after a 0.5s
            // delay, about 1.5s in all before ResetTip hides the tip.
            if (_config.CurrentAnimationStep < _config.TotalAnimationStep - 1)
            {
                _config.CurrentAnimationStep++;
                _fade.Duration = _config.AnimationSteps[_config.CurrentAnimationStep].duration;
                _fade.DelayTime = _config.AnimationSteps[_config.CurrentAnimationStep].delayTime;
                if (_config.AnimationSteps[_config.CurrentAnimationStep].type == FadeType.FadeIn)
                {
                    _fade.DoFadeIn(_cts);
                }
                else if (_config.AnimationSteps[_config.CurrentAnimationStep].type == FadeType.FadeOut)
                {
                    _fade.DoFadeOut(_cts);
                }
            }
            else
            {
                ResetTip();
            }
        }

        private void ResetTip()
        {
            Character.FindModule<CharacterTipUIMoudle>().Disable();
        }

        public class FadeConfig
        {
            public int CurrentAnimationStep = 0;

            public int TotalAnimationStep => AnimationSteps.Count;

            public List<(FadeType type, float duration, float delayTime)> AnimationSteps = new List<(FadeType, float, float)>()
            {
                (FadeType.FadeIn, 0.5f, 0f),
                (FadeType.FadeOut, 0.5f, 0.5f)
            };
        }
        
    }
}
