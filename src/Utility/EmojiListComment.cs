/*
 * Parses the emoji-list reply. Only when e is 0 and ErrString is empty does it store the reply in
 * CacheData and then raise UpdateEmojiData, so listeners read the new data from the cache. A
 * failed reply changes nothing and raises no event.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class EmojiListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var emojiListInfo = JsonUtility.FromJson<EmojiDataInfo>(data.ToString());
            if (emojiListInfo.e == 0 && string.IsNullOrEmpty(emojiListInfo.ErrString))
            {
                CacheData.Inst.EmojiListInfo = emojiListInfo;
                EmojiSettingEvent.Trigger(EmojiSettingEventType.UpdateEmojiData);
            }
        }
    }

    [System.Serializable]
    public class EmojiDataInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
        /// <summary>
        /// List holds the two emoji groups as one nested object rather than as an array.
        /// </summary>
        public EmojiListInfo List;
    }

    [System.Serializable]
    public class EmojiListInfo
    {
        public List<EmojiInfo> General = new List<EmojiInfo>();
        public List<EmojiInfo> Character = new List<EmojiInfo>();
    }

    [System.Serializable]
    public class EmojiInfo
    {
        public string ItemName;
        public string PrizeType;
        public string TargetID;
    }
}
