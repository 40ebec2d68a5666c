// Stand-in of spine-unity's SkeletonDataAsset: holds a skeleton's data; with no exported skeleton here, a blank one.
using System;
using UnityEngine;

namespace Spine.Unity
{
    public class SkeletonDataAsset : ScriptableObject
    {
        public float scale = 0.01f;

        [NonSerialized]
        private SkeletonData _skeletonData;

        public SkeletonData GetSkeletonData(bool quiet)
        {
            return _skeletonData ??= new SkeletonData { Name = name };
        }
    }
}
