/*
 * Holds the delete-friend reply fields that JsonUtility fills.
 */
using System;

namespace Lobby
{
    [Serializable]
    public class FriendDeleteInfo
    {
        public int e;
        public string s;
        public bool IsOk;
        public string ErrString = "";
    }
}
