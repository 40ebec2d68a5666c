/*
 * Broadcasts battle-plot notifications through EventMGR. Trigger writes every argument into one
 * shared static instance and hands it to SendNotify, so callers never build the struct themselves.
 * Any argument a caller leaves out is sent as null, zero or false.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Spine.Unity;
using UnityEngine;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    public struct BattlePlotEvent
    {
        /// <summary>
        /// Single buffer reused by every Trigger call, so each notification is built without
        /// allocating a new event.
        /// </summary>
        static BattlePlotEvent _event;
        public BattlePlotEventType Type;
        public string StoryId;
        public int SortOrder;
        public int CharacterId;
        public List<string> CharacterEffect;
        public string CharacterName;
        public string MessageId;
        public string ChapterMainKey;
        public string ChapterCharacterKey;
        public int ChapterSceneID;
        public bool IsWaitToNext;

        /// <summary>
        /// Every field is rewritten on each call, so nothing from an earlier trigger carries over.
        /// For example, a later call without characterEffect sends a null list even if the previous
        /// one carried effects.
        /// </summary>
        public static void Trigger(BattlePlotEventType type, string storyId = null, int sortOrder = 0,
            int characterId = 0, List<string> characterEffect = null, string characterName = null,
            string messageId = null, string chapterMainKey = null, string chapterCharacterKey = null,
            int chapterSceneID = 0, bool isWaitToNext = false)
        {
            _event.Type = type;
            _event.StoryId = storyId;
            _event.SortOrder = sortOrder;
            _event.CharacterId = characterId;
            _event.CharacterEffect = characterEffect;
            _event.CharacterName = characterName;
            _event.MessageId = messageId;
            _event.ChapterMainKey = chapterMainKey;
            _event.ChapterCharacterKey = chapterCharacterKey;
            _event.ChapterSceneID = chapterSceneID;
            _event.IsWaitToNext = isWaitToNext;
            EventMGR.SendNotify(_event);
        }
    }
}
