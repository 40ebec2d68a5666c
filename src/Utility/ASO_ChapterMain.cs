/*
 * An editor-creatable ScriptableObject asset describing main chapters: each entry has a key, a
 * background sprite and a list of scenes, and each scene is a string ID with a 2D vector.
 */
using System;
using UnityEngine;

namespace Utility
{
    [CreateAssetMenu(fileName = "ChapterMainObject", menuName = "ScriptableObject/ChapterMain", order = 1)]
    public class ChapterMainObject : ScriptableObject
    {
        public ChapterMainStoryInfo[] m_Data;
    }

    [Serializable]
    public class ChapterMainStoryInfo
    {
        public string ChapterMainKey;
        public Sprite Background;
        public ChapterMainScene[] Scenes;
    }

    [Serializable]
    public class ChapterMainScene
    {
        public string ID;
        public Vector2 V2;
    }
}
