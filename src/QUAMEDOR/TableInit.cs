/*
 * Serializable shapes for a table-init payload. TableInit holds the error fields, round and scene
 * data, chapter keys, players and a SpacConfInfo. SpacConfInfo in turn carries skill and buff
 * config strings, board and setting ID lists, and a WattingDuration of timing values.
 */
using System;
using System.Collections.Generic;
using Utility;
using Utility.Singleton;

namespace QUAMEDOR
{
    [Serializable]
    public class TableInit
    {
        public int e;
        public long RoundID;
        public SpacConfInfo SpacConf;
        /// <summary>
        /// A character chapter key wins over a main chapter key; the matching table is asked for
        /// SceneID's index within that chapter, and 0 is returned when neither key is set.
        /// </summary>
        public int GetChapterSceneIndex()
        {
            if (!string.IsNullOrEmpty(ChapterCharacterKey))
                return Singleton<ChapterCharactersTable>.Inst.FindSceneIndexBySceneID(ChapterCharacterKey, SceneID);
            if (!string.IsNullOrEmpty(ChapterMainKey))
                return Singleton<ChapterMainsTable>.Inst.FindSceneIndexBySceneID(ChapterMainKey, SceneID);
            return 0;
        }
        public string ErrString = "";
        public string ChapterMainKey;
        public string ChapterCharacterKey;
        public int CurRoundCount;
        public int SceneID;
        public List<int> ActivityIDs;
        /// <summary>
        /// Starts as an empty list, so a payload without Players yields no entries rather than
        /// null.
        /// </summary>
        public List<Player> Players = new List<Player>();
        public string FriendInviterAccount = "";
    }

    [Serializable]
    public class SpacConfInfo
    {
        public WattingDuration WattingDropDuration = new WattingDuration();
        public string SkillConf;
        public string BuffConf;
        public List<int> BoardIds;
        public List<int> SettingAntiBreakConfig;
        public List<int> SettingInterruptionConfig;
        public List<int> SettingLineConfig;
    }

    [Serializable]
    public class WattingDuration
    {
        public List<int> DropTime;
        public int PopUp;
        public int TipTime;
        public int BlackHoleAnimationTime;
        public int DieTipTime;
        public List<int> SelectDoneDropTime;
    }

    [Serializable]
    public class BuffDataIDs
    {
        public int BuffID;
    }

    [Serializable]
    public class BuffListData
    {
        public List<BuffDataIDs> Buffs;
    }
}
