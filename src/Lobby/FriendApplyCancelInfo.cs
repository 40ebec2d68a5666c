/*
 * Holds the cancel-application reply fields that JsonUtility fills.
 */
using System;

namespace Lobby
{
    [Serializable]
    public class FriendApplyCancelInfo
    {
        public int e;
        public string s;
        public string PlayerAccount;
        public bool IsOk;
        public string ErrString = "";
    }
}
