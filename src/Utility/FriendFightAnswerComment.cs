/*
 * Handles the server's reply to answering a friend fight. An error code or error text clears the
 * friend fight flag, ends waiting and raises FriendFightAnswerComplete. Otherwise the flag is set
 * to whether the invite was accepted, and the same event carries that result as IsOk.
 */
using System;
using Cysharp.Threading.Tasks;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class FriendFightAnswerComment : IPacketHandler
    {
        public void Process( JObject data )
        {
            FriendFightAnswerInfo info = JsonUtility.FromJson<FriendFightAnswerInfo>( data.ToString() );
            if( info.e != 0 || info.ErrString != "" ) {
                Debug.LogError( $"e:{info.e} ErrString:{info.ErrString}" );
                WaitingEvent.Trigger( WaitingEventType.EndWaiting, false );
                Singleton<CacheData>.Inst.IsFriendFight = false;
                FriendListEvent.Trigger( FriendListEventType.FriendFightAnswerComplete );
                return;
            }

            bool accept = !info.IsReject;
            Singleton<CacheData>.Inst.IsFriendFight = accept;
            // Waiting ends here only on reject; an accepted answer leaves the waiting state
            // running.
            if( !accept ) {
                WaitingEvent.Trigger( WaitingEventType.EndWaiting, false );
            }

            FriendListEvent.Trigger( FriendListEventType.FriendFightAnswerComplete, IsOk: accept );
        }
    }

    [Serializable]
    public class FriendFightAnswerInfo
    {
        public int e;
        public string s;
        public bool IsReject;
        public string ErrString = "";
    }
}
