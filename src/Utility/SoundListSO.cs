using System.Collections.Generic;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// A sound list asset (SoundListBGM, SoundListGameSFX, ...): clips looked up by name.
    /// </summary>
    public class SoundListSO : ScriptableObject
    {
        public List<ClipInfo> Clips = new List<ClipInfo>();

        /// <summary>
        /// The clip named <paramref name="name"/>, or null when the list has none.
        /// </summary>
        public ClipInfo ReadData(string name)
        {
            if (Clips == null) return null;
            foreach (var clip in Clips)
            {
                if (clip != null && clip.Name == name)
                    return clip;
            }
            return null;
        }
    }
}
