/*
 * An editor-creatable ScriptableObject asset listing background music clips, each keyed by a
 * string ID.
 */
using System;
using UnityEngine;

namespace Utility
{
    [CreateAssetMenu(fileName = "BGMObject", menuName = "ScriptableObject/BGM", order = 1)]
    public class BGMObject : ScriptableObject
    {
        public BGMInfo[] m_Data;
    }

    [Serializable]
    public class BGMInfo
    {
        public string ID;
        public AudioClip BGM;
    }
}
