// Stand-in of DOTween's tween manager: the running top-level tweens, advanced once a frame.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    internal static class TweenManager
    {
        private static readonly List<Tween> Tweens = new List<Tween>();
        private static DOTweenComponent _component;

        internal static IReadOnlyList<Tween> Active => Tweens;

        internal static void Add(Tween tween)
        {
            Tweens.Add(tween);
            if (_component == null)
            {
                var go = new GameObject("[DOTween]");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _component = go.AddComponent<DOTweenComponent>();
            }
        }

        internal static void Remove(Tween tween)
        {
            Tweens.Remove(tween);
        }

        /// <summary>
        /// Every top-level tween advances in this one pass, whatever UpdateType was set, while
        /// DOTween runs Normal, Late, Fixed and Manual tweens in separate updates.
        /// </summary>
        internal static void Update(float deltaTime, float unscaledDeltaTime)
        {
            foreach (var tween in Tweens.ToArray())
            {
                if (!tween.active || tween.parent != null) continue;
                try
                {
                    if (IsGone(tween.target) || (tween.linkTarget is object && tween.linkTarget == null))
                    {
                        tween.Kill(false);
                        continue;
                    }
                    ApplyLink(tween);
                    if (!tween.isPlaying) continue;
                    float dt = (tween.isIndependentUpdate ? unscaledDeltaTime : deltaTime) * tween.timeScale;
                    tween.Seek(tween.elapsed + dt);
                }
                catch (Exception e)
                {
                    // Like DOTween's safe mode: a tween whose target or callback fails is dropped.
                    Debug.LogWarning("DOTween: a tween failed and was killed: " + e);
                    tween.Kill(false);
                }
            }
        }

        private static bool IsGone(object target)
        {
            return target is UnityEngine.Object o && o == null;
        }

        private static void ApplyLink(Tween tween)
        {
            if (tween.linkTarget is null || tween.linkBehaviour == LinkBehaviour.KillOnDestroy) return;
            bool activeNow = tween.linkTarget.activeInHierarchy;
            if (activeNow == tween.linkWasActive) return;
            tween.linkWasActive = activeNow;
            if (activeNow) tween.Play();
            else if (tween.linkBehaviour == LinkBehaviour.PauseOnDisablePlayOnEnable) tween.Pause();
        }
    }
}
