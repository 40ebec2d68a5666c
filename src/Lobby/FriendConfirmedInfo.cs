/*
 * Holds the accept-invite reply fields that JsonUtility fills.
 */
using System;

namespace Lobby
{
    [Serializable]
    public class FriendConfirmedInfo
    {
        public int e;
        public string s;
        public string PlayerAccount;
        public bool IsOk;
        /// <summary>
        /// Decides on success whether the account is marked accepted and what IsOk is reported.
        /// </summary>
        public bool IsConfirmed;
        public string ErrString = "";
    }
}
