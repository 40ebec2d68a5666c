/*
 * Shows the cropped background of a chapter that is not yet open. ConfigureCell stores the chapter
 * key and loads a sprite named after the chapter's BACKGROUND_IMAGE. Each call bumps a version
 * number that the async load callback checks, so only the most recent request can set the image.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility;

namespace Lobby
{
    /// <summary>
    /// 尚未開放章節的佔位格：顯示一張裁切過的章節背景圖（{BACKGROUND_IMAGE}_bg_01）。
    /// 可視範圍由 Prefab 上 MaskArea 的 RectMask2D 決定。
    /// </summary>
    public class MainStoryLockedPreviewCell : MonoBehaviour
    {
        private const string BgSuffix = "_bg";

        [Tooltip("章節背景圖（錨定 cell 底部、完整 bg_01 尺寸，由 MaskArea 的 RectMask2D 裁出下 1/3）")]
        [SerializeField] private Image _imgBG;

        // sprite 載入是非同步的，快速滾動時可能在舊章節 sprite 回來之前就已重綁到新章節
        private int _configVersion;
        private string _chapterKey = string.Empty;

        /// <summary>此 cell 對應的章節 key。</summary>
        public string ChapterKey => _chapterKey;

        /// <summary>依章節設定背景。</summary>
        public void ConfigureCell(ChapterMainsClass chapter)
        {
            if (chapter == null) return;

            _configVersion++;
            _chapterKey = chapter.CHAPTER_MAIN_KEY;

            string baseKey = chapter.BACKGROUND_IMAGE;
            // An empty key loads nothing but still counts as a rebind, so any older pending load
            // is dropped.
            if (string.IsNullOrEmpty(baseKey)) return;

            // Captured per call. For BACKGROUND_IMAGE "story_chapter_1_map" the requested sprite
            // is "story_chapter_1_map_bg_01".
            int version = _configVersion;
            TextureCacheData.Inst.LoadData(baseKey + BgSuffix + "_01", sprite =>
            {
                if (version != _configVersion) return;  // 中途被重綁 → 丟棄舊 sprite
                if (_imgBG != null && sprite != null)
                {
                    _imgBG.sprite = sprite;
                }
            });
        }
    }
}
