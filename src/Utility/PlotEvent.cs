/*
 * Carries the payload for plot and chapter events; Trigger fills a single static instance and
 * broadcasts it through EventMGR.SendNotify.
 */
using Utility.Event;
using System;
using System.Collections.Generic;

namespace Utility
{
    /// <summary>
    /// 劇情事件, 會傳入劇情編號與是否已領取
    /// </summary>
    public struct PlotEvent
    {
        public PlotEventType Type;

        /// <summary>
        /// 劇情內容
        /// </summary>
        public string PlotId;

        /// <summary>
        /// 劇情是否已領取
        /// </summary>
        public bool IsObtained;

        /// <summary>
        /// 此角色ID 
        /// </summary>
        public string CharacterId;

        /// <summary>
        /// 對應劇情ID
        /// </summary>
        public string ChapterCharacterKey;

        /// <summary>
        /// 場次id
        /// </summary>
        public int SceneId;

        /// <summary>
        /// 該場次是否已經完成
        /// </summary>
        public bool AwardIsDone;

        /// <summary>
        /// 劇情章節清單
        /// </summary>
        public List<ChapterCharacterListData> ChapterCharacterList;

        /// <summary>
        /// 劇情章節資料
        /// </summary>
        public Lobby.PlotChapterData PlotChapterData;
        
        /// <summary>
        /// Reused by every Trigger call. All fields are overwritten each time, so no value carries
        /// over from an earlier event, and because PlotEvent is a struct, listeners receive a copy.
        /// </summary>
        static PlotEvent _event;
        /// <summary>
        /// Every argument except the type is optional, and anything omitted is sent as null, false
        /// or 0.
        /// </summary>
        public static void Trigger(
            PlotEventType type, 
            string plotId = null, 
            string characterId = null, 
            bool isObtained = false, 
            bool awardIsDone = false,
            List<ChapterCharacterListData> chapterCharacterList = null,
            Lobby.PlotChapterData plotChapterData = null,
            string chapterCharacterKey = null,
            int sceneId = 0)
        {
            _event.Type = type;
            _event.PlotId = plotId;
            _event.CharacterId = characterId;
            _event.IsObtained = isObtained;
            _event.AwardIsDone = awardIsDone;
            _event.ChapterCharacterList = chapterCharacterList;
            _event.PlotChapterData = plotChapterData;
            _event.ChapterCharacterKey = chapterCharacterKey;
            _event.SceneId = sceneId;
            
            EventMGR.SendNotify<PlotEvent>(_event);
        }
    }
}
