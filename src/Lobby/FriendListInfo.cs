using System;
using System.Collections.Generic;

namespace Lobby
{
    /// <summary>friend|list answer: friends, requests sent, and requests waiting for this player.</summary>
    [Serializable]
    public class FriendListInfo
    {
        public int e;
        public string ErrString = "";
        public List<FriendPlayerInfo> FriendList;
        public List<FriendPlayerInfo> ApplyingList;
        public List<FriendPlayerInfo> ToBeConfirmendList;
    }
}
