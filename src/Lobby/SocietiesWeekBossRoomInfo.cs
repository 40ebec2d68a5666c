/*
 * Describes the weekly boss room response: ready and match timing, scene, round counters and the
 * player list. IsOk needs both e equal to 0 and State matching "Success" in any letter case.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace Lobby
{
    /// <summary>服務器回應的週首領房間</summary>
    [Serializable]
    public class SocietiesWeekBossRoomInfo
    {
        /// <summary>0 表示成功</summary>
        public int e;
        /// <summary>房間狀態，與一般挑戰房間相同以 Success 表示成功</summary>
        public string State = "";
        public string ErrString = "";
        public string s = "";
        public long ReadyDuration;
        public long ReadyTimeup;
        public long TimeDuration;
        public long SceneID;
        public int CurRoundCount;
        public int MaxRoundCount;
        /// <summary>
        /// Starts empty, so a response without this field leaves an empty list rather than null.
        /// </summary>
        public List<SocietiesWeekBossRoomPlayer> Players = new();
        /// <summary>
        /// IsOk compares against this value with case ignored; a null State never matches.
        /// </summary>
        public const string StateSuccess = "Success";
        public const string StateFailed = "Failed";
        /// <summary>服務器判定為成功的房間</summary>
        public bool IsOk => e == 0 && string.Equals(State, StateSuccess, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>服務器回應中的房間成員</summary>
    [Serializable]
    public class SocietiesWeekBossRoomPlayer
    {
        public string Account = "";
        public string AvatarUrl = "";
        public string NickName = "";
        public long CharacterID;
        public long SkinID;
        public long CardID;
        public long CharacterRank;
        public int Icon;
        public long Score;
    }
}
