/*
 * Runs a DOTween sequence of numbered steps and reports each step through callbacks. SetPlay
 * builds a new sequence, replacing any earlier one. Play and Pause toggle it. When the sequence
 * finishes, the tween is dropped, then OnTotalComplete fires with this player's Type.
 */
using DG.Tweening;
using System;
using UnityEngine;
using Utility;
using Utility.Other;

namespace QUAMEDOR
{
    public class EnergyBarTweenPlayer : CharacterModule
    {
        [SerializeField] private float speed = 200;
        public EnergyBarTweenPlayerType Type;
        public Action<int, EnergyBarTweenPlayerType> OnStart;
        public Action<int, EnergyBarTweenPlayerType> OnComplete;
        public Action<EnergyBarTweenPlayerType> OnTotalComplete;

        private Sequence _sequence;

        #region Property

        public Sequence Sequence => _sequence;

        #endregion
        
        #region Setting

        /// <summary>
        /// Builds `showCount` steps that each run a start callback, an interval and a complete
        /// callback. For `showCount` 3, the callbacks fire as start 0, complete 0, start 1,
        /// complete 1, start 2, complete 2, then the sequence completes. `showCount` 0 yields an
        /// empty sequence.
        /// </summary>
        public void SetPlay(long totalTime = 0, int showCount = 0)
        {
            Log($"SetPlay showCount:{showCount}");
            var start = 0f;

            _sequence?.Kill();
            _sequence = DOTween.Sequence();
            for (var i = 0; i < showCount; i++)
            {
                // Copies the loop index so each local function keeps its own step number rather
                // than the loop variable's final value.
                var eventNumber = i;
                void OnStartAction() => OnEventStart(eventNumber);
                void OnCompleteAction() => OnEventComplete(eventNumber);
                _sequence.AppendCallback(OnStartAction).AppendInterval(start).AppendCallback(OnCompleteAction);
            }

            _sequence.OnComplete(OnSequenceComplete);
        }

        public void Play()
        {
            Log("Play _sequence");
            // Guards on null and on the playing state, so calling Play before SetPlay or after
            // completion does nothing.
            if (_sequence != null && !_sequence.IsPlaying())
                _sequence.Play();

        }

        public void Pause()
        {
            Log("Pause _sequence");
            if (_sequence != null && _sequence.IsPlaying())
                _sequence.Pause();
        }

        public void Reset()
        {
            Log("Reset _sequence");
            _sequence?.Kill();
            _sequence = null;

        }

        private void OnEventStart(int eventNumber)
        {
            OnStart?.Invoke(eventNumber, Type);
        }
        
        private void OnEventComplete(int eventNumber)
        {
            OnComplete?.Invoke(eventNumber, Type);
        }

        /// <summary>
        /// Reset runs before OnTotalComplete, so a listener can call SetPlay again without its new
        /// sequence being killed here.
        /// </summary>
        private void OnSequenceComplete()
        {
            Reset();
            OnTotalComplete?.Invoke(Type);
        }

        private void Log(string msg)
        {
        }

        #endregion
    }
}
