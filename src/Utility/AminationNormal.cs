/*
 * Plays a tip as a timed list of steps: each step waits its delay, shows or hides the character's
 * tip UI, then waits its play time. Play starts a chain of Show calls, and OnComplete either
 * schedules the next Show or hides the tip when the steps run out or the token is cancelled.
 * Progress lives in _config, which Play replaces on each call, and _isPlaying keeps a second chain
 * from starting while one is waiting.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility.Extensions;

namespace Utility
{
    public class AminationNormal : CharacterModule
    {
        private bool _isPlaying;
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private NormalConfig _config;
        private CharacterTipUIMoudle _uiMoudle;

        public override void Initialization()
        {
            base.Initialization();
            _uiMoudle = Character.FindModule<CharacterTipUIMoudle>() ?? gameObject.GetOrAddComponent<CharacterTipUIMoudle>();
            _config = new NormalConfig();
        }

        /// <summary>
        /// On a module that is not yet initialized, the call only runs Initialization and returns,
        /// so nothing plays until Play is called again; replacing _config restarts from step 0.
        /// </summary>
        public void Play(CancellationTokenSource cts = null)
        {
            if (!Authorized)
            {
                Debug.LogWarning($"{this} Module is not authorized");
                return;
            }
            if (!IsInitialized)
            {
                Initialization();
                return;
            }
            _cts = cts ?? new CancellationTokenSource();
            _config = new NormalConfig();
            Show().Forget();
        }

        private async UniTaskVoid Show()
        {
            // A call made while a chain is waiting only logs, and that chain goes on with the
            // _config and _cts that Play has just put in place.
            if (_isPlaying)
            {
                Debug.LogWarning("The character animation is playing!");
                return;
            }
            _isPlaying = true;
            try
            {
                await UniTask.WaitForSeconds(_config.AnimationSteps[_config.CurrentAnimationStep].delayTime, cancellationToken: _cts.Token);
                if (_config.AnimationSteps[_config.CurrentAnimationStep].enabled)
                {
                    Character.FindModule<CharacterTipUIMoudle>().Enabled();
                }
                else
                {
                    Character.FindModule<CharacterTipUIMoudle>().Disable();
                }
                await UniTask.WaitForSeconds(_config.AnimationSteps[_config.CurrentAnimationStep].playTime, cancellationToken: _cts.Token);
                OnComplete();
            }
            catch (System.OperationCanceledException ex)
            {
                // Cancelling the token during either wait lands here and goes through OnComplete,
                // which sees the cancellation and hides the tip.
                if (ex.CancellationToken.IsCancellationRequested)
                {
                    OnComplete();
                }
            }
        }

        private void OnComplete()
        {
            _isPlaying = false;
            if (_cts.IsCancellationRequested)
            {
                ResetTip();
                return;
            }
            // With the default steps, step 0 shows at once and holds 1s, then step 1 waits 0.5s
            // and hides, so the tip stays visible for about 1.5s.
            if (_config.CurrentAnimationStep < _config.TotalAnimationStep - 1)
            {
                _config.CurrentAnimationStep++;
                Show().Forget();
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

        public class NormalConfig
        {
            public int CurrentAnimationStep = 0;

            public int TotalAnimationStep => AnimationSteps.Count;

            public List<(bool enabled, float playTime, float delayTime)> AnimationSteps = new List<(bool, float, float)>()
            {
                (true, 1f, 0),
                (false, 0f, 0.5f)
            };
        }
        
    }
}
