using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 玩家主線關卡資料來源
    /// </summary>
    [System.Serializable]
    public class MainStoryData
    {
        /// <summary>
        /// 章節關卡Key
        /// </summary>
        public string ChapterMainKey;

        /// <summary>
        /// 章節關卡index
        /// </summary>
        public int Index;

        /// <summary>
        /// 章節關卡ID
        /// </summary>
        public int SceneID;

        /// <summary>
        /// 是否讓位置移動到現在劇情位置
        /// </summary>
        public bool IsNow;
        
        /// <summary>
        /// 是否已經完成
        /// </summary>
        public bool IsDone;

        /// <summary>
        /// 玩家所在的主線關卡表演名稱
        /// </summary>
        public string LevelName;

        /// <summary>
        /// 玩家所在的主線關卡表演位置
        /// </summary>
        public Vector2 Position;

        /// <summary>
        /// 條件描述
        /// </summary>
        public List<string[]> Conditions;
        
        /// <summary>
        /// 背景小圖：SceneBG 欄的圖片鍵
        /// </summary>
        public string BackgroundImageKey;
    }
    
    /// <summary>
    /// 主線劇情事件
    /// </summary>
    public struct MainStoryEvent
    {
        public MainStoryEventType Type;
        
        /// <summary>
        ///  主線劇情的 Id
        /// </summary>
        public int MainStoryId;
       
        /// <summary>
        /// 主線劇情的 Data
        /// </summary>
        public ChapterMainStory ChapterMainStory;
        
        /// <summary>
        /// 主線劇情的 Data 清單
        /// </summary>
        public List<ChapterMainStory> ChapterMainStoryList;
        
        /// <summary>
        /// 主線劇章節物件(只有要切換到下一個章節才會有此資訊)
        /// </summary>
        public ChapterMainsClass ChapterMainsClass;
        /// <summary>
        /// 章節Key
        /// </summary>
        public string ChapterMainKey;
        /// <summary>
        /// 關卡ID
        /// </summary>
        public int SceneID;
        
        /// <summary>
        /// One shared static instance is reused by every Trigger call.
        /// </summary>
        private static MainStoryEvent _event;
        
        /// <summary>
        /// 觸發事件
        /// </summary>
        public static void Trigger(MainStoryEventType type, int mainStoryId = 0, ChapterMainStory ChapterMainStory = null, string chapterMainKey = "", ChapterMainsClass chapterMainsClass = null, List<ChapterMainStory> chapterMainStoryList = null,int sceneID =0)
        {
            // Every field is written on each call, including defaults, so no value from an earlier
            // trigger carries over into this notification.
            _event.Type = type;
            _event.MainStoryId = mainStoryId;
            _event.ChapterMainStory = ChapterMainStory;
            _event.ChapterMainStoryList = chapterMainStoryList;
            
            _event.ChapterMainKey = chapterMainKey;
            _event.ChapterMainsClass = chapterMainsClass;
            _event.SceneID = sceneID;
            Utility.Event.EventMGR.SendNotify(_event);
        }
    }
}
