/*
 * A ScriptableObject asset, creatable from the editor's asset menu, that holds entries pairing an
 * integer ID with a Spine skeleton data asset.
 */
using System;
using Spine.Unity;
using UnityEngine;

namespace Utility
{
    [CreateAssetMenu(fileName = "AssetBuffSpineObject", menuName = "ScriptableObject/AssetBuffSpine", order = 1)]
    public class BuffObject : ScriptableObject
    {
        public AssetBuffSpineObject[] m_Data;
    }

    [Serializable]
    public class AssetBuffSpineObject
    {
        public int ID;
        public SkeletonDataAsset SkeletonDataAsset;
    }
}
