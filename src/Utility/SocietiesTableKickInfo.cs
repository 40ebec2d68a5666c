/*
 * Serializable shape of the kick push; PlayerID is compared with the player's own ID.
 */
using System;

namespace Utility
{
    /// <summary>
    /// 社員被踢出的推播。PlayerID 為被踢出的玩家。
    /// </summary>

    [Serializable]
    public class SocietiesTableKickInfo
    {
        public int e;
        public long PlayerID;
        public string ErrString = "";
    }
}
