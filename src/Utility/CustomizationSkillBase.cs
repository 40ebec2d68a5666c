using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// Base of skill performances. A playing performance is registered (BeginPlaying) until it
    /// ends (EndPlaying), so a battle result can wait for it, and a layer clean-up can keep it
    /// alive until it has finished instead of cutting it off.
    /// </summary>
    public class CustomizationSkillBase : MonoBehaviour
    {
        private const int PollIntervalMs = 50;

        private static readonly HashSet<GameObject> s_playing = new HashSet<GameObject>();
        private static readonly HashSet<GameObject> s_destroyWhenFinished = new HashSet<GameObject>();

        #region Static registry

        public static void RegisterPlaying(GameObject go)
        {
            if (go != null) s_playing.Add(go);
        }

        public static void UnregisterPlaying(GameObject go)
        {
            if (go == null) return;
            s_playing.Remove(go);
            s_destroyWhenFinished.Remove(go);
        }

        public static bool HasPlayingSkill()
        {
            s_playing.RemoveWhere(x => x == null);
            return s_playing.Count > 0;
        }

        /// <summary>
        /// True when <paramref name="go"/> is still playing: it is then destroyed when it finishes
        /// and the caller must not destroy it now.
        /// </summary>
        public static bool TryKeepUntilFinished(GameObject go)
        {
            if (go == null || !s_playing.Contains(go)) return false;
            s_destroyWhenFinished.Add(go);
            return true;
        }

        /// <summary>
        /// Waits until no performance is playing, at most <paramref name="maxMs"/> ms. Returns
        /// true when the wait was cancelled.
        /// </summary>
        public static async UniTask<bool> WaitPlayingSkillsAsync(int maxMs, CancellationToken ct)
        {
            int waited = 0;
            while (HasPlayingSkill() && waited < maxMs)
            {
                if (await UniTask.Delay(PollIntervalMs, cancellationToken: ct).SuppressCancellationThrow())
                    return true;
                waited += PollIntervalMs;
            }
            return ct.IsCancellationRequested;
        }

        #endregion

        #region Instance

        protected void BeginPlaying()
        {
            RegisterPlaying(gameObject);
        }

        /// <summary>The performance ended: unregistered, and destroyed if a clean-up kept it.</summary>
        protected void EndPlaying()
        {
            bool destroy = s_destroyWhenFinished.Contains(gameObject);
            UnregisterPlaying(gameObject);
            if (destroy) Destroy(gameObject);
        }

        protected virtual void OnDestroy()
        {
            UnregisterPlaying(gameObject);
        }

        #endregion
    }
}
