/*
 * Serializable reply shapes for the dispatch start and recommend requests, read by JsonUtility.
 * Their handlers still re-read Slot and Direction from the raw JObject afterwards.
 */
using System;
using Lobby;
using UnityEngine;

namespace Utility
{
    // INFO 之外的派遣請求(Start/Recommend)回應的原始形狀
    [Serializable]
    public class SocietiesDispatchStartInfo
    {
        public int e;
        // 預設 "" 避免收到 null
        public string ErrString = "";
        public string s;
        public int Direction;
        public long CharacterID;
        public SocietiesDispatchSlot Slot;
    }

    [Serializable]
    public class SocietiesDispatchRecommendInfo
    {
        public int e;
        // 預設 "" 避免收到 null
        public string ErrString = "";
        public string s;
        /// <summary>
        /// Only a fallback: the handler re-reads Direction from the raw token, which may be a name.
        /// </summary>
        public int Direction;
    }
}
