using System;
using Spine.Unity;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// Shooting effect of a skill performance: loads the skill's SHOOT_FX skeleton onto the
    /// SkeletonGraphic under this node, then lets the performance go on. With no effect key it
    /// goes on at once.
    /// </summary>
    public class ShootFxActor : MonoBehaviour
    {
        private SkeletonGraphic _graphic;

        public void AddInterface(string key, Action onReady)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                onReady?.Invoke();
                return;
            }

            SpineCacheData.Inst.LoadData(key, (SkeletonDataAsset asset) =>
            {
                if (this == null) return;
                if (_graphic == null) _graphic = GetComponentInChildren<SkeletonGraphic>(true);
                if (_graphic != null && asset != null)
                {
                    _graphic.skeletonDataAsset = asset;
                    _graphic.Initialize(true);
                }
                onReady?.Invoke();
            }, true);
        }
    }
}
