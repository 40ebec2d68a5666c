/*
 * Drives a fold-out help panel that holds a short text and a full text, measures how tall the
 * panel must grow to fit the chosen one, and moves the panel, a boss art rect, sibling rects and
 * an arrow to match. Every visual change goes through Apply with a Layout value, stored as
 * _applied so later measurements can subtract growth already in place. Bind captures base
 * positions and must run first. SetTexts and Reset lay out at once through Snap, while Toggle runs
 * a DOTween animation from the current Layout to the measured target and cross-fades the text.
 * Snap, Animate and Restore first kill any running tween; Stop only acts on an active one.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility;

namespace Lobby
{
    /// <summary>
    /// 社團BOSS挑戰：「玩法說明」段。預設收合只顯示摘要；
    /// 點擊後板塊上推長高、露出全文，再點一次收回。
    /// 只搬版面：不排版、不判斷、不持有資料。
    /// </summary>
    public class SocietiesBossHintFold
    {
        /// <summary>面板最高佔父物件高度 30%。</summary>
        private const float CapRatio = 0.3f;
        /// <summary>
        /// Art scale in the expanded layout; ExpandProgress maps scale 1 to 0 and this value to 1,
        /// so a scale of 0.94 gives 0.5.
        /// </summary>
        private const float ExpandArtScale = 0.88f;
        private const float Duration = 0.3f;
        /// <summary>
        /// Fade-out ends at t = 0.35 and fade-in starts at t = 0.40, so the body stays fully
        /// transparent in between, and the text swap happens there.
        /// </summary>
        private const float FadeOutEnd = 0.35f;
        private const float FadeInStart = 0.40f;
        private const float ArrowExpandedAngle = 180f;
        /// <summary>
        /// Passed to SocietiesBossDefine.Msg together with a fallback string to pick the toggle
        /// label text.
        /// </summary>
        private const int MsgExpand = 31190;
        private const int MsgCollapse = 31191;
        private SafeAreaAbsorbHeight _panel;
        private RectTransform _panelRect;
        private ScrollRect _scroll;
        private Text _body;
        private Text _toggleLabel;
        private RectTransform _arrow;
        private RectTransform _art;
        /// <summary>
        /// Apply always offsets from these Bind-time values, so Bind must run while the art is in
        /// its unstretched default layout.
        /// </summary>
        private Vector2 _artBasePos;
        private Vector3 _artBaseScale;
        // 疊在板塊之後的兄弟 RectTransform：隨板塊多出的高度同向推、不改尺寸。
        private readonly List<RectTransform> _stick = new List<RectTransform>();
        /// <summary>
        /// Index-aligned with _stick: each sibling's anchored position at Bind, to which Apply adds
        /// the current Extra.
        /// </summary>
        private readonly List<Vector2> _stickBase = new List<Vector2>();
        private string _summary = string.Empty;
        private string _full = string.Empty;
        /// <summary>
        /// Which text the body shows now; during an animation it lags behind Expanded until the
        /// swap point.
        /// </summary>
        private bool _showingFull;
        /// <summary>
        /// Last Layout passed to Apply. Target subtracts its Extra and ArtDrop to measure from the
        /// unstretched state, and Animate starts interpolating from it.
        /// </summary>
        private Layout _applied = new Layout { ArtScale = 1f };
        private Tween _tween;

        /// <summary>每次套用版型後通知呼叫端。</summary>
        public Action ArtLayoutChanged;

        public bool Expanded { get; private set; }

        /// <summary>0 = 預設板高、1 = 展開板高（依藝圖縮放推算）。</summary>
        public float ExpandProgress =>
            Mathf.Clamp01(Mathf.InverseLerp(1f, ExpandArtScale, _applied.ArtScale));

        /// <param name="panel">玩法說明板。</param>
        /// <param name="body">可捲動的說明本文。</param>
        /// <param name="toggleLabel">「展開攻略」/「收合攻略」。</param>
        /// <param name="arrow">條目尾端的箭頭。</param>
        /// <param name="art">Boss 藝圖。</param>
        /// <param name="stickToPanel">疊在板塊後面的兄弟，同向推；傳 null 表示無。</param>
        public void Bind(GameObject panel, Text body, Text toggleLabel,
                         RectTransform arrow, RectTransform art,
                         IEnumerable<RectTransform> stickToPanel)
        {
            _panel = panel != null ? panel.GetComponent<SafeAreaAbsorbHeight>() : null;
            _panelRect = panel != null ? panel.transform as RectTransform : null;
            _body = body;
            // Searched from the body upward, including inactive parents. Without a scroll rect,
            // Target measures no growth and the scroll helpers do nothing.
            _scroll = body != null ? body.GetComponentInParent<ScrollRect>(true) : null;
            _toggleLabel = toggleLabel;
            _arrow = arrow;
            _art = art;
            if (_art != null)
            {
                _artBasePos = _art.anchoredPosition;
                _artBaseScale = _art.localScale;
            }
            _stick.Clear();
            _stickBase.Clear();
            // A null sequence or null entries are skipped, which keeps _stick and _stickBase
            // index-aligned.
            if (stickToPanel == null)
            {
                return;
            }
            foreach (var rect in stickToPanel)
            {
                if (rect == null)
                {
                    continue;
                }
                _stick.Add(rect);
                _stickBase.Add(rect.anchoredPosition);
            }
        }

        /// <summary>拿到本文 → 立刻量出板高並套上。
        /// collapse=true 才把本段收回預設；一般刷新保留使用者已按開的狀態。</summary>
        public void SetTexts(string summary, string full, bool collapse)
        {
            full = full ?? string.Empty;
            // An empty summary falls back to the full text, so the collapsed and expanded states
            // then show the same text.
            summary = string.IsNullOrEmpty(summary) ? full : summary;
            // 已量過且本文沒變就不重量；collapse 仍照做。
            if (!collapse && full == _full && summary == _summary)
            {
                return;
            }
            _full = full;
            _summary = summary;
            if (collapse)
            {
                Expanded = false;
            }
            // Measures and applies at once, with no animation; when collapse is false, Expanded
            // keeps its value.
            Snap();
        }

        /// <summary>收回預設並立即套用。</summary>
        public void Reset()
        {
            Expanded = false;
            Snap();
        }

        public void Toggle()
        {
            Expanded = !Expanded;
            // Expanded flips before animating, so Target and the toggle label already reflect the
            // new state.
            Animate();
        }

        /// <summary>停掉進行中的動畫並直接套上終態。</summary>
        public void Stop()
        {
            if (_tween == null || !_tween.IsActive())
            {
                return;
            }
            // Kill(false) skips OnComplete, so Snap performs the final text, alpha, layout and
            // scroll work that the completion callback would have done.
            _tween.Kill(false);
            _tween = null;
            Snap();
        }

        /// <summary>不跑動畫、不量尺寸：清空本文（下次 SetTexts 一定重量），
        /// 版型回到未撐高的預設值。</summary>
        public void Restore()
        {
            KillTween();
            _full = string.Empty;
            _summary = string.Empty;
            // Extra and ArtDrop default to zero, so the panel, siblings and art return to their
            // Bind-time positions. The arrow keeps the angle for the current Expanded state, and
            // the body text is left as it is.
            Apply(new Layout
            {
                ArtScale = 1f,
                Arrow = Expanded ? ArrowExpandedAngle : 0f
            });
        }

        /// <summary>全文說明日誌碼 → 對應的摘要日誌碼；0 = 沒有對應摘要。</summary>
        public static int SummaryMsgID(int fullMsgID)
        {
            // Worked values: 30103 maps to 30103 − 30101 + 31194 = 31196, and 30122 maps to 30125.
            if (fullMsgID >= 30101 && fullMsgID <= 30105) return fullMsgID - 30101 + 31194;
            if (fullMsgID >= 30121 && fullMsgID <= 30123) return fullMsgID + 3;
            return 0;
        }

        private void Snap()
        {
            KillTween();
            // The text is swapped and rebuilt before Target, but Target measures the preferred
            // height of the string itself, not the body's current size.
            ShowText(Expanded);
            SetBodyAlpha(1f);
            Apply(Target(Expanded));
            FinishScroll();
        }

        private void Animate()
        {
            KillTween();
            // Without the height component or the body there is nothing to animate, so the new
            // state is applied instantly.
            if (_panel == null || _body == null)
            {
                Snap();
                return;
            }
            ApplyToggleLabel();
            // Starting from _applied lets a toggle during a running animation reverse smoothly
            // from wherever the layout currently is.
            var from = _applied;
            var to = Target(Expanded);
            // A swap is needed only if the shown text differs from the new state. For example,
            // toggling back mid-fade before the swap point needs none and just fades alpha back to
            // 1.
            var swap = _showingFull != Expanded;
            var alphaFrom = _body.canvasRenderer.GetAlpha();

            if (_scroll != null)
            {
                _scroll.StopMovement();
                // Scrolling is locked for the animation; FinishScroll decides afterwards whether
                // to unlock it.
                _scroll.vertical = false;
            }
            // Progress runs linearly from 0 to 1 over Duration seconds, and the tween is linked to
            // the panel object, so DOTween kills it when that object is destroyed.
            _tween = DOVirtual.Float(0f, 1f, Duration, t =>
            {
                // Geometry follows an OutCubic curve, while alpha below uses the linear t.
                var e = DOVirtual.EasedValue(0f, 1f, t, Ease.OutCubic);
                Apply(Lerp(from, to, e));
                if (!swap)
                {
                    SetBodyAlpha(Mathf.Lerp(alphaFrom, 1f, t));
                    return;
                }
                // 交叉淡化：前段舊字淡出 → 換字 → 後段新字淡入。高度同步走完全程，
                // 換字只在字不可見時發生。
                if (t < FadeInStart)
                {
                    // Example: with alphaFrom 1, t = 0.175 gives 0.5, and alpha stays 0 from t =
                    // 0.35 to 0.40.
                    SetBodyAlpha(alphaFrom * (1f - Mathf.Clamp01(t / FadeOutEnd)));
                    return;
                }
                // The swap runs once, on the first update at or after t = 0.40, and later updates
                // already match. Fade-in then maps t = 0.7 to (0.7 − 0.4) / 0.6 = 0.5.
                if (_showingFull != Expanded)
                {
                    ShowText(Expanded);
                }
                // 前段已淡出到 0，由 0 淡回 1。
                SetBodyAlpha((t - FadeInStart) / (1f - FadeInStart));
            }).SetEase(Ease.Linear).SetLink(_panelRect.gameObject).OnComplete(() =>
            {
                _tween = null;
                // Repeats the swap and the final values in case no update reached the swap point
                // or the exact end.
                if (_showingFull != Expanded)
                {
                    ShowText(Expanded);
                }
                SetBodyAlpha(1f);
                // Applying the exact target removes whatever remains from the last interpolated
                // frame.
                Apply(to);
                FinishScroll();
            });
        }

        private void KillTween()
        {
            if (_tween != null && _tween.IsActive())
            {
                _tween.Kill(false);
            }
            _tween = null;
        }

        private void ShowText(bool full)
        {
            _showingFull = full;
            ApplyToggleLabel();
            if (_body == null)
            {
                return;
            }
            _body.text = full ? _full : _summary;
            // 換字後立即重排、把尺寸撐好，捲動才量得到溢出量。
            LayoutRebuilder.ForceRebuildLayoutImmediate(_body.rectTransform);
            if (_scroll != null && _scroll.content != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_scroll.content);
                // Every text swap returns the scroll to the top.
                ScrollToTop();
            }
        }

        private void ApplyToggleLabel()
        {
            if (_toggleLabel == null)
            {
                return;
            }
            _toggleLabel.text = Expanded
                ? SocietiesBossDefine.Msg(MsgCollapse, "收合攻略")
                : SocietiesBossDefine.Msg(MsgExpand, "展開攻略");
        }

        private void SetBodyAlpha(float alpha)
        {
            if (_body != null)
            {
                _body.canvasRenderer.SetAlpha(alpha);
            }
        }

        private void FinishScroll()
        {
            if (_scroll == null)
            {
                return;
            }
            ScrollToTop();
            var viewport = _scroll.viewport != null ? _scroll.viewport : _scroll.transform as RectTransform;
            var contentHeight = _scroll.content != null ? _scroll.content.rect.height : 0f;
            // Scrolling is unlocked only when the content is more than 1 unit taller than the
            // viewport; content 241 against a viewport of 240 stays locked.
            _scroll.vertical = viewport != null && contentHeight > viewport.rect.height + 1f;
        }

        private void ScrollToTop()
        {
            _scroll.StopMovement();
            if (_scroll.content == null)
            {
                return;
            }
            var pos = _scroll.content.anchoredPosition;
            pos.y = 0f;
            _scroll.content.anchoredPosition = pos;
        }

        /// <summary>量出指定狀態的版型：要多長、藝圖要縮多少＋往下收多少。</summary>
        private Layout Target(bool expanded)
        {
            var target = new Layout { ArtScale = 1f, Arrow = expanded ? ArrowExpandedAngle : 0f };
            if (_panelRect == null || _body == null || _scroll == null)
            {
                // Missing references give a target with Extra 0 and ArtDrop 0, which undoes any
                // growth and art drop.
                return target;
            }
            var viewport = _scroll.viewport != null ? _scroll.viewport : _scroll.transform as RectTransform;
            if (viewport == null)
            {
                return target;
            }
            var panelHeight = _panelRect.rect.height;
            // 板高扣掉 viewport 高度 = 板子上固定的非捲動部分。
            var natural = panelHeight - viewport.rect.height;
            // The viewport height needed: wrapped text height plus the top and bottom padding of
            // the content's LayoutGroup.
            var wantHeight = TextHeight(expanded ? _full : _summary) + ContentPadding();
            // 父物件高度 30% 上限。
            var parent = _panelRect.parent as RectTransform;
            if (parent != null)
            {
                // Example: a parent 1000 tall with natural 80 caps wantHeight at 1000 × 0.3 − 80 =
                // 220. The Max keeps the cap at 0 when natural alone exceeds 30%.
                wantHeight = Mathf.Min(wantHeight, Mathf.Max(parent.rect.height * CapRatio - natural, 0f));
            }
            // 扣掉已套上的 Extra 才是未撐高的板高，否則會一路累積。
            var baseHeight = panelHeight - _applied.Extra;
            // Example: panel 230 with viewport 150 (natural 80) and Extra 30 already applied, with
            // wantHeight 100, gives baseHeight 200 and Extra 80 + 100 − 200 = −20. Extra is
            // negative whenever the text needs less than the default.
            target.Extra = natural + wantHeight - baseHeight;
            if (expanded)
            {
                target.ArtScale = ExpandArtScale;
                return target;
            }
            // 收合態：依樓層天花板算出藝圖需要下移的量；量不到就不位移。
            if (_art != null && TryFloorTop(out var floorTop))
            {
                // The floor top moved from the currently applied Extra to the target Extra, which
                // is where the floor will sit after this layout.
                var artTopNow = floorTop - _applied.Extra + target.Extra;
                // Adding back the applied ArtDrop removes the current drop from ArtTop before the
                // Bind-time art height is subtracted.
                var artTopCenter = ArtTop() + _applied.ArtDrop - _art.rect.height * _artBaseScale.y;
                // Half the gap becomes the drop, never negative; for example, 160 against a floor
                // at 120 gives a drop of 20.
                target.ArtDrop = Mathf.Max(0f, (artTopCenter - artTopNow) * 0.5f);
            }
            return target;
        }

        /// <summary>字方塊在當下寬度下換行後的高度。</summary>
        private float TextHeight(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0f;
            }
            var width = _body.rectTransform.rect.width;
            var settings = _body.GetGenerationSettings(new Vector2(width, 0f));
            // Preferred height of the string wrapped at the body's current rect width, divided by
            // pixelsPerUnit to get layout units.
            return _body.cachedTextGeneratorForLayout.GetPreferredHeight(text, settings) / _body.pixelsPerUnit;
        }

        private float ContentPadding()
        {
            var group = _scroll.content != null ? _scroll.content.GetComponent<LayoutGroup>() : null;
            // padding.vertical is top plus bottom padding; a content without a LayoutGroup adds
            // nothing.
            return group != null ? group.padding.vertical : 0f;
        }

        /// <summary>藝圖在其母物件座標內的頂緣（含縮放）。</summary>
        private float ArtTop()
        {
            // The top edge in parent space is the anchor origin, plus the anchored position, plus
            // the part of the scaled height above the pivot.
            return _art.anchoredPosition.y + (1f - _art.pivot.y) * _art.rect.height * _art.localScale.y
                + AnchorY(_art);
        }

        /// <summary>藝圖所在母物件內的樓層天花板：疊在板塊後面、同母物件且啟用中的兄弟
        /// 裡最高的上緣；沒有兄弟時用玩法說明板本身的上緣。找不到 → false。</summary>
        private bool TryFloorTop(out float top)
        {
            // MinValue marks that nothing was found; it remains, and the result is false, if every
            // sibling is inactive or under another parent.
            top = float.MinValue;
            var parent = _art.parent as RectTransform;
            if (parent == null)
            {
                return false;
            }
            if (_stick.Count == 0)
            {
                // 沒有疊在後面的兄弟：玩法說明板本身就是樓層 → 板塊頂緣。
                if (_panelRect == null || _panelRect.parent != parent)
                {
                    return false;
                }
                // Uses the panel's unscaled rect height, with the same anchor, position and pivot
                // arithmetic as ArtTop.
                top = AnchorY(_panelRect) + _panelRect.anchoredPosition.y +
                      (1f - _panelRect.pivot.y) * _panelRect.rect.height;
                return true;
            }
            foreach (var stick in _stick)
            {
                if (stick.parent != parent || !stick.gameObject.activeSelf)
                {
                    continue;
                }
                var edge = AnchorY(stick) + stick.anchoredPosition.y +
                           (1f - stick.pivot.y) * stick.rect.height;
                top = Mathf.Max(top, edge);
            }
            return top > float.MinValue;
        }

        /// <summary>元件原點（anchoredPosition 0）在父物件座標內的 Y = 父物件 rect.yMin + 高 × anchorMin.Y。</summary>
        private static float AnchorY(RectTransform rect)
        {
            var parent = rect.parent as RectTransform;
            if (parent == null)
            {
                return 0f;
            }
            var parentRect = parent.rect;
            // Only anchorMin.y is read; for example, a parent rect spanning −300 to 300 with
            // anchorMin.y of 1 gives 300.
            return parentRect.yMin + parentRect.height * rect.anchorMin.y;
        }

        private static Layout Lerp(Layout a, Layout b, float t)
        {
            // Each field is interpolated independently and unclamped.
            return new Layout
            {
                Extra = Mathf.LerpUnclamped(a.Extra, b.Extra, t),
                ArtScale = Mathf.LerpUnclamped(a.ArtScale, b.ArtScale, t),
                ArtDrop = Mathf.LerpUnclamped(a.ArtDrop, b.ArtDrop, t),
                Arrow = Mathf.LerpUnclamped(a.Arrow, b.Arrow, t)
            };
        }

        private void Apply(Layout layout)
        {
            _applied = layout;
            // The height component receives Extra; the panel rect itself is not resized here.
            _panel?.SetExtraHeight(layout.Extra);
            if (_art != null)
            {
                // Unscaled rect height times the Bind-time scale, so the compensation below does
                // not depend on the scale applied now.
                var baseHeight = _art.rect.height * _artBaseScale.y;
                // Example: pivot.y 0.5, base height 200 and ArtScale 0.88 lift the art by 0.5 ×
                // 200 × 0.12 = 12 before ArtDrop moves it down.
                _art.localScale = _artBaseScale * layout.ArtScale;
                // 縮放後頂緣維持原位（補回縮掉的上半段高度），再往下移 ArtDrop。
                _art.anchoredPosition = _artBasePos + new Vector2(
                    0f, (1f - _art.pivot.y) * baseHeight * (1f - layout.ArtScale) - layout.ArtDrop);
            }
            for (var i = 0; i < _stick.Count; i++)
            {
                // Siblings shift by Extra without resizing; a positive Extra moves them up in
                // parent space.
                _stick[i].anchoredPosition = _stickBase[i] + new Vector2(0f, layout.Extra);
            }
            if (_arrow != null)
            {
                _arrow.localEulerAngles = new Vector3(0f, 0f, layout.Arrow);
            }
            // Raised after every Apply, including every animation frame.
            ArtLayoutChanged?.Invoke();
        }

        /// <summary>
        /// Extra is the panel growth and sibling offset, ArtScale a multiplier on the Bind-time art
        /// scale, ArtDrop the downward art offset, and Arrow the z rotation in degrees.
        /// </summary>
        private struct Layout
        {
            public float Extra;
            public float ArtScale;
            public float ArtDrop;
            public float Arrow;
        }
    }
}
