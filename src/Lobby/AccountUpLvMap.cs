/*
 * Sizes a tiled map background to the height the caller passes in and moves each inspector-set
 * tile back to its design Y and size. It logs warnings when the height or the big-milestone Y
 * values drift from the stored design values by more than one unit. Textures arrive separately
 * through SetTileTexture, usually from addresses built by TileAddress. GetTileTop reads positions
 * that Apply writes, so it reflects the design layout only after Apply has run.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// 帳號等級地圖：背景由多個區格組成，高度跟著顯示出來的節點走。
    /// </summary>
    /// <remarks>
    /// 美術版高度與大里程碑位置當檢查基準，對不上時只發出警告，提醒背景需重出。
    /// </remarks>
    public class AccountUpLvMap : MonoBehaviour
    {
        /// <summary>區格資源位址的前綴。</summary>
        public const string AddressPrefix = "AccountUpLvMap/";
        /// <summary>
        /// Resets the UV rect so the whole new texture is shown.
        /// </summary>
        private static readonly Rect _fullUv = new Rect(0f, 0f, 1f, 1f);
        /// <summary>
        /// Differences of up to one unit count as matching. For example, a height of 2001 against a
        /// design of 2000 gives no warning, but 2001.5 does.
        /// </summary>
        private const float DESIGN_TOLERANCE = 1f;

        /// <summary>由檔名（去掉副檔名）組出區格的資源位址。</summary>
        public static string TileAddress(string fileName)
        {
            // Path.GetFileNameWithoutExtension also removes any directory part, so
            // "tiles/bg_01.png" becomes "AccountUpLvMap/bg_01".
            return AddressPrefix + Path.GetFileNameWithoutExtension(fileName);
        }

        [SerializeField] private float _designHeight;
        [SerializeField] private List<float> _designMilestoneY = new List<float>();
        /// <summary>
        /// The tiles are configured in the inspector. Apply and SetTileTexture only change the ones
        /// listed here.
        /// </summary>
        [SerializeField] private List<Tile> _tiles = new List<Tile>();

        private RectTransform _rectTransform;

        /// <summary>目前地圖高度。</summary>
        public float MapHeight { get; private set; }

        /// <summary>背景的所有區格。</summary>
        public IReadOnlyList<Tile> Tiles => _tiles;

        /// <summary>區格上緣到地圖上緣的距離。</summary>
        public float GetTileTop(int index)
        {
            // Apply places each tile at y = -DesignY, so after Apply this returns DesignY. For
            // example, DesignY 300 gives anchoredPosition.y -300, and this returns 300.
            return -_tiles[index].Image.rectTransform.anchoredPosition.y;
        }

        /// <summary>設定某一區格的貼圖；貼圖為空時隱藏該區格。</summary>
        public void SetTileTexture(int index, Texture texture)
        {
            var tile = _tiles[index];
            // A tile with no image is skipped, so the call does nothing rather than throwing.
            if (tile.Image == null)
            {
                return;
            }

            tile.Image.texture = texture;
            tile.Image.uvRect = _fullUv;
            // A null texture hides the tile instead of drawing an empty RawImage.
            tile.Image.enabled = texture != null;
        }

        /// <summary>依地圖高度調整大小，並把各區格放回美術版位置。</summary>
        public void Apply(IReadOnlyList<float> milestoneY, float mapHeight)
        {
            // With no milestones the method returns before anything is checked or changed, so
            // MapHeight and the size keep their earlier values.
            if (milestoneY == null || milestoneY.Count == 0)
            {
                return;
            }

            WarnIfDifferentFromDesign(milestoneY, mapHeight);

            if (_rectTransform == null)
            {
                // The RectTransform is cached lazily on the first Apply.
                _rectTransform = (RectTransform)transform;
            }

            MapHeight = mapHeight;
            // Only the height is changed. The width set in the layout is kept.
            _rectTransform.sizeDelta = new Vector2(_rectTransform.sizeDelta.x, mapHeight);

            for (var i = 0; i < _tiles.Count; i++)
            {
                var tile = _tiles[i];
                if (tile.Image == null)
                {
                    continue;
                }

                var rect = tile.Image.rectTransform;
                // Tiles return to their fixed design offsets from the top. They do not scale with
                // the new height, which is why a height mismatch is only reported as a warning.
                rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -tile.DesignY);
                rect.sizeDelta = tile.Size;
            }
        }

        /// <summary>美術版高度／大里程碑 Y 只是背景錯位的告示，不能改節點。</summary>
        private void WarnIfDifferentFromDesign(IReadOnlyList<float> milestoneY, float mapHeight)
        {
            // A design height of zero or less skips the height check.
            if (_designHeight > 0f && Mathf.Abs(mapHeight - _designHeight) > DESIGN_TOLERANCE)
            {
                Debug.LogWarning($"[AccountUpLvMap] 地圖高 {mapHeight} 與美術版 {_designHeight} 不同（節點筆數改變），背景會對不上節點，需請美術重出");
            }

            if (_designMilestoneY.Count != milestoneY.Count)
            {
                Debug.LogWarning($"[AccountUpLvMap] 大里程碑數 {milestoneY.Count} 與美術版 {_designMilestoneY.Count} 不同，背景會錯位");
                // When the counts differ, an index-by-index comparison cannot pair milestones up,
                // and it could read past the shorter list. So only the count warning is logged.
                return;
            }

            for (var i = 0; i < milestoneY.Count; i++)
            {
                if (Mathf.Abs(milestoneY[i] - _designMilestoneY[i]) > DESIGN_TOLERANCE)
                {
                    Debug.LogWarning($"[AccountUpLvMap] 第 {i} 個大里程碑 y {milestoneY[i]} 與美術版 {_designMilestoneY[i]} 不同（節點筆數改變），背景會對不上節點，需請美術重出");
                }
            }
        }

        [System.Serializable]
        public class Tile
        {
            public RawImage Image;
            public string Address;
            public Vector2 Size;
            public float DesignY;
        }
    }
}
