/*
 * Holds the friend-info update push fields that JsonUtility fills.
 */
using System;

namespace Lobby
{
    [Serializable]
    public class FriendInfoUpdate
    {
        public int e;
        /// <summary>
        /// An s beginning with "Add:" is queued by FriendInfoUpdateComment.
        /// </summary>
        public string s;
        public bool IsOK;
        public string ErrString = "";
    }
}
