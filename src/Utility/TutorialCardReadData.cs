/*
 * Tracks which handbook cards the player has read, caching in a HashSet the comma-separated string
 * held in UserEditorHandler.TutorialCardRead. Every public method first calls SyncFromRemark,
 * which reparses only when the stored string differs from the last one seen. MarkRead and
 * MarkAllRead write back through Save only when the set actually changed.
 */
using System.Collections.Generic;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 教學手冊卡片已讀狀態，以逗號分隔字串存在玩家資料中。
    /// </summary>
    public class TutorialCardReadData : Singleton<TutorialCardReadData>
    {
        private const char SEPARATOR = ',';

        /// <summary>上次解析的原始字串；字串沒變就不重新解析。</summary>
        private string _parsedSource;
        private bool _parsed;

        public bool IsRead(int tutorialId)
        {
            SyncFromRemark();
            return _readIds.Contains(tutorialId);
        }

        /// <summary>有未讀卡片。</summary>
        public bool HasUnread()
        {
            SyncFromRemark();
            IReadOnlyList<int> ids = TutorialCardData.GetAllIds();
            for (int i = 0; i < ids.Count; i++)
            {
                // Only catalog IDs count; read IDs outside the catalog cannot make this true or
                // false.
                if (!_readIds.Contains(ids[i])) return true;
            }
            return false;
        }

        public void MarkRead(int tutorialId)
        {
            SyncFromRemark();
            // Add returns false for an ID already read, so nothing is written.
            if (!_readIds.Add(tutorialId)) return;
            Save();
        }

        public void MarkAllRead()
        {
            SyncFromRemark();
            bool changed = false;
            IReadOnlyList<int> ids = TutorialCardData.GetAllIds();
            for (int i = 0; i < ids.Count; i++) changed |= _readIds.Add(ids[i]);
            if (!changed) return;
            Save();
        }

        /// <summary>
        /// 從玩家資料讀取；原始字串無變動時沿用快取，不重新解析。
        /// </summary>
        private void SyncFromRemark()
        {
            // A null value is treated as an empty string.
            string raw = Singleton<UserEditorHandler>.Inst.TutorialCardRead ?? string.Empty;
            if (_parsed && raw == _parsedSource) return;

            _parsed       = true;
            _parsedSource = raw;
            _readIds.Clear();
            if (string.IsNullOrEmpty(raw)) return;

            string[] parts = raw.Split(SEPARATOR);
            for (int i = 0; i < parts.Length; i++)
            {
                // Entries that are not integers are skipped; for example, "1001,x,1003" yields
                // 1001 and 1003.
                if (int.TryParse(parts[i], out int id)) _readIds.Add(id);
            }
        }

        /// <summary>
        /// 依目錄順序寫回，目錄外的 ID 接在後面。
        /// </summary>
        private void Save()
        {
            var buffer = new List<string>(_readIds.Count);
            IReadOnlyList<int> order = TutorialCardData.GetAllIds();
            // Example: the read set {1003, 5, 1001} is written as "1001,1003,5"; extra IDs follow
            // in HashSet enumeration order.
            for (int i = 0; i < order.Count; i++)
            {
                if (_readIds.Contains(order[i])) buffer.Add(order[i].ToString());
            }
            foreach (int id in _readIds)
            {
                if (!Contains(order, id)) buffer.Add(id.ToString());
            }
            string raw = string.Join(SEPARATOR.ToString(), buffer);

            // Recording the written string lets the next sync skip reparsing if the handler
            // returns the same value.
            _parsedSource = raw;
            Singleton<UserEditorHandler>.Inst.SetTutorialCardRead(raw);
        }

        private static bool Contains(IReadOnlyList<int> list, int value)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == value) return true;
            }
            return false;
        }

        private readonly HashSet<int> _readIds = new HashSet<int>();
    }
}
