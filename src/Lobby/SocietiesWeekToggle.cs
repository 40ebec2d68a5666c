/*
 * Shows a two-option week selector: Refresh writes both labels' texts and marks exactly one as
 * selected. For each label, Bind looks for a sibling named after the label with _Bg appended and
 * an On child beneath it. A label with that child shows selection by toggling the child and
 * switching between two fixed colors. A label without it uses the current label's Bind-time color,
 * dimmed when idle.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>這週／上週切換：只留文字。
    /// 選取態視覺：每格有自己的背景底圖（_Bg）＋選取態子物件（_Bg/On），以 On 顯隱表示選取；
    /// 無 On 的版型退染色讓選取態看得見。
    /// 只搬版面：文字、色彩、on 底圖顯隱。</summary>
    public class SocietiesWeekToggle
    {
        private Text _current;
        private Text _previous;
        private GameObject _currentOn;
        private GameObject _previousOn;

        public const string BgSuffix = "_Bg";
        public const string OnName = "On";
        private Color _baseColor = Color.white;
        private static readonly Color SelectedColor = new Color32(0x35, 0x35, 0x35, 0xFF); // 深色
        private static readonly Color IdleColor = new Color32(0x6C, 0x87, 0x93, 0xFF);     // 淺色
        /// <summary>
        /// Multiplies the base alpha for an idle label without an On child, so an alpha of 1
        /// becomes 0.4.
        /// </summary>
        private const float IdleAlpha = 0.4f; // 無 On：退回原色染淡

        public void Bind(Text current, Text previous)
        {
            _current = current;
            _previous = previous;
            _currentOn = FindOn(current);
            _previousOn = FindOn(previous);
            if (_current != null)
            {
                // The fallback coloring of both labels uses this color, so Bind has to run before
                // Refresh has recolored the current label.
                _baseColor = _current.color;
            }
        }

        /// <summary>previousSelected=true：選取「上週」。</summary>
        public void Refresh(bool previousSelected)
        {
            // previousSelected true selects the previous label, and false selects the current one.
            Paint(_current, _currentOn, SocietiesWeekBossRankDefine.WeekCurrentText, !previousSelected);
            Paint(_previous, _previousOn, SocietiesWeekBossRankDefine.WeekPreviousText, previousSelected);
        }

        private void Paint(Text label, GameObject on, string text, bool selected)
        {
            if (label == null)
            {
                return;
            }
            label.text = text;
            if (on != null)
            {
                on.SetActive(selected);
                // With an On child, the two fixed colors replace the label's color entirely, alpha
                // included.
                label.color = selected ? SelectedColor : IdleColor;
            }
            else
            {
                var color = _baseColor;
                if (!selected)
                {
                    // Only alpha is reduced; the RGB channels keep the captured base color.
                    color.a *= IdleAlpha;
                }
                label.color = color;
            }
        }

        /// <summary>「XXX_Bg/On」——XXX 是格子文字物件名。找不到 → null。</summary>
        private static GameObject FindOn(Text label)
        {
            var root = label != null ? label.transform.parent : null;
            // Example: a label named Current under parent P resolves to P/Current_Bg/On; a missing
            // level at any step yields null.
            var bg = root != null ? root.Find(label.name + BgSuffix) : null;
            var on = bg != null ? bg.Find(OnName) : null;
            return on != null ? on.gameObject : null;
        }
    }
}
