/*
 * Serializable record for one battle dialogue line, holding the story ID, per-slot character IDs
 * and effects, sort order, audio names, speaker name and message ID.
 */
using System;
using System.Collections.Generic;

namespace Utility {
    [Serializable]
    public class BattleDialogueData
    {
        public string StoryId;
        public List<string> CharacterIds = new List<string>();
        public List<string> CharacterEffect = new List<string>();
        public int SortOrder;
        public string BGM;
        public string Sound;
        public string CharacterName;
        public string MessageId;
    }
}
