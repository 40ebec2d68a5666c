/*
 * Moves the tip from its top rest point down through the centre and below while fading it in and
 * then out, one step at a time. Play sets up CharacterMovement and CharacterFader for step 0 and
 * starts both; the movement's completion event runs OnComplete, which waits for the fade to finish
 * too and then starts the next step or ends the run. ResetTip hides the tip and returns it to
 * OriginalPoint, so the next run starts from the top again. Movement and fade share the step held
 * in _config and the token in _cts.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility.Extensions;

namespace Utility
{
    [RequireComponent(typeof(CharacterMovement))]
    [RequireComponent(typeof(CharacterFader))]
    public class AnimationTopToBottomModule : CharacterModule
    {
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private TTBConfig _config;
        private CharacterMovement _movement;
        private CharacterFader _fade;
        public override void Initialization()
        {
            base.Initialization();
            _movement = Character.FindModule<CharacterMovement>() ?? gameObject.GetOrAddComponent<CharacterMovement>();
            _fade = Character.FindModule<CharacterFader>() ?? gameObject.GetOrAddComponent<CharacterFader>();
            _config = new TTBConfig();
            _movement.OnComplete.AddListener(OnComplete);
        }
        public override void ResetModule()
        {
            base.ResetModule();
            _movement.OnComplete.RemoveListener(OnComplete);
        }

        public void Play(CancellationTokenSource cts = null)
        {
            if (!Authorized)
            {
                Debug.LogWarning($"{this} Module is not authorized");
                return;
            }
            // A module that is not yet initialized only initializes here; nothing moves until Play
            // is called again.
            if (!IsInitialized)
            {
                Initialization();
                return;
            }
            _cts = cts;
            _config = new TTBConfig();
            Character.FindModule<CharacterTipUIMoudle>().Enabled();
            _movement.SetTargetPoint(_config.AnimationSteps[_config.CurrentAnimationStep].positionData.targetPoint);
            _movement.SetDuration(_config.AnimationSteps[_config.CurrentAnimationStep].positionData.duration);
            _movement.SetDelayTime(_config.AnimationSteps[_config.CurrentAnimationStep].positionData.delayTime);
            _fade.Duration = _config.AnimationSteps[_config.CurrentAnimationStep].fadeData.duration;
            _fade.DelayTime = _config.AnimationSteps[_config.CurrentAnimationStep].fadeData.delayTime;
            // Movement and fade start in the same frame with their own durations and delays, which
            // every default step keeps equal so both end together.
            _movement.DoMovement(cts);
            if (_config.AnimationSteps[_config.CurrentAnimationStep].fadeData.type == FadeType.FadeIn)
            {
                _fade.DoFadeIn(cts);
            }
            else if (_config.AnimationSteps[_config.CurrentAnimationStep].fadeData.type == FadeType.FadeOut)
            {
                _fade.DoFadeOut(cts);
            }
        }

        /// <summary>
        /// Only the movement signals completion, so the fade's Complete status is awaited before
        /// the next step is set up; on cancellation the tip is hidden and moved back at once.
        /// </summary>
        private async void OnComplete(Character character)
        {
            if (_cts.IsCancellationRequested)
            {
                ResetTip();
                return;
            }
            await UniTask.WaitUntil(() => _fade.CurrentStatus == CharacterTween.AnimationStatus.Complete);
            // Default run: from where the tip stands, move to (0,0) in 0.5s while fading in, then
            // after 0.5s move to (0,-50) in 0.5s while fading out, about 1.5s before ResetTip.
            if (_config.CurrentAnimationStep < _config.TotalAnimationStep - 1)
            {
                _config.CurrentAnimationStep++;
                _movement.SetTargetPoint(_config.AnimationSteps[_config.CurrentAnimationStep].positionData.targetPoint);
                _movement.SetDuration(_config.AnimationSteps[_config.CurrentAnimationStep].positionData.duration);
                _movement.SetDelayTime(_config.AnimationSteps[_config.CurrentAnimationStep].positionData.delayTime);
                _fade.Duration = _config.AnimationSteps[_config.CurrentAnimationStep].fadeData.duration;
                _fade.DelayTime = _config.AnimationSteps[_config.CurrentAnimationStep].fadeData.delayTime;
                _movement.DoMovement(_cts);
                if (_config.AnimationSteps[_config.CurrentAnimationStep].fadeData.type == FadeType.FadeIn)
                {
                    _fade.DoFadeIn(_cts);
                }
                else if (_config.AnimationSteps[_config.CurrentAnimationStep].fadeData.type == FadeType.FadeOut)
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
            // The Vector3 is converted to the Vector2 anchored position, dropping z; (0,50) puts
            // the tip 50 units above the first step's target.
            gameObject.GetComponent<RectTransform>().anchoredPosition = _config.OriginalPoint;
        }

        public class TTBConfig
        {
            public int CurrentAnimationStep = 0;

            public int TotalAnimationStep => AnimationSteps.Count;

            public Vector3 OriginalPoint = new Vector3(0, 50);

            public List<((Vector3 targetPoint, float duration, float delayTime) positionData, 
            (FadeType type, float duration, float delayTime) fadeData)> AnimationSteps = new List<((Vector3 targetPoint, float duration, float delayTime), 
            (FadeType type, float duration, float delayTime))>();

            /// <summary>
            /// Each new config builds exactly these two steps, so Play always restarts from step 0
            /// of a fresh list.
            /// </summary>
            public TTBConfig()
            {
                CurrentAnimationStep = 0;
                AnimationSteps.Add(((new Vector3(0, 0), 0.5f, 0f),
                (FadeType.FadeIn, 0.5f, 0f)));

                AnimationSteps.Add(((new Vector3(0, 0-50), 0.5f, 0.5f),
                (FadeType.FadeOut, 0.5f, 0.5f)));
            }
        }
        
    }
}
