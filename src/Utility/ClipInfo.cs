using System;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// One named clip of a sound list; ID identifies the sound for StopSoundsByID.
    /// </summary>
    [Serializable]
    public class ClipInfo
    {
        public int ID;
        public string Name;
        public AudioClip Clip;
    }
}
