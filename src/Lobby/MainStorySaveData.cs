/*
 * Remembers, per player, which story chapters have already had their progress window opened,
 * stored as JSON in a file under Application.persistentDataPath. The singleton loads lazily on the
 * first Initialize, IsFirstEnter or MarkAsEntered call and picks the file from the logged-in
 * player's ID. Reset drops the in-memory copy, so the next access reloads for whoever is logged in
 * then. MarkAsEntered writes the whole set back each time a new key is added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using Utility;

namespace Lobby
{
    [Serializable]
    public class MainStorySaveInfo
    {
        // 已經開啟過進度視窗的章節 key（CHAPTER_MAIN_KEY），避免重複跳與重播進場動畫
        public List<string> OpenedChapterKeys = new List<string>();
    }

    public class MainStorySaveData
    {
        private static MainStorySaveData _inst;
        public static MainStorySaveData Inst => _inst ?? (_inst = new MainStorySaveData());

        // 每個玩家各自一份（依 CacheData.SelfInfo.ID）：檔名 MainStorySave_{id}.txt，
        // 切帳號不會讀到別人已看過的章節；訪客（ID ≤ 0）用固定檔名 MainStorySave_guest.txt。
        private const string FileNamePrefix = "MainStorySave_";
        private const string FileNameSuffix = ".txt";
        private const string LegacyFileName = "MainStorySave.txt";      // 舊版共用檔（遷移搬到第一個實際登入的玩家）
        private const string GuestUserId = "guest";

        private bool _isLoaded;
        private MainStorySaveInfo _data = new MainStorySaveInfo();

        /// <summary>
        /// Recomputed on every access, so the path follows the current player ID.
        /// </summary>
        private string FilePath => Path.Combine(Application.persistentDataPath, FileNamePrefix + ResolveUserId() + FileNameSuffix);
        private string LegacyFilePath => Path.Combine(Application.persistentDataPath, LegacyFileName);

        // 由已登入玩家的 ID 解出檔名用識別碼（ID ≤ 0 一律訪客檔）
        private string ResolveUserId()
        {
            // A missing CacheData or SelfInfo counts as ID 0, which selects the guest file.
            int id = CacheData.Inst != null && CacheData.Inst.SelfInfo != null ? CacheData.Inst.SelfInfo.ID : 0;
            return id > 0 ? id.ToString() : GuestUserId;
        }

        public void Initialize()
        {
            if (_isLoaded) return;
            Load();
        }

        // 記憶體重置回未載入狀態（不刪檔）；下次存取時依當前玩家 ID 重新載入。
        public void Reset()
        {
            // The file stays untouched; the next access simply reads it again.
            _isLoaded = false;
            _data = new MainStorySaveInfo();
        }

        public bool IsFirstEnter(string chapterKey)
        {
            if (!_isLoaded) Load();
            // Returns true for any key not yet marked, including after a failed or empty load.
            return !_data.OpenedChapterKeys.Contains(chapterKey);
        }

        public void MarkAsEntered(string chapterKey)
        {
            if (!_isLoaded) Load();
            if (string.IsNullOrEmpty(chapterKey)) return;
            // Duplicate and empty keys cause no write.
            if (_data.OpenedChapterKeys.Contains(chapterKey)) return;

            _data.OpenedChapterKeys.Add(chapterKey);
            Save();
        }

        private void Load()
        {
            // Marked as loaded before reading, so a missing or unreadable file still counts as
            // loaded and is not retried until Reset.
            _isLoaded = true;
            _data = new MainStorySaveInfo();

            string path = FilePath;

            // 一次性遷移：舊版共用檔 MainStorySave.txt → 搬給第一個實際登入的玩家
            if (!File.Exists(path) && File.Exists(LegacyFilePath) && ResolveUserId() != GuestUserId)
            {
                try
                {
                    // If Copy throws, Delete is skipped and the legacy file stays for the next
                    // attempt. If only Delete fails, the player file now exists and later loads
                    // skip migration.
                    File.Copy(LegacyFilePath, path);
                    File.Delete(LegacyFilePath);
                }
                catch (Exception e) { Debug.LogWarning("[MainStorySaveData] Legacy migration failed: " + e.Message); }
            }

            if (!File.Exists(path)) return;  // 全新：沒記錄 = 全部算沒看過

            try
            {
                string json = File.ReadAllText(path);
                // Empty or "null" JSON deserializes to null and is replaced, and a missing list is
                // recreated, so OpenedChapterKeys is never null afterwards.
                _data = JsonConvert.DeserializeObject<MainStorySaveInfo>(json) ?? new MainStorySaveInfo();
                if (_data.OpenedChapterKeys == null) _data.OpenedChapterKeys = new List<string>();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[MainStorySaveData] Load failed: " + e.Message);
                // A corrupt file yields empty data, so every chapter reads as not yet entered.
                _data = new MainStorySaveInfo();
            }
        }

        private void Save()
        {
            try
            {
                string json = JsonConvert.SerializeObject(_data);
                // Errors are only logged; the key stays in memory, so this session still treats
                // the chapter as entered.
                File.WriteAllText(FilePath, json);
            }
            catch (Exception e) { Debug.LogWarning("[MainStorySaveData] Save failed: " + e.Message); }
        }
    }
}
