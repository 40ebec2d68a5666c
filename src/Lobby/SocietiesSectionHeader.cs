/*
 * Keeps a horizontal line's left edge just past a label's rendered text: it measures the label's
 * preferred width, adds a gap, and moves the line's offsetMin.x. The result is clamped so the
 * line's left edge never passes its right edge. Layout is deferred through a dirty flag, which is
 * raised by Bind, by OnEnable, by the label's dirty-layout callback, and by LateUpdate when the
 * parent rect's size differs from the size recorded at the last layout. SetText lays out
 * immediately. Callback registration is tied to the enabled state, so Bind only swaps
 * registrations while the component is active and enabled, and OnEnable/OnDisable cover the other
 * cases.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    public class SocietiesSectionHeader : MonoBehaviour
    {
        [SerializeField] private Text _label;
        [SerializeField] private RectTransform _line;
        [SerializeField] private float _lineGap = 18f;

        private Vector2 _parentSize;
        private bool _dirty = true;

        /// <summary>
        /// Unregisters from the old label before replacing it so the old Graphic stops calling
        /// MarkDirty. While inactive nothing is registered here, and OnEnable registers the new
        /// label later.
        /// </summary>
        public void Bind(Text label, RectTransform line)
        {
            if (isActiveAndEnabled && _label != null)
            {
                _label.UnregisterDirtyLayoutCallback(MarkDirty);
            }

            _label = label;
            _line = line;
            if (isActiveAndEnabled && _label != null)
            {
                _label.RegisterDirtyLayoutCallback(MarkDirty);
            }

            _dirty = true;
        }

        public void SetText(string text)
        {
            if (_label == null)
            {
                return;
            }

            _label.text = text ?? string.Empty;
            Relayout();
        }

        public void Relayout()
        {
            // The flag is cleared before the guards, so an early return below does not leave
            // LateUpdate calling Relayout every frame.
            _dirty = false;
            if (_label == null || _line == null)
            {
                return;
            }

            RectTransform labelRt = _label.rectTransform;
            RectTransform parent = _line.parent as RectTransform;
            // Both branches compare label and line coordinates in one parent space, so the label
            // must be a sibling of the line under a RectTransform parent.
            if (labelRt.parent != parent || parent == null)
            {
                return;
            }

            // Stored only after the guards pass; LateUpdate compares against it to detect parent
            // resizes.
            _parentSize = parent.rect.size;

            // Preferred 預設單行、不受目前寬度影響，天然包含字距/描邊/右邊距。
            float labelWidth = _label.gameObject.activeSelf && !string.IsNullOrEmpty(_label.text)
                ? _label.preferredWidth
                : 0f;

            float left;
            // With matching left anchors, offsets can be compared directly. Example: labelLeft 20,
            // labelWidth 100, gap 18 gives left 138. If lineRight is 120, which is greater than
            // 20, left is clamped to 120, so the line shrinks to zero width instead of inverting.
            if (Mathf.Approximately(labelRt.anchorMin.x, _line.anchorMin.x))
            {
                // offset line 語意：left = root + offsetMin；right = root + anchorΔ*寬 + offsetMax。
                float width = parent.rect.width;
                float labelLeft = labelRt.offsetMin.x;
                float lineRight = (_line.anchorMax.x - _line.anchorMin.x) * width + _line.offsetMax.x;
                left = labelLeft + labelWidth + _lineGap;
                if (lineRight > labelLeft)
                {
                    left = Mathf.Min(left, lineRight);
                }
            }
            else
            {
                // Bound/rect 語意：以 localPosition 與 rect 計算父節點座標下的位置。
                float labelX = labelRt.localPosition.x + labelRt.rect.xMin;
                float lineX = _line.localPosition.x + _line.rect.xMin;
                float lineRightAbs = _line.localPosition.x + _line.rect.xMax;
                float targetX = labelX + labelWidth + _lineGap;
                if (lineRightAbs > labelX)
                {
                    targetX = Mathf.Min(targetX, lineRightAbs);
                }

                // Shifts offsetMin by the distance from the line's current left edge to the
                // target. Example: lineX 50, targetX 138 and offsetMin.x 10 give left 98.
                left = _line.offsetMin.x + (targetX - lineX);
            }

            // Skips a redundant RectTransform write when the computed edge already matches.
            if (Mathf.Approximately(left, _line.offsetMin.x))
            {
                return;
            }

            _line.offsetMin = new Vector2(left, _line.offsetMin.y);
        }

        private void OnEnable()
        {
            if (_label != null)
            {
                _label.RegisterDirtyLayoutCallback(MarkDirty);
            }

            _dirty = true;
        }

        /// <summary>
        /// 停用時必須解除外部 Graphic callback，內部 _dirty 保留到下次 rebind。
        /// </summary>
        private void OnDisable()
        {
            if (_label != null)
            {
                _label.UnregisterDirtyLayoutCallback(MarkDirty);
            }
        }

        /// <summary>
        /// Graphic dirty 覆蓋字型改綁/文字/顯示等變化。
        /// 父 rect 尺寸變動不會觸發 Graphic callback，保留輕量 deferred guard。
        /// </summary>
        private void LateUpdate()
        {
            // The parent size is only polled while not already dirty, against the size stored by
            // the last Relayout that passed its guards.
            if (!_dirty && _line != null)
            {
                var parent = _line.parent as RectTransform;
                if (parent != null && parent.rect.size != _parentSize)
                {
                    _dirty = true;
                }
            }

            if (_dirty)
            {
                Relayout();
            }
        }

        private void MarkDirty()
        {
            _dirty = true;
        }
    }
}
