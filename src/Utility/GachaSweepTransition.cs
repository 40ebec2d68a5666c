/*
 * Plays a one-shot Spine sweep, calls a callback CoveredDelay seconds in, and hides itself when
 * the animation completes; Stop cancels the pending callback and clears the animation tracks.
 */
using System;
using DG.Tweening;
using Spine;
using Spine.Unity;
using UnityEngine;

namespace Utility {
    public class GachaSweepTransition : MonoBehaviour {
        const string AnimLoadingScreen="loading_screen";
        const float CoveredDelay=0.5f;

        [SerializeField] SkeletonGraphic _spine;

        Tween _coveredTween;

        /// <summary>
        /// Kills a still-pending callback if the object is destroyed during the transition.
        /// </summary>
        void OnDestroy () {
            _coveredTween?.Kill ();
        }

        /// <summary>
        /// 啟動轉場：播放 spine 動畫，延遲 CoveredDelay 後呼叫 onCovered；
        /// 動畫播放完畢時自動關閉。
        /// </summary>
        public void Play (Action onCovered) {
            // Stopping first kills any pending callback from an earlier Play before the animation
            // restarts.
            Stop ();
            gameObject.SetActive (true);
            SoundEvent.Trigger (SoundEventType.GlobalPlaySound, SceneType.None, SoundStateType.Effect,
                "loading_transition", false, false, 0, 0, false, null, false, null, false);
            _spine.Initialize (true);
            // The Complete handler deactivates the object when the non-looping animation ends.
            _spine.AnimationState.SetAnimation (0, AnimLoadingScreen, false).Complete += delegate (TrackEntry v) {
                gameObject.SetActive (false);
            };
            // SetLink ties the delayed call to this GameObject, so destroying the object kills the
            // call.
            _coveredTween=DOVirtual.DelayedCall (CoveredDelay,delegate {
                if (onCovered!=null) {
                    onCovered ();
                }
            }).SetLink (gameObject);
        }

        /// <summary>強制停止轉場（例如畫面被切走／關閉時）。</summary>
        public void Stop () {
            _coveredTween?.Kill ();
            _coveredTween=null;
            // 清除動畫軌道
            if (_spine != null && _spine.AnimationState != null) {
                _spine.AnimationState.ClearTracks ();
            }
            gameObject.SetActive (false);
        }
    }
}
