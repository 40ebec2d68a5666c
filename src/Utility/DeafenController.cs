/*
 * Mutes all game audio through the global AudioListener volume while any release ID is active: the
 * set going from empty to one member saves and zeroes the volume, and going back to empty restores
 * it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 聽力障礙：AudioListener.volume 置 0 全域靜音（不關閉 AudioListener 元件）。
    /// 堆疊去重：同時段多個 releaseID 並存時，第一個 Push 存快照、最後一個 Pop 才還原，
    /// 避免提早還原。
    /// <see cref="Reset"/> 強制還原並清空，以免靜音殘留。
    /// </summary>
    public static class DeafenController
    {
        private static readonly HashSet<int> _activeReleaseIDs = new();
        private static float _savedVolume = 1f;

        public static void Push(int releaseID)
        {
            // Example: Push(5), Push(9), Push(5) mutes once; Pop(5) keeps the silence and Pop(9)
            // restores.
            if (!_activeReleaseIDs.Add(releaseID)) return;
            if (_activeReleaseIDs.Count == 1)
            {
                _savedVolume = AudioListener.volume;
                AudioListener.volume = 0f;
            }
        }

        public static void Pop(int releaseID)
        {
            if (!_activeReleaseIDs.Remove(releaseID)) return;
            if (_activeReleaseIDs.Count == 0)
            {
                AudioListener.volume = _savedVolume;
            }
        }

        /// <summary>
        /// 強制還原並清空所有釋放 ID。
        /// </summary>
        public static void Reset()
        {
            // Restores only while muted, so a reset with nothing active leaves the current volume
            // untouched.
            if (_activeReleaseIDs.Count > 0)
            {
                AudioListener.volume = _savedVolume;
            }
            _activeReleaseIDs.Clear();
        }
    }
}
