/*
 * Loads story lines from a JSON table string and looks them up by STORY_KEY. SaveData skips
 * entries with no Setting, keeps every row in load order and indexes each row by its key, where a
 * repeated key keeps the last row. Empty input records a False marker with TableCheck and leaves
 * any earlier data in place.
 */
using System.Collections.Generic;
using Utility.Singleton;

namespace Utility
{
    public class StoryTable : Singleton<StoryTable>
    {
        private Dictionary<string, StoryClass> _storyDict;
        private List<StoryClass> _allStories;

        public void SaveData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                Singleton<TableCheck>.Inst.CheckTableList.Add("Story _ False");
                return;
            }

            Singleton<TableCheck>.Inst.CheckTableList.Add("Story _ True");

            var storyList = TableJson.DeserializeList<StoryParse>(data, "Story");

            int estimatedSize = storyList.Count;
            _allStories = new List<StoryClass>(estimatedSize);
            _storyDict = new Dictionary<string, StoryClass>(estimatedSize);

            foreach (StoryParse storyParse in storyList)
            {
                if (storyParse?.Setting == null) continue;

                var story = storyParse.Setting;
                _allStories.Add(story);
                // Every row needs a non-null STORY_KEY, since assigning a null key to a Dictionary
                // throws and stops the load partway.
                _storyDict[story.STORY_KEY] = story;
            }
        }

        public StoryClass FindDataByID(string id)
        {
            // id must not be null for the same reason. An unknown key returns null.
            if (_storyDict != null && _storyDict.TryGetValue(id, out StoryClass story))
            {
                return story;
            }

            return null;
        }

        public List<StoryClass> GetAllStories()
        {
            // Rows come back in load order; SORT_ORDER is not applied here, and the stored list
            // itself is returned.
            return _allStories ?? new List<StoryClass>();
        }
    }

    [System.Serializable]
    public class StoryParse
    {
        public StoryClass Setting;
    }

    [System.Serializable]
    public class StoryClass
    {
        public string STORY_KEY;                  // 劇情KEY
        public int SORT_ORDER;                    // 排序用編號
        public string BGM;                        // BGM
        public string SOUND;                      // 語音
        public string CHARACTERS_NAME;            // 角色名顯示
        public string MESSAGE_ID;                 // 對話文字內容 (關聯語系中的ID)
        public List<string> CHARACTERS_IMAGE = new List<string>(); // 角色立繪
        public List<string> CHARACTERS_EFFECT = new List<string>();  // 角色特效
    }
}
