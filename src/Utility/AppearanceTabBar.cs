/*
 * Builds a row of three text tabs from an existing skin title and handles their selection styling
 * and layout. The first tab reuses the given Text. The other two are clones with their
 * localization component removed, so RefreshLabels can write their names. Clicks go through
 * ClickEventWithSound and pass the clicked tab to the caller unless it is already current.
 * SetSelected and RefreshLabels both rerun Layout, which restyles every tab, shrinks the row to
 * fit MaxRowWidth and places the tabs left to right from the original title's x.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization.Components;
using Utility;
using Utility.Extensions;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// 「外觀」分頁的頁籤。
    /// 用 txt_tab_skin 複製出兩個新頁籤（勝利動作、配對特效），頁籤僅用文字標題表示，
    /// 點擊沿用 ClickEventWithSound；選到的文字放大。純 uGUI 版面與切頁控制。
    /// </summary>
    public sealed class AppearanceTabBar
    {
        /// <summary>
        /// 功能開關。
        /// </summary>
        public static readonly bool Enabled = false;

        private static readonly Color SelectedColor = Color.white;
        /// <summary>
        /// Selected tabs are white at 46pt and the others grey at 36pt, so every selection change
        /// alters widths and needs a fresh Layout.
        /// </summary>
        private static readonly Color NormalColor = new Color(0.7f, 0.7f, 0.7f, 1f);
        private const float SelectedFontSize = 46f;
        private const float NormalFontSize = 36f;
        private const float TabSpacing = 24f;
        /// <summary>
        /// Limit on the full row width, gaps included; a wider row is scaled down as a whole.
        /// </summary>
        private const float MaxRowWidth = 610f;
        /// <summary>
        /// Formatting an enum value gives its name, so VictoryPose becomes "txt_tab_VictoryPose".
        /// </summary>
        private const string TabNodeNameFormat = "txt_tab_{0}";

        /// <summary>
        /// _tabs and _tabTexts are parallel lists, and index i of one belongs to index i of the
        /// other; Build fills both in the same pass.
        /// </summary>
        private readonly List<AppearanceTab> _tabs = new List<AppearanceTab>();
        private readonly List<Text> _tabTexts = new List<Text>();
        /// <summary>
        /// Holds the enum's default value until SetSelected runs; the click handlers compare
        /// against it.
        /// </summary>
        private AppearanceTab _current;
        /// <summary>
        /// Left edge for Layout, taken from the skin title before any tab is moved.
        /// </summary>
        private float _startX;

        /// <summary>
        /// Clears earlier state first; a null title leaves both lists empty, which makes Layout
        /// return at once.
        /// </summary>
        public void Build(Text skinTitle, Action<AppearanceTab> onSelect)
        {
            _tabTexts.Clear();
            _tabs.Clear();
            if (skinTitle == null)
                return;

            // The order here sets the left-to-right order, and index 0 must be Skin because it
            // reuses skinTitle itself.
            _tabs.Add(AppearanceTab.Skin);
            _tabs.Add(AppearanceTab.VictoryPose);
            _tabs.Add(AppearanceTab.MatchEffect);

            _startX = skinTitle.rectTransform.anchoredPosition.x;
            var parent = skinTitle.transform.parent;
            for (var i = 0; i < _tabs.Count; i++)
            {
                Text text;
                if (i == 0)
                {
                    text = skinTitle;
                }
                else
                {
                    var clone = UnityEngine.Object.Instantiate(skinTitle.gameObject, parent);
                    clone.name = string.Format(TabNodeNameFormat, _tabs[i]);
                    // A clone keeps the title's LocalizeStringEvent, which would overwrite the
                    // names set by RefreshLabels. It is disabled first because Destroy only takes
                    // effect at the end of the frame.
                    var localize = clone.GetComponent<LocalizeStringEvent>();
                    if (localize != null)
                    {
                        localize.enabled = false;
                        UnityEngine.Object.Destroy(localize);
                    }
                    text = clone.GetComponent<Text>();
                }
                // The Text must be a raycast target for pointer events to reach it.
                text.raycastTarget = true;
                // Copied to a local so that each closure keeps its own tab instead of sharing the
                // loop index.
                var tab = _tabs[i];
                text.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = () =>
                {
                    // The bar never changes _current here; it changes only in SetSelected.
                    if (tab == _current)
                        return;
                    onSelect?.Invoke(tab);
                };
                _tabTexts.Add(text);
            }
        }

        public void RefreshLabels()
        {
            // Starts at 1 because the skin tab keeps its own localized text, and GetTabName would
            // return an empty string for it.
            for (var i = 1; i < _tabTexts.Count; i++)
                _tabTexts[i].text = GetTabName(_tabs[i]);
            Layout();
        }

        public void SetSelected(AppearanceTab tab)
        {
            _current = tab;
            Layout();
        }

        public static string GetTabName(AppearanceTab tab)
        {
            switch (tab)
            {
                case AppearanceTab.VictoryPose: return FallbackText.Get("14029", "勝利動作", "胜利动作", "Victory Poses");
                case AppearanceTab.MatchEffect: return FallbackText.Get("14031", "配對特效", "配对特效", "Match Effects");
                default: return string.Empty;
            }
        }

        /// <summary>由起點依序等距排列，總寬超出 MaxRowWidth 時整排等比例縮小。</summary>
        private void Layout()
        {
            if (_tabTexts.Count == 0)
                return;
            var scale = 1f;
            // Measuring also applies the font size and colour for each tab's selection state.
            var total = MeasureRow(1f);
            // For example, a natural width of 700 gives scale 610/700 ≈ 0.871, so 46pt becomes 40,
            // 36pt becomes 31 and gaps become about 20.9. Rounding means the final width may not
            // be exactly 610.
            if (total > MaxRowWidth && total > 0f)
            {
                scale = MaxRowWidth / total;
                MeasureRow(scale);
            }
            var x = _startX;
            for (var i = 0; i < _tabTexts.Count; i++)
            {
                var rt = _tabTexts[i].rectTransform;
                // preferredWidth is read after the final font sizes are set, so each rect fits its
                // text.
                var width = _tabTexts[i].preferredWidth;
                rt.sizeDelta = new Vector2(width, rt.sizeDelta.y);
                rt.anchoredPosition = new Vector2(x, rt.anchoredPosition.y);
                x += width + TabSpacing * scale;
            }
        }

        private float MeasureRow(float scale)
        {
            var total = 0f;
            for (var i = 0; i < _tabTexts.Count; i++)
            {
                var selected = _tabs[i] == _current;
                var text = _tabTexts[i];
                // Mathf.Max keeps the font size at 1 or more even when scale is very small.
                text.fontSize = Mathf.Max(1, Mathf.RoundToInt((selected ? SelectedFontSize : NormalFontSize) * scale));
                text.color = selected ? SelectedColor : NormalColor;
                total += text.preferredWidth;
                // Gaps are counted only between tabs, so n tabs add n−1 gaps.
                if (i > 0)
                    total += TabSpacing * scale;
            }
            return total;
        }
    }
}
