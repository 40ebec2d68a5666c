/*
 * Decides whether a character chapter shows a red dot and keeps a per-device record of which
 * battle scenes the player has clicked. HasAnyRed looks up the chapter's table data, takes the
 * first unfinished scene and maps its 1-based ID into the table's scene list. It then calls
 * IsSceneRed, which rejects scenes that are done, scenes whose level threshold is not met, and
 * battle scenes already recorded as clicked. The record keeps a flag in PlayerPrefs under a key
 * containing the current player's ID, so both classes need CacheData.SelfInfo to be set.
 */
using Utility.Event;
using Utility.Singleton;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 章節戰鬥點擊紀錄（裝置端紀錄）。
    ///
    /// 戰鬥場次的按鈕在玩家第一次點擊後不再顯示紅點。
    ///
    /// - PlayerPrefs 命名空間依玩家 ID 切分
    /// - key：ChapterBattleClicked_{playerId}_{chapterCharacterKey}_{sceneId}
    /// - value：1 表示已點擊；不存在視為未點擊
    /// </summary>
    public class ChapterBattleClickRecord : Singleton<ChapterBattleClickRecord>
    {
        /// <summary>
        /// First segment of every PlayerPrefs key built by BuildKey.
        /// </summary>
        private const string KeyPrefix = "ChapterBattleClicked";

        public bool HasClicked(string chapterCharacterKey, int sceneID)
        {
            // With no chapter key or no logged-in player, the scene is treated as never clicked,
            // so the dot can still show.
            if (string.IsNullOrEmpty(chapterCharacterKey) || Singleton<CacheData>.Inst.SelfInfo == null)
            {
                return false;
            }
            return PlayerPrefs.GetInt(BuildKey(chapterCharacterKey, sceneID), 0) == 1;
        }

        public void MarkClicked(string chapterCharacterKey, int sceneID)
        {
            if (string.IsNullOrEmpty(chapterCharacterKey) || Singleton<CacheData>.Inst.SelfInfo == null)
            {
                return;
            }

            string key = BuildKey(chapterCharacterKey, sceneID);
            // An existing flag skips the write and the PlayerPrefs.Save call.
            if (PlayerPrefs.GetInt(key, 0) == 1)
            {
                return;
            }

            PlayerPrefs.SetInt(key, 1);
            PlayerPrefs.Save();
        }

        private string BuildKey(string chapterCharacterKey, int sceneId)
        {
            // Worked example: player ID 42, chapter key "A", scene 3 gives
            // "ChapterBattleClicked_42_A_3". Including the player ID keeps records apart for
            // different accounts on the same device.
            return $"{KeyPrefix}_{Singleton<CacheData>.Inst.SelfInfo.ID}_{chapterCharacterKey}_{sceneId}";
        }
    }

    /// <summary>
    /// 角色章紅點判斷（純計算）。
    ///
    /// 表驅動：章表給角色（BATTLE_CHARACTER）、
    /// SceneID（場次是否為戰鬥）與 StoryPrerequisite（等級門檻），
    /// SceneData.ID 即場次 sceneId（1-based）。
    /// </summary>
    public static class ChapterCharacterRedChecker
    {
        /// <summary>
        /// 此章第一個未完成場次是否顯示紅點（判斷「戰」標籤）。
        /// </summary>
        public static bool HasAnyRed(ChapterCharacterListData chapter)
        {
            if (chapter == null || string.IsNullOrEmpty(chapter.ChapterCharacterKey))
            {
                return false;
            }
            if (chapter.ChapterScenes == null || chapter.ChapterScenes.Count == 0)
            {
                return false;
            }

            ChapterCharactersClass charactersData = Singleton<ChapterCharactersTable>.Inst
                .FindDataByKey(chapter.ChapterCharacterKey);
            if (charactersData == null)
            {
                return false;
            }

            // 該角色本人等級，拿來判斷章節有沒有解鎖（等級不足就不顯示紅點）
            int characterLevel = GetCharacterLevel(charactersData.BATTLE_CHARACTER);

            // 章表：只需要場次數 SceneID（是否戰鬥章）與 StoryPrerequisite（等級門檻）
            System.Collections.Generic.List<ChapterCharacterSceneData> tableScenes =
                Singleton<ChapterCharactersTable>.Inst.FindAllScenesByKey(chapter.ChapterCharacterKey);

            // 只判斷第一個未完成的場次
            foreach (SceneData scene in chapter.ChapterScenes)
            {
                // Null and finished scenes are skipped, and the first unfinished scene alone
                // decides the result.
                if (scene == null || scene.IsDone)
                {
                    continue;
                }

                ChapterCharacterSceneData tableScene = GetSceneTable(tableScenes, scene.ID);
                if (tableScene == null)
                {
                    // A scene with no table row ends the check with no dot; later scenes are not
                    // considered.
                    return false;
                }

                // A scene counts as a battle when its table SceneID list is non-empty.
                bool isBattle = tableScene.SceneID != null && tableScene.SceneID.Count > 0;
                return IsSceneRed(
                    chapter.ChapterCharacterKey,
                    scene.ID,
                    scene.IsDone,
                    isBattle,
                    tableScene.StoryPrerequisite,
                    characterLevel);
            }

            return false;
        }

        /// <summary>
        /// 單一場次的紅點判斷：
        /// - 已完成（IsDone=true）：不顯示
        /// - 等級未達 StoryPrerequisite[1]：不顯示
        /// - 戰鬥場次且已被點擊：不顯示
        /// </summary>
        public static bool IsSceneRed(
            string chapterCharacterKey,
            int sceneId,
            bool sceneDone,
            bool isBattle,
            System.Collections.Generic.List<int> storyPrerequisite,
            int characterLevel)
        {
            if (sceneDone)
            {
                return false;
            }
            if (!IsLevelReached(characterLevel, storyPrerequisite))
            {
                return false;
            }
            if (isBattle && ChapterBattleClickRecord.Inst.HasClicked(chapterCharacterKey, sceneId))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 取該角色本人等級（CharacterDataInfo.Level）；取不到回傳 0。
        /// </summary>
        public static int GetCharacterLevel(string battleCharacter)
        {
            // The table stores the character as a string. A non-numeric value gives level 0, which
            // IsLevelReached treats as not unlocked.
            if (!int.TryParse(battleCharacter, out int characterId))
            {
                return 0;
            }

            System.Collections.Generic.List<CharacterDataInfo> characters =
                Singleton<CacheData>.Inst.CharacterListInfo?.Characters;
            if (characters == null)
            {
                return 0;
            }

            CharacterDataInfo character = characters.Find(x => x.CharacterID == characterId);
            return character?.Level ?? 0;
        }

        /// <summary>
        /// 依 1-based sceneID 取章表場次（sceneID 0-based = sceneID - 1）。
        /// </summary>
        private static ChapterCharacterSceneData GetSceneTable(
            System.Collections.Generic.List<ChapterCharacterSceneData> tableScenes, int sceneId)
        {
            if (tableScenes == null)
            {
                return null;
            }
            // Worked example: scene 1 maps to index 0. Scene 0, or a scene beyond the table count,
            // gives null.
            int index = sceneId - 1;
            if (index < 0 || index >= tableScenes.Count)
            {
                return null;
            }
            return tableScenes[index];
        }

        /// <summary>
        /// 門檻 StoryPrerequisite[1] 須 ≤ 當前等級；等級為 0 或資料不足視為未達。
        /// </summary>
        private static bool IsLevelReached(int characterLevel, System.Collections.Generic.List<int> storyPrerequisite)
        {
            if (characterLevel <= 0)
            {
                return false;
            }
            // Index 1 holds the level threshold, so a list with fewer than two entries blocks the
            // dot.
            if (storyPrerequisite == null || storyPrerequisite.Count < 2)
            {
                return false;
            }
            // Worked example: a threshold of 5 is met at level 5 but not at level 4.
            return characterLevel >= storyPrerequisite[1];
        }
    }
}
