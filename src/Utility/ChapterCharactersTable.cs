/*
 * Loads the ChapterCharacters table from a JSON string into a singleton cache and answers lookups
 * on it. SaveData deserializes the rows and keeps each non-null Setting in load order. It also
 * maps each row by CHAPTER_CHARACTER_KEY and unpacks its twenty numbered scene column groups into
 * a list of ChapterCharacterSceneData stored under the same key. The Find methods and
 * GetAllChapterCharacters only read these three caches, so they give empty or null results until
 * SaveData has run with non-empty data. FindSceneIndexBySceneID turns a table scene ID into a
 * 1-based slot that FindSceneByKeyAndID accepts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using System.Linq;
using Cysharp.Threading.Tasks;

namespace Utility
{
    #region ChapterCharactersTable
    
    /// <summary>
    /// 캐릭터챕터 테이블
    /// </summary>
    public class ChapterCharactersTable : Singleton.Singleton<ChapterCharactersTable>
    {
        // 기본 데이터 캐싱
        private Dictionary<string, ChapterCharactersClass> _chapterCharactersDict;

        // 전체 씬 데이터 캐싱 (테이블 컬럼 순서, 1부터 시작)
        private Dictionary<string, List<ChapterCharacterSceneData>> _chapterSceneDict;
        /// <summary>
        /// Rows in the order the deserializer returned them, including rows whose key repeats an
        /// earlier one, while the two dictionaries keep only the last row per key.
        /// </summary>
        private List<ChapterCharactersClass> _allChapterCharacters;
        
        // 최대 씬 개수 (테이블 헤더 기준)
        private const int MAX_SCENE_COUNT = 20;
        
        /// <summary>
        /// 데이터 저장
        /// </summary>
        public void SaveData(string data)
        {
            // Null or empty input records a false entry in TableCheck and returns before any cache
            // is touched, so caches from an earlier successful load stay in place.
            if (string.IsNullOrEmpty(data))
            {
                Utility.Singleton.Singleton<TableCheck>.Inst.CheckTableList.Add("ChapterCharacters _ False");
                return;
            }

            // The true marker only reflects that the input was non-empty, because it is added
            // before deserialization runs.
            Utility.Singleton.Singleton<TableCheck>.Inst.CheckTableList.Add("ChapterCharacters _ True");

            // Rows are read as ChapterCharactersParse wrappers under the ChapterCharacters table
            // name, and the row count sizes all three new collections.
            var parseList = TableJson.DeserializeList<ChapterCharactersParse>(data, "ChapterCharacters");
            int capacity = parseList.Count;

            // Each load builds new collections and replaces the fields rather than merging, so
            // lists handed out earlier by the getters keep the previous data.
            _allChapterCharacters = new List<ChapterCharactersClass>(capacity);
            _chapterCharactersDict = new Dictionary<string, ChapterCharactersClass>(capacity);
            _chapterSceneDict = new Dictionary<string, List<ChapterCharacterSceneData>>(capacity);

            foreach (var parse in parseList)
            {
                // Null rows and rows without a Setting are skipped entirely, so they appear in
                // none of the caches.
                if (parse?.Setting != null)
                {
                    var chapter = parse.Setting;
                    _allChapterCharacters.Add(chapter);

                    // 기본 Dictionary 캐싱
                    _chapterCharactersDict[chapter.CHAPTER_CHARACTER_KEY] = chapter;

                    // 씬 데이터 추출. MAX_SCENE_COUNT는 테이블 헤더 기준 최대 씬 개수
                    var sceneList = new List<ChapterCharacterSceneData>(MAX_SCENE_COUNT);
                    // ExtractSceneData always adds exactly 20 entries, matching the capacity
                    // reserved above.
                    ExtractSceneData(chapter, sceneList);
                    // Indexer assignment means a repeated key overwrites the earlier row's scene
                    // list instead of throwing, while a null CHAPTER_CHARACTER_KEY makes these
                    // dictionary assignments throw ArgumentNullException.
                    _chapterSceneDict[chapter.CHAPTER_CHARACTER_KEY] = sceneList;
                }
            }
        }
        
        /// <summary>
        /// ChapterCharactersClass에서 씬 데이터 추출
        /// </summary>
        private void ExtractSceneData(ChapterCharactersClass chapter, List<ChapterCharacterSceneData> sceneList)
        {
            // The twenty column groups are unpacked one call each in column order, so list entry
            // n-1 always comes from the columns ending in n; for example SCENE_ID_03 lands at
            // index 2.
            AddSceneIfValid(sceneList, chapter.SCENE_ID_01, chapter.STORY_PREREQUISITE_01, chapter.STORY_CONDITION_01, chapter.TITLE_01, chapter.CONTENT_01, chapter.ITEM_ID_01);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_02, chapter.STORY_PREREQUISITE_02, chapter.STORY_CONDITION_02, chapter.TITLE_02, chapter.CONTENT_02, chapter.ITEM_ID_02);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_03, chapter.STORY_PREREQUISITE_03, chapter.STORY_CONDITION_03, chapter.TITLE_03, chapter.CONTENT_03, chapter.ITEM_ID_03);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_04, chapter.STORY_PREREQUISITE_04, chapter.STORY_CONDITION_04, chapter.TITLE_04, chapter.CONTENT_04, chapter.ITEM_ID_04);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_05, chapter.STORY_PREREQUISITE_05, chapter.STORY_CONDITION_05, chapter.TITLE_05, chapter.CONTENT_05, chapter.ITEM_ID_05);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_06, chapter.STORY_PREREQUISITE_06, chapter.STORY_CONDITION_06, chapter.TITLE_06, chapter.CONTENT_06, chapter.ITEM_ID_06);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_07, chapter.STORY_PREREQUISITE_07, chapter.STORY_CONDITION_07, chapter.TITLE_07, chapter.CONTENT_07, chapter.ITEM_ID_07);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_08, chapter.STORY_PREREQUISITE_08, chapter.STORY_CONDITION_08, chapter.TITLE_08, chapter.CONTENT_08, chapter.ITEM_ID_08);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_09, chapter.STORY_PREREQUISITE_09, chapter.STORY_CONDITION_09, chapter.TITLE_09, chapter.CONTENT_09, chapter.ITEM_ID_09);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_10, chapter.STORY_PREREQUISITE_10, chapter.STORY_CONDITION_10, chapter.TITLE_10, chapter.CONTENT_10, chapter.ITEM_ID_10);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_11, chapter.STORY_PREREQUISITE_11, chapter.STORY_CONDITION_11, chapter.TITLE_11, chapter.CONTENT_11, chapter.ITEM_ID_11);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_12, chapter.STORY_PREREQUISITE_12, chapter.STORY_CONDITION_12, chapter.TITLE_12, chapter.CONTENT_12, chapter.ITEM_ID_12);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_13, chapter.STORY_PREREQUISITE_13, chapter.STORY_CONDITION_13, chapter.TITLE_13, chapter.CONTENT_13, chapter.ITEM_ID_13);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_14, chapter.STORY_PREREQUISITE_14, chapter.STORY_CONDITION_14, chapter.TITLE_14, chapter.CONTENT_14, chapter.ITEM_ID_14);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_15, chapter.STORY_PREREQUISITE_15, chapter.STORY_CONDITION_15, chapter.TITLE_15, chapter.CONTENT_15, chapter.ITEM_ID_15);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_16, chapter.STORY_PREREQUISITE_16, chapter.STORY_CONDITION_16, chapter.TITLE_16, chapter.CONTENT_16, chapter.ITEM_ID_16);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_17, chapter.STORY_PREREQUISITE_17, chapter.STORY_CONDITION_17, chapter.TITLE_17, chapter.CONTENT_17, chapter.ITEM_ID_17);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_18, chapter.STORY_PREREQUISITE_18, chapter.STORY_CONDITION_18, chapter.TITLE_18, chapter.CONTENT_18, chapter.ITEM_ID_18);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_19, chapter.STORY_PREREQUISITE_19, chapter.STORY_CONDITION_19, chapter.TITLE_19, chapter.CONTENT_19, chapter.ITEM_ID_19);
            AddSceneIfValid(sceneList, chapter.SCENE_ID_20, chapter.STORY_PREREQUISITE_20, chapter.STORY_CONDITION_20, chapter.TITLE_20, chapter.CONTENT_20, chapter.ITEM_ID_20);
        }

        /// <summary>
        /// 씬 데이터를 리스트에 추가 (빈 슬롯도 추가하여 인덱스 유지)
        /// </summary>
        private void AddSceneIfValid(List<ChapterCharacterSceneData> list, List<string> sceneID, List<int> prerequisite, string storyCondition, string title, string content, List<List<string>> itemID)
        {
            // No field is checked: a chapter with only groups 01 to 03 filled still yields 20
            // entries, of which the last 17 hold nulls, so every later scene keeps its
            // column-based position.
            list.Add(new ChapterCharacterSceneData
            {
                SceneID = sceneID,
                StoryPrerequisite = prerequisite,
                StoryCondition = storyCondition,
                Title = title,
                Content = content,
                ItemID = itemID
            });
        }
        
        /// <summary>
        /// 챕터의 모든 씬 리스트 가져오기
        /// </summary>
        public List<ChapterCharacterSceneData> FindAllScenesByKey(string chapterCharacterKey)
        {
            // The returned list is the cached instance itself, so a caller that edits it changes
            // what later lookups see; an unknown key yields a new empty list instead, and a null
            // key throws once data is loaded because TryGetValue rejects null.
            if (_chapterSceneDict != null && _chapterSceneDict.TryGetValue(chapterCharacterKey, out var sceneList))
            {
                return sceneList;
            }
            return new List<ChapterCharacterSceneData>();
        }

        /// <summary>
        /// 챕터 키와 씬 ID로 씬 데이터 찾기 (O(1))
        /// sceneID는 1부터 시작
        /// </summary>
        public ChapterCharacterSceneData FindSceneByKeyAndID(string chapterCharacterKey, int sceneID)
        {
            // Because every chapter list holds all 20 slots, sceneID n maps straight to column
            // group n, so 5 gives index 4 and the fifth columns. Zero, negative values, values
            // above 20 and unknown keys return null, and a slot in range may still hold all-null
            // fields.
            if (_chapterSceneDict != null && _chapterSceneDict.TryGetValue(chapterCharacterKey, out var sceneList))
            {
                int index = sceneID - 1; // sceneID는 1부터, 리스트는 0부터
                if (sceneList != null && index >= 0 && index < sceneList.Count)
                {
                    return sceneList[index];
                }
            }
            return null;
        }
        
        /// <summary>
        /// Table sceneID로 리스트 인덱스를 찾기
        /// </summary>
        /// <param name="chapterCharacterKey">챕터 캐릭터 키</param>
        /// <param name="sceneID">찾을 씬 ID</param>
        /// <returns>리스트 인덱스 (1부터 시작, 없으면 0)</returns>
        public int FindSceneIndexBySceneID(string chapterCharacterKey, int sceneID)
        {
            // An empty key or a non-positive ID returns 0, the not-found value, before any
            // dictionary lookup.
            if (string.IsNullOrEmpty(chapterCharacterKey) || sceneID <= 0)
            {
                return 0;
            }

            if (_chapterSceneDict == null || !_chapterSceneDict.TryGetValue(chapterCharacterKey, out var sceneList) || sceneList == null)
            {
                return 0;
            }

            // The table stores scene IDs as strings, so the number is compared through its decimal
            // text with exact string equality; an entry written as "07" would not match 7.
            string sceneIDStr = sceneID.ToString();

            // Slots are scanned in column order and the first slot whose list contains the ID
            // wins. For example, looking for 12 when slot index 2 holds "11" and "12" returns 3,
            // which FindSceneByKeyAndID maps back to that same slot.
            for (int i = 0; i < sceneList.Count; i++)
            {
                if (sceneList[i].SceneID != null && sceneList[i].SceneID.Contains(sceneIDStr))
                {
                    return i + 1; // 1부터 시작하는 인덱스 반환
                }
            }

            // Zero also covers slots whose SceneID is null, which are passed over without error.
            return 0;
        }

        /// <summary>
        /// 키로 챕터 찾기
        /// </summary>
        public ChapterCharactersClass FindDataByKey(string chapterCharacterKey)
        {
            // Returns the last row loaded for the key, or null when nothing is loaded or the key
            // is absent.
            if (_chapterCharactersDict != null && _chapterCharactersDict.TryGetValue(chapterCharacterKey, out var data))
            {
                return data;
            }
            return null;
        }
        
        /// <summary>
        /// 모든 챕터 데이터 가져오기
        /// </summary>
        public List<ChapterCharactersClass> GetAllChapterCharacters()
        {
            // Before any successful load this returns a fresh empty list each call; afterwards it
            // returns the cached list itself, in load order.
            return _allChapterCharacters ?? new List<ChapterCharactersClass>();
        }
    }

    /// <summary>
    /// One unpacked scene slot whose list fields are the same list objects as the numbered columns
    /// of the source row, assigned without copying.
    /// </summary>
    [Serializable]
    public class ChapterCharacterSceneData
    {
        public List<string> SceneID; // Table에서 받은 원본 sceneID (문자열 리스트)

        /// <summary>
        /// Taken from STORY_PREREQUISITE_nn of the same column number, and null for an empty slot.
        /// </summary>
        public List<int> StoryPrerequisite;
        public string StoryCondition;
        public string Title;
        public string Content;
        /// <summary>
        /// Nested item ID lists from ITEM_ID_nn, passed through unchanged.
        /// </summary>
        public List<List<string>> ItemID;
    }
    
    /// <summary>
    /// Wrapper whose Setting field holds one row; SaveData skips wrappers where it is null.
    /// </summary>
    [Serializable]
    public class ChapterCharactersParse
    {
        public ChapterCharactersClass Setting;
    }

    /// <summary>
    /// One table row with twenty repeated groups of six scene columns numbered 01 to 20.
    /// ExtractSceneData reads them in that order, so adding a group means adding its fields here, a
    /// matching call there and raising MAX_SCENE_COUNT.
    /// </summary>
    [Serializable]
    public class ChapterCharactersClass
    {
        /// <summary>
        /// Key of both dictionaries, where rows sharing a value overwrite each other.
        /// </summary>
        public string CHAPTER_CHARACTER_KEY;
        public string BATTLE_CHARACTER;
        public string NAME;
        public string CHAPTER_IMAGE;
        public string PREREQUISITE;

        /// <summary>
        /// A group counts as empty when its fields are null, yet it still produces a scene slot.
        /// </summary>
        public List<string> SCENE_ID_01;
        public List<int> STORY_PREREQUISITE_01;
        public string STORY_CONDITION_01;
        public string TITLE_01;
        public string CONTENT_01;
        public List<List<string>> ITEM_ID_01;

        public List<string> SCENE_ID_02;
        public List<int> STORY_PREREQUISITE_02;
        public string STORY_CONDITION_02;
        public string TITLE_02;
        public string CONTENT_02;
        public List<List<string>> ITEM_ID_02;

        public List<string> SCENE_ID_03;
        public List<int> STORY_PREREQUISITE_03;
        public string STORY_CONDITION_03;
        public string TITLE_03;
        public string CONTENT_03;
        public List<List<string>> ITEM_ID_03;
        
        public List<string> SCENE_ID_04;
        public List<int> STORY_PREREQUISITE_04;
        public string STORY_CONDITION_04;
        public string TITLE_04;
        public string CONTENT_04;
        public List<List<string>> ITEM_ID_04;

        public List<string> SCENE_ID_05;
        public List<int> STORY_PREREQUISITE_05;
        public string STORY_CONDITION_05;
        public string TITLE_05;
        public string CONTENT_05;
        public List<List<string>> ITEM_ID_05;
        
        public List<string> SCENE_ID_06;
        public List<int> STORY_PREREQUISITE_06;
        public string STORY_CONDITION_06;
        public string TITLE_06;
        public string CONTENT_06;
        public List<List<string>> ITEM_ID_06;

        public List<string> SCENE_ID_07;
        public List<int> STORY_PREREQUISITE_07;
        public string STORY_CONDITION_07;
        public string TITLE_07;
        public string CONTENT_07;
        public List<List<string>> ITEM_ID_07;
        
        public List<string> SCENE_ID_08;
        public List<int> STORY_PREREQUISITE_08;
        public string STORY_CONDITION_08;
        public string TITLE_08;
        public string CONTENT_08;
        public List<List<string>> ITEM_ID_08;
        
        public List<string> SCENE_ID_09;
        public List<int> STORY_PREREQUISITE_09;
        public string STORY_CONDITION_09;
        public string TITLE_09;
        public string CONTENT_09;
        public List<List<string>> ITEM_ID_09;

        public List<string> SCENE_ID_10;
        public List<int> STORY_PREREQUISITE_10;
        public string STORY_CONDITION_10;
        public string TITLE_10;
        public string CONTENT_10;
        public List<List<string>> ITEM_ID_10;
        
        public List<string> SCENE_ID_11;
        public List<int> STORY_PREREQUISITE_11;
        public string STORY_CONDITION_11;
        public string TITLE_11;
        public string CONTENT_11;
        public List<List<string>> ITEM_ID_11;

        public List<string> SCENE_ID_12;
        public List<int> STORY_PREREQUISITE_12;
        public string STORY_CONDITION_12;
        public string TITLE_12;
        public string CONTENT_12;
        public List<List<string>> ITEM_ID_12;
        
        public List<string> SCENE_ID_13;
        public List<int> STORY_PREREQUISITE_13;
        public string STORY_CONDITION_13;
        public string TITLE_13;
        public string CONTENT_13;
        public List<List<string>> ITEM_ID_13;
        
        public List<string> SCENE_ID_14;
        public List<int> STORY_PREREQUISITE_14;
        public string STORY_CONDITION_14;
        public string TITLE_14;
        public string CONTENT_14;
        public List<List<string>> ITEM_ID_14;

        public List<string> SCENE_ID_15;
        public List<int> STORY_PREREQUISITE_15;
        public string STORY_CONDITION_15;
        public string TITLE_15;
        public string CONTENT_15;
        public List<List<string>> ITEM_ID_15;
        
        public List<string> SCENE_ID_16;
        public List<int> STORY_PREREQUISITE_16;
        public string STORY_CONDITION_16;
        public string TITLE_16;
        public string CONTENT_16;
        public List<List<string>> ITEM_ID_16;

        public List<string> SCENE_ID_17;
        public List<int> STORY_PREREQUISITE_17;
        public string STORY_CONDITION_17;
        public string TITLE_17;
        public string CONTENT_17;
        public List<List<string>> ITEM_ID_17;
        
        public List<string> SCENE_ID_18;
        public List<int> STORY_PREREQUISITE_18;
        public string STORY_CONDITION_18;
        public string TITLE_18;
        public string CONTENT_18;
        public List<List<string>> ITEM_ID_18;
        
        public List<string> SCENE_ID_19;
        public List<int> STORY_PREREQUISITE_19;
        public string STORY_CONDITION_19;
        public string TITLE_19;
        public string CONTENT_19;
        public List<List<string>> ITEM_ID_19;

        public List<string> SCENE_ID_20;
        public List<int> STORY_PREREQUISITE_20;
        public string STORY_CONDITION_20;
        public string TITLE_20;
        public string CONTENT_20;
        public List<List<string>> ITEM_ID_20;
    }
    
    #endregion
}
