/*
 * Serializable selection payloads for friend fights: a normal match holds one character and its
 * skill IDs, and a group match holds a list of character, skin and skill selections. All lists
 * start empty.
 */
using System;
using System.Collections.Generic;

namespace Utility
{
    [Serializable]
    public class FriendFightNormalMatchInfo
    {
        public long SelectCharacterID;
        public List<long> SelectSkillIDs = new List<long>();
    }

    [Serializable]
    public class FriendFightGroupMatchSelectInfo
    {
        public long CharacterID;
        public long SkinID;
        public List<long> SkillIDs = new List<long>();
    }

    [Serializable]
    public class FriendFightGroupMatchInfo
    {
        public List<FriendFightGroupMatchSelectInfo> Selects = new List<FriendFightGroupMatchSelectInfo>();
    }
}
