/*
 * Loads the ChapterMains table from JSON into a singleton cache and serves chapter and scene
 * lookups plus chapter ordering. SaveData keeps each non-null row in load order and maps it by
 * CHAPTER_MAIN_KEY. It also builds a compact scene list from up to thirty numbered column groups,
 * dropping groups without a scene ID. Scene positions are therefore 1-based ranks among filled
 * groups rather than column numbers, and FindSceneIndexBySceneID and FindSceneByKeyAndID both work
 * in those ranks. GetChapterIndex and GetNextChapterKey read the load-order list, so the row order
 * in the data defines chapter sequence.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using System.Linq;
using Cysharp.Threading.Tasks;

namespace Utility
{
    #region ChapterMainTableStructure
    
    /// <summary>
    /// 메인챕터 테이블
    /// </summary>
    public class ChapterMainsTable : Singleton.Singleton<ChapterMainsTable>
    {
        // 기본 데이터 캐싱
        private Dictionary<string, ChapterMainsClass> _chapterMainsDict;

        // 전체 씬 데이터 캐싱 (테이블 컬럼 순서, 1부터 시작)
        private Dictionary<string, List<ChapterSceneData>> _chapterSceneDict;
        /// <summary>
        /// Load order of rows, which GetChapterIndex and GetNextChapterKey treat as chapter order;
        /// duplicate keys remain here while the dictionaries keep only the last.
        /// </summary>
        private List<ChapterMainsClass> _allChapterMains;

        // 최대 씬 개수 (테이블 헤더 기준)
        private const int MAX_SCENE_COUNT = 30;
        
        /// <summary>
        /// 데이터 저장
        /// </summary>
        public void SaveData(string data)
        {
            // Empty input logs a false marker and leaves whatever caches an earlier load built.
            if (string.IsNullOrEmpty(data))
            {
                Utility.Singleton.Singleton<TableCheck>.Inst.CheckTableList.Add("ChapterMains _ False");
                return;
            }
            
            Utility.Singleton.Singleton<TableCheck>.Inst.CheckTableList.Add("ChapterMains _ True");

            // Each call rebuilds all three collections from scratch, replacing earlier data rather
            // than merging with it.
            var parseList = TableJson.DeserializeList<ChapterMainsParse>(data, "ChapterMains");
            int capacity = parseList.Count;
            
            _allChapterMains = new List<ChapterMainsClass>(capacity);
            _chapterMainsDict = new Dictionary<string, ChapterMainsClass>(capacity);
            _chapterSceneDict = new Dictionary<string, List<ChapterSceneData>>(capacity);

            foreach (var parse in parseList)
            {
                // Rows with no Setting are left out of every cache, including the chapter order.
                if (parse?.Setting != null)
                {
                    var chapter = parse.Setting;
                    _allChapterMains.Add(chapter);
                    
                    // 기본 Dictionary 캐싱
                    _chapterMainsDict[chapter.CHAPTER_MAIN_KEY] = chapter;
                    
                    // 씬 데이터 추출. MAX_SCENE_COUNT는 테이블 헤더 기준 최대 씬 개수
                    var sceneList = new List<ChapterSceneData>(MAX_SCENE_COUNT);
                    // The list is sized for 30 entries but may end up shorter, since groups
                    // without scene IDs are dropped.
                    ExtractSceneData(chapter, sceneList);
                    // A repeated key replaces the earlier scene list, and a null CHAPTER_MAIN_KEY
                    // makes these dictionary assignments throw.
                    _chapterSceneDict[chapter.CHAPTER_MAIN_KEY] = sceneList;
                }
            }
        }
        
        /// <summary>
        /// ChapterMainsClass에서 씬 데이터 추출
        /// </summary>
        private void ExtractSceneData(ChapterMainsClass chapter, List<ChapterSceneData> sceneList)
        {
            // 테이블 컬럼 순서(01~30) 보장을 위해 개별 호출
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_01, chapter.SCENE_NAME_01, chapter.STORY_CONDITION_01, chapter.GetItemID(1));
            // Only groups 01 to 10 receive a reward, fetched by GetItemID with the same column
            // number.
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_02, chapter.SCENE_NAME_02, chapter.STORY_CONDITION_02, chapter.GetItemID(2));
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_03, chapter.SCENE_NAME_03, chapter.STORY_CONDITION_03, chapter.GetItemID(3));
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_04, chapter.SCENE_NAME_04, chapter.STORY_CONDITION_04, chapter.GetItemID(4));
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_05, chapter.SCENE_NAME_05, chapter.STORY_CONDITION_05, chapter.GetItemID(5));
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_06, chapter.SCENE_NAME_06, chapter.STORY_CONDITION_06, chapter.GetItemID(6));
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_07, chapter.SCENE_NAME_07, chapter.STORY_CONDITION_07, chapter.GetItemID(7));
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_08, chapter.SCENE_NAME_08, chapter.STORY_CONDITION_08, chapter.GetItemID(8));
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_09, chapter.SCENE_NAME_09, chapter.STORY_CONDITION_09, chapter.GetItemID(9));
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_10, chapter.SCENE_NAME_10, chapter.STORY_CONDITION_10, chapter.GetItemID(10));
            
            // Groups 11 to 30 pass no reward argument, so their Reward stays null.
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_11, chapter.SCENE_NAME_11, chapter.STORY_CONDITION_11); 
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_12, chapter.SCENE_NAME_12, chapter.STORY_CONDITION_12);
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_13, chapter.SCENE_NAME_13, chapter.STORY_CONDITION_13);
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_14, chapter.SCENE_NAME_14, chapter.STORY_CONDITION_14);
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_15, chapter.SCENE_NAME_15, chapter.STORY_CONDITION_15);
            
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_16, chapter.SCENE_NAME_16, chapter.STORY_CONDITION_16);
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_17, chapter.SCENE_NAME_17, chapter.STORY_CONDITION_17);
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_18, chapter.SCENE_NAME_18, chapter.STORY_CONDITION_18);
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_19, chapter.SCENE_NAME_19, chapter.STORY_CONDITION_19);
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_20, chapter.SCENE_NAME_20, chapter.STORY_CONDITION_20);
            
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_21, chapter.SCENE_NAME_21, chapter.STORY_CONDITION_21);
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_22, chapter.SCENE_NAME_22, chapter.STORY_CONDITION_22);
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_23, chapter.SCENE_NAME_23, chapter.STORY_CONDITION_23);
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_24, chapter.SCENE_NAME_24, chapter.STORY_CONDITION_24);
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_25, chapter.SCENE_NAME_25, chapter.STORY_CONDITION_25);

            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_26, chapter.SCENE_NAME_26, chapter.STORY_CONDITION_26);
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_27, chapter.SCENE_NAME_27, chapter.STORY_CONDITION_27);
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_28, chapter.SCENE_NAME_28, chapter.STORY_CONDITION_28);
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_29, chapter.SCENE_NAME_29, chapter.STORY_CONDITION_29);
            AddSceneIfValid(sceneList, chapter.CHAPTER_MAIN_KEY, chapter.SCENE_ID_30, chapter.SCENE_NAME_30, chapter.STORY_CONDITION_30);
        }

        /// <summary>
        /// 유효한 씬 데이터만 리스트에 추가
        /// </summary>
        private void AddSceneIfValid(List<ChapterSceneData> list, string chapterKey, List<string> sceneID, string sceneName, string storyCondition, List<List<string>> reward = null)
        {
            // sceneID가 있는 씬만 포함
            if (sceneID != null && sceneID.Count > 0)
            {
                // Only groups with at least one scene ID are added, so positions shift: if groups
                // 01 and 03 are filled and 02 is empty, group 03 becomes list index 1. The chapter
                // key is copied into each entry.
                list.Add(new ChapterSceneData 
                { 
                    ChapterKey = chapterKey,
                    SceneID = sceneID, 
                    SceneName = sceneName, 
                    StoryCondition = storyCondition,
                    Reward = reward
                });
            }
        }
        
        /// <summary>
        /// 챕터의 모든 씬 리스트 가져오기
        /// </summary>
        public List<ChapterSceneData> FindAllScenesByKey(string chapterMainKey)
        {   
            // Returns the cached list itself, or a new empty list for an unknown key; a null key
            // throws once data is loaded.
            if (_chapterSceneDict != null && _chapterSceneDict.TryGetValue(chapterMainKey, out var sceneList))
            {
                return sceneList;
            }
            return new List<ChapterSceneData>();
        }

        /// <summary>
        /// 챕터 키와 씬 ID로 씬 데이터 찾기 (O(1))
        /// sceneID는 1부터 시작
        /// </summary>
        public ChapterSceneData FindSceneByKeyAndID(string chapterMainKey, int sceneID)
        {
            // The argument is a 1-based position in the compacted list, not a column number: with
            // groups 01 and 03 filled, 2 returns the scene from group 03. Positions past the
            // number of kept scenes return null.
            if (_chapterSceneDict != null && _chapterSceneDict.TryGetValue(chapterMainKey, out var sceneList))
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
        /// <param name="chapterMainKey">챕터 키</param>
        /// <param name="sceneID">찾을 씬 ID</param>
        /// <returns>리스트 인덱스 (1부터 시작, 없으면 0)</returns>
        public int FindSceneIndexBySceneID(string chapterMainKey, int sceneID)
        {
            // Non-positive IDs and empty keys return 0, which callers treat as not found since
            // valid results start at 1.
            if (string.IsNullOrEmpty(chapterMainKey) || sceneID <= 0)
            {
                return 0;
            }

            if (_chapterSceneDict == null || !_chapterSceneDict.TryGetValue(chapterMainKey, out var sceneList) || sceneList == null)
            {
                return 0;
            }

            // Matching uses the decimal text of the ID with exact string equality against each
            // entry's SceneID list.
            string sceneIDStr = sceneID.ToString();
            
            // Returns the 1-based position of the first matching entry, which can be passed
            // straight to FindSceneByKeyAndID; for example, ID 40 listed in the third kept entry
            // gives 3.
            for (int i = 0; i < sceneList.Count; i++)
            {
                if (sceneList[i].SceneID != null && sceneList[i].SceneID.Contains(sceneIDStr))
                {
                    return i + 1; // 1부터 시작하는 인덱스 반환
                }
            }
            
            return 0;
        }

        /// <summary>
        /// 키로 챕터 찾기
        /// </summary>
        public ChapterMainsClass FindDataByKey(string chapterMainKey)
        {
            // Returns the last row loaded for the key, or null when nothing is loaded or the key
            // is absent.
            if (_chapterMainsDict != null && _chapterMainsDict.TryGetValue(chapterMainKey, out var data))
            {
                return data;
            }
            return null;
        }

        /// <summary>
        /// 모든 챕터 데이터 가져오기
        /// </summary>
        public List<ChapterMainsClass> GetAllChapterMains()
        {
            // After a load this is the cached list itself, so edits to it change the chapter order
            // the other methods see.
            return _allChapterMains ?? new List<ChapterMainsClass>();
        }
        
        /// <summary>
        /// 챕터 인덱스 가져오기
        /// </summary>
        public int GetChapterIndex(string chapterMainKey)
        {
            // Unlike the scene index, this result is 0-based with -1 for not found, and the scan
            // returns the first row with the key even when a later duplicate is the one held in
            // the dictionary.
            if (_allChapterMains == null || string.IsNullOrEmpty(chapterMainKey))
            {
                return -1;
            }
            
            for (int i = 0; i < _allChapterMains.Count; i++)
            {
                if (_allChapterMains[i].CHAPTER_MAIN_KEY == chapterMainKey)
                {
                    return i;
                }
            }
            return -1;
        }
        
        /// <summary>
        /// 다음 챕터 키 가져오기
        /// </summary>
        public string GetNextChapterKey(string currentKey)
        {
            if (_allChapterMains == null)
            {
                return null;
            }
            
            // The loop stops one short of the end so i + 1 stays in range; the last chapter, an
            // unknown key or an empty list give null. For example, with keys A, B, C in load
            // order, B gives C and C gives null.
            for (int i = 0; i < _allChapterMains.Count - 1; i++)
            {
                if (_allChapterMains[i].CHAPTER_MAIN_KEY == currentKey)
                {
                    return _allChapterMains[i + 1].CHAPTER_MAIN_KEY;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// One kept scene of a main chapter, whose SceneID and Reward lists are the row's own list
    /// objects, assigned without copying.
    /// </summary>
    [Serializable]
    public class ChapterSceneData
    {
        public List<string> SceneID; // Table에서 받은 원본 sceneID (문자열 리스트)
        public string ChapterKey;
        public string SceneName;
        public string StoryCondition;
        /// <summary>
        /// Always null for scenes from groups 11 to 30, whose calls pass no reward.
        /// </summary>
        public List<List<string>> Reward;
    }
    
    /// <summary>
    /// Row wrapper that SaveData skips when Setting is null.
    /// </summary>
    [Serializable]
    public class ChapterMainsParse
    {
        public ChapterMainsClass Setting;
    }
    
    #endregion
}
