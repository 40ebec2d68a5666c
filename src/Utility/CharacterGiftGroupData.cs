/*
 * Holds one character's gift stages split by purchase status. CharacterGiftController.SetData
 * fills and sorts the three lists, and ShowCharacter merges them back together.
 */
using System.Collections.Generic;

namespace Utility
{
    public class CharacterGiftGroupData
    {
        public int    CharacterId;
        public readonly List<CharacterGiftStageInfo> CanBuyList    = new List<CharacterGiftStageInfo>();
        public readonly List<CharacterGiftStageInfo> PurchasedList = new List<CharacterGiftStageInfo>();
        public readonly List<CharacterGiftStageInfo> LockedList    = new List<CharacterGiftStageInfo>();

        public CharacterGiftGroupData(int characterId)
        {
            CharacterId = characterId;
        }
    }
}
