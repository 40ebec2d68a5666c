/*
 * Serializable shape of a club level reply: current level and experience, error text, and one row
 * per level with a description message ID and an unlock flag. IsMaxLevel treats a next-level
 * experience of 0 or less as the top level.
 */
using System;
using System.Collections.Generic;
using Utility;

namespace Lobby
{
    [Serializable]
    public class SocietiesLevelPacketInfo
    {
        public int e;
        public int Level;
        public long Exp;
        public long ExpNext;

        public bool IsMaxLevel => ExpNext <= 0;

        public string ErrString = "";
        public string s = "";
        public List<SocietiesLevelPacketRow> List = new List<SocietiesLevelPacketRow>();
    }

    [Serializable]
    public class SocietiesLevelPacketRow
    {
        public int Level;
        public long DescMsgID;
        public bool Unlocked;
    }
}
