/*
 * Handles a friend fight invitation pushed from the server. An error code or error text is logged
 * and the packet is dropped. Otherwise a friend request notification is created through
 * BaseCreate, and its callback raises FriendFightInviteNotify with the parsed inviter, table and
 * timeout details.
 */
using System;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class FriendFightInviteNotifyComment : IPacketHandler
    {
        public void Process( JObject data )
        {
            FriendFightInviteNotifyInfo info = JsonUtility.FromJson<FriendFightInviteNotifyInfo>( data.ToString() );
            if( info.e != 0 || info.ErrString != "" ) {
                Debug.LogError( $"e:{info.e} ErrString:{info.ErrString}" );
                return;
            }
            // The event is raised from inside the callback, so listeners see it only when
            // CloneFriendRequestNotify invokes it.
            Singleton<BaseCreate>.Inst.CloneFriendRequestNotify( () => {
                FriendListEvent.Trigger( FriendListEventType.FriendFightInviteNotify, invite: info );
            } );
        }
    }

    [Serializable]
    public class FriendFightInviteNotifyInfo
    {
        public int e;
        public string s;
        public int InviterPlayerID;
        public string InviterPlayerAccount;
        public string InviterPlayerNickname;
        public int InviterPlayerIcon;
        public int ListenLauchID;
        public int TableID;
        public string Password;
        public long Timeup;
        public int MatchType;
        public string ErrString = "";
    }
}
