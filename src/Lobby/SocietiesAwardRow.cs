/*
 * Drives a row of prize cells under an "AwardGrid" node, which can sit anywhere below a root. Each
 * prize gets a clone of the grid's hidden "AwardCellTemplate" child. Bind must run first.
 * SetRarityFrames and UseHexShardIcon set options that affect later Show calls. Show reuses
 * existing clones in order and creates new ones only when the list grows. It hides clones beyond
 * the list, fills each used clone through SocietiesAwardCellView.Fill, and keeps the returned glow
 * tweens. The next Show or a Clear kills those tweens.
 */
using System.Collections.Generic;
using DG.Tweening;
using Utility;
using Utility.Localization;
using Utility.UI;
using Utility.Extensions;
using Utility.Singleton;
using UnityEngine;
using UnityEngine.U2D;
using Utility.Event;

namespace Lobby
{

    /// <summary>
    /// 社員獎勵列共用控制器（可重用模組）：
    /// 持有獎勵 grid + 隱藏 Cell 模板；
    /// Show 時把商品顯示在 grid 裡，Clear 時取消發光 Tween。
    /// 只要拿一個 GameObject + 子節點 AwardGrid/AwardCellTemplate 即可重用。
    /// </summary>
    public class SocietiesAwardRow
    {
        public const string NodeGrid = "AwardGrid";
        private const string NodeTemplate = "AwardCellTemplate";

        private const string CellName = "AwardCell";

        /// <summary>
        /// Null until Bind finds the grid; Show and SetAlpha do nothing while it is null.
        /// </summary>
        private RectTransform _grid;
        private GameObject _template;
        private SpriteAtlas _frameAtlas;                    // 稀有度幀 atlas："system_item_box_*"
        private Sprite[] _rarityFrames;                     // 4 格稀有度幀（N/R/SR/SSR）：優先使用，沒有才用 atlas
        private bool _hexShardIcon;                         // 道具碎片格：圖示畫碎片圖
        /// <summary>
        /// Clones in display order; they are reused and hidden, never destroyed.
        /// </summary>
        private readonly List<GameObject> _cells = new List<GameObject>();

        /// <summary>SetAlpha 用的 CanvasGroup（首次呼叫時取得或建立）。</summary>
        private CanvasGroup _canvasGroup;
        /// <summary>
        /// Endless glow tweens returned by Fill; they must be killed before cells are refilled.
        /// </summary>
        private readonly List<Tween> _glowTweens = new List<Tween>();

        // ==================== 初始化 ====================
        /// <summary>
        /// root      = 任務列 GameObject（其下找 AwardGrid）
        /// frameAtlas= 稀有度幀 atlas（system_item_box_*）
        /// </summary>
        public void Bind(Transform root, SpriteAtlas frameAtlas = null)
        {
            _frameAtlas = frameAtlas;
            // The search includes inactive objects and the root itself, and takes the first match
            // in hierarchy order.
            _grid = FindDescendant(root, NodeGrid) as RectTransform;
            // The template must be a direct child of the grid; a deeper node is not found.
            _template = _grid != null ? _grid.Find(NodeTemplate)?.gameObject : null;

            // 模板固定隱藏；Show 複製出來的才會顯示
            if (_template != null && _template.activeSelf)
                _template.SetActive(false);
        }

        /// <summary>稀有度幀（4 格陣列 N/R/SR/SSR）。</summary>
        public void SetRarityFrames(Sprite[] frames)
        {
            // Needs at least four sprites in N, R, SR, SSR order; a shorter array makes every cell
            // use the atlas.
            _rarityFrames = frames;
        }

        /// <summary>道具碎片格：圖示畫碎片圖。</summary>
        public void UseHexShardIcon()
        {
            // There is no call that turns this off; it applies to every later Show.
            _hexShardIcon = true;
        }
        // ==================== 填充 ====================
        /// <summary>
        /// 把商品顯示在獎勵格裡；沒獎勵回傳 false（隱藏獎勵格）
        /// 既有 Cell 就地刷新、多的新建、不夠的關掉 → 重擷取獎勵表零閃爍
        /// </summary>
        public bool Show(List<SocietiesAwardInfo> awards)
        {
            // 先取消上一次的發光 Tween
            KillGlow();

            // If Bind found no grid or template, returns false without touching any cell; the old
            // glows are already killed.
            if (_grid == null || _template == null)
                return false;

            // A null list counts as empty, which hides every cell and the grid.
            var count = awards?.Count ?? 0;

            // 既有格子就地刷新（同商品重新 Show 不閃爍），多的才新建
            for (int i = 0; i < count; i++)
            {
                if (i >= _cells.Count)
                {
                    // Clones copy the template's inactive state, which is why the next lines
                    // activate the cell.
                    var newCell = Object.Instantiate(_template, _grid);
                    newCell.name = CellName;
                    _cells.Add(newCell);
                }

                var cell = _cells[i];
                cell.SetActive(true);
                // Uses Fill's defaults: glow allowed, amounts shortened to K.
                var glow = SocietiesAwardCellView.Fill(cell, awards[i], _frameAtlas, _rarityFrames, _hexShardIcon);
                if (glow != null)
                    _glowTweens.Add(glow);       // 記下來，Clear/換列時一起 kill
            }

            // 格子數比這次多：多的關掉（不重建）
            for (int i = count; i < _cells.Count; i++)
                _cells[i].SetActive(false);

            // Example: 3 prizes after a previous 5 refills cells 0–2, hides 3–4 and shows the
            // grid. 0 prizes hides the grid and returns false.
            _grid.gameObject.SetActive(count > 0);
            return count > 0;
        }

        /// <summary>控制可見度（只動 alpha，不影響 GameObject 啟用狀態）。
        /// 首次呼叫自動取得或建立 CanvasGroup
        /// </summary>
        public void SetAlpha(float alpha)
        {
            // Does nothing before a successful Bind.
            if (_grid == null)
                return;

            if (_canvasGroup == null)
            {
                // Reuses a CanvasGroup already on the grid, or adds one; either way it is cached
                // and remains on the grid.
                _canvasGroup = _grid.GetComponent<CanvasGroup>();
                if (_canvasGroup == null)
                    _canvasGroup = _grid.gameObject.AddComponent<CanvasGroup>();
            }
            _canvasGroup.alpha = alpha;
        }
        // ==================== 清理 ====================
        /// <summary>取消發光 Tween（列隱藏/回收時呼叫）</summary>
        public void Clear()
        {
            // Cells are left as they are; only the glow tweens stop.
            KillGlow();
        }

        // ==================== 發光 Tween ====================
        /// <summary>取消 Show 收集的高階商品格呼吸 Tween</summary>
        private void KillGlow()
        {
            for (int i = 0; i < _glowTweens.Count; i++)
            {
                var tween = _glowTweens[i];
                // Already-killed tweens report inactive and are skipped. Kill(false) does not jump
                // to the end, so a glow keeps its current alpha.
                if (tween != null && tween.IsActive())
                    tween.Kill(false);
            }
            _glowTweens.Clear();
        }
        // ==================== 輔助 ====================
        /// <summary>依名稱在子物件中找節點（找不到回傳 null）</summary>
        private static Transform FindDescendant(Transform root, string name)
        {
            if (root == null)
                return null;

            // Scans the whole subtree, including inactive objects, on each call.
            var transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i].name == name)
                    return transforms[i];
            }
            return null;
        }
    }
}
