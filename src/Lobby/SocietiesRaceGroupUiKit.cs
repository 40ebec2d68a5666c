/*
 * Builds scrolling panel content by cloning named templates into a content container, or into the
 * container currently pushed on a parent stack. Clones at the top level are tracked so Clear can
 * destroy them. A typical build calls Clear, then Spawn and the Add helpers with matched
 * PushParent and PopParent calls, then Rebuild to lay out at once and reset the scroll. The static
 * helpers find nodes by depth-first search, set text, visibility, tint and clicks, shrink fonts to
 * fit one line, and loop a stripe tween.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.UI;

namespace Lobby
{
    /// <summary>公會賽介面共用樣板（tpl_Header / tpl_Note / tpl_Footer / tpl_Block）：
    /// 從樣板複製節點鋪進內容容器，子節點一律用深搜尋找。</summary>
    public sealed class SocietiesRaceGroupUiKit
    {
        public const string TplHeader = "tpl_Header";
        public const string TplNote = "tpl_Note";
        public const string TplFooter = "tpl_Footer";
        public const string TplBlock = "tpl_Block";
        public const string TplUnitRow = "tpl_UnitRow";
        /// <summary>
        /// Looked up as a direct child of the block only, not by deep search.
        /// </summary>
        private const string FrameFillNode = "img_RoundFill";
        private const float StripeFlowSpeed = 40f;

        /// <summary>文字顏色。</summary>
        public static readonly Color ColorDark   = new Color32(0x35, 0x35, 0x35, 0xFF);
        public static readonly Color ColorMuted  = new Color32(0x66, 0x7C, 0x7C, 0xFF);
        public static readonly Color ColorWarn   = new Color32(0xC0, 0x4A, 0x3A, 0xFF);
        public static readonly Color ColorGood   = new Color32(0x3C, 0x8A, 0x4E, 0xFF);

        /// <summary>板格底色（#ffffff／#e0f2e8／#e4edf2）。</summary>
        public static readonly Color TintNormal  = Color.white;
        public static readonly Color TintMine    = new Color32(0xE0, 0xF2, 0xE8, 0xFF);
        public static readonly Color TintPending = new Color32(0xE4, 0xED, 0xF2, 0xFF);

        // 板格內框填色，與底色相乘。
        private static readonly Color FrameFillColor = new Color32(0xF9, 0xFC, 0xFD, 0xFF);

        private readonly RectTransform _content;
        private readonly Transform _templates;
        /// <summary>
        /// Holds only top-level nodes; nested nodes are destroyed along with their top-level
        /// ancestor.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        private readonly Stack<Transform> _parents = new Stack<Transform>();

        public SocietiesRaceGroupUiKit(RectTransform content, Transform templates)
        {
            _content = content;
            _templates = templates;
        }

        public void Clear()
        {
            for (var i = 0; i < _spawned.Count; i++) {
                var go = _spawned[i];
                if (go == null) continue;
                // Destroy is deferred to the end of the frame, so the node is deactivated first to
                // drop it from layout right away.
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }
            _spawned.Clear();
            // Clearing the stack means a PushParent with no matching pop cannot leak into the next
            // build.
            _parents.Clear();
        }

        public void Rebuild(ScrollRect scroll, bool scrollToTop)
        {
            // Forces layout in this frame so sizes are final before the scroll position is set.
            if (_content != null) LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            // A normalized position of 1 is the top of a vertical ScrollRect.
            if (scroll != null && scrollToTop) scroll.verticalNormalizedPosition = 1f;
        }

        public GameObject Spawn(string template)
        {
            // Templates are looked up with Transform.Find, which matches a direct child or a path,
            // not by deep search.
            var src = _templates != null ? _templates.Find(template) : null;
            var parent = _parents.Count > 0 ? _parents.Peek() : _content;
            if (src == null || parent == null) {
                Debug.LogWarning($"[RaceGroupUiKit] 找不到樣板 {template}");
                return null;
            }

            var go = UnityEngine.Object.Instantiate(src.gameObject, parent, false);
            // Renaming drops Unity's "(Clone)" suffix so the node carries its template name.
            go.name = template;
            // Templates may be stored inactive, so each clone is switched on.
            go.SetActive(true);
            // Clones made under a pushed parent are not tracked; they go away with that parent.
            if (_parents.Count == 0) _spawned.Add(go);
            return go;
        }

        /// <summary>開一個沒有樣板的 RectTransform 容器。</summary>
        public RectTransform AddContainer(string name)
        {
            var parent = _parents.Count > 0 ? _parents.Peek() : _content;
            if (parent == null) return null;

            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            // Passing false keeps local position and scale instead of world values.
            rect.SetParent(parent, false);
            // 頂左錨定。
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);

            if (_parents.Count == 0) _spawned.Add(go);
            return rect;
        }

        /// <summary>之後產出的節點改放進指定容器。</summary>
        public void PushParent(Transform parent)
        {
            // Null is not pushed, so a caller that pushed null must also skip its PopParent, or
            // that pop removes the enclosing parent.
            if (parent != null) _parents.Push(parent);
        }

        public void PopParent()
        {
            // Popping an empty stack does nothing, and spawning falls back to _content.
            if (_parents.Count > 0) _parents.Pop();
        }

        /// <summary>段頭（tpl_Header）。</summary>
        public GameObject AddHeader(string text)
        {
            var go = Spawn(TplHeader);
            // If the template is missing, go is null and SetText finds nothing, so the header is
            // skipped without an error.
            SetText(go, "t_HeaderText", text);
            return go;
        }

        /// <summary>段文（tpl_Note）。</summary>
        public Text AddNote(string text, Color? color = null)
        {
            return AddLine(TplNote, text, color);
        }

        /// <summary>註記（tpl_Footer）。</summary>
        public Text AddFooter(string text)
        {
            return AddLine(TplFooter, text, null);
        }

        /// <summary>板格（tpl_Block），有 tint 時整塊換底色。</summary>
        public GameObject AddBlock(string title, string body, Color? tint = null)
        {
            var go = Spawn(TplBlock);
            if (go == null) return null;

            SetText(go, "t_BlockTitle", title);
            // An empty title or body hides its node so the block collapses around the remaining
            // text.
            SetActive(go, "t_BlockTitle", !string.IsNullOrEmpty(title));
            SetText(go, "t_BlockBody", body);
            SetActive(go, "t_BlockBody", !string.IsNullOrEmpty(body));
            // Without a tint, the block keeps the colors from its template.
            if (tint != null) SetTint(go, tint.Value);
            return go;
        }

        private Text AddLine(string template, string text, Color? color)
        {
            var go = Spawn(template);
            var txt = go != null ? go.GetComponent<Text>() : null;
            if (txt == null) return null;

            // Null text becomes empty, so a reused template never shows its placeholder text.
            txt.text = text ?? string.Empty;
            if (color != null) txt.color = color.Value;
            return txt;
        }

        // ---------------------------------------------------------------------
        // 工具
        // ---------------------------------------------------------------------

        /// <summary>板格內的子節點（深搜）。</summary>
        public static Transform Find(GameObject root, string node)
        {
            // FindDeep searches only descendants, so the root's own name never matches.
            if (root == null) return null;
            return FindDeep(root.transform, node);
        }

        public static Text FindText(GameObject root, string node)
        {
            return Find(root, node)?.GetComponent<Text>();
        }

        public static void SetText(GameObject root, string node, string value, Color? color = null)
        {
            var txt = FindText(root, node);
            if (txt == null) return;
            txt.text = value ?? string.Empty;
            if (color != null) txt.color = color.Value;
        }

        public static void SetActive(GameObject root, string node, bool on)
        {
            var n = Find(root, node);
            if (n != null && n.gameObject.activeSelf != on) n.gameObject.SetActive(on);
        }

        /// <summary>設定板格底色，內框填色一併乘上底色。</summary>
        public static void SetTint(GameObject root, Color tint)
        {
            var image = root != null ? root.GetComponent<Image>() : null;
            if (image != null) image.color = tint;

            var frame = root != null ? root.transform.Find(FrameFillNode) : null;
            var fill = frame != null ? frame.GetComponent<Image>() : null;
            // Color multiplication is per channel, so a white tint leaves FrameFillColor
            // unchanged.
            if (fill != null) fill.color = FrameFillColor * tint;
        }

        /// <summary>綁定點擊；<paramref name="node"/> 為 null 時綁在 root 本身。
        /// raycastTarget 跟著有沒有 onClick 切換。</summary>
        public static void SetClick(GameObject root, string node, Action onClick)
        {
            var target = node != null ? Find(root, node) : (root != null ? root.transform : null);
            if (target == null) return;

            var graphic = target.GetComponent<Graphic>();
            // With no callback, raycasts are turned off so the node stops catching clicks; any
            // click component already on it keeps its old callback.
            if (graphic != null) graphic.raycastTarget = onClick != null;
            if (onClick == null) return;

            var click = target.gameObject.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = SoundType.ButtonClick;
            click.OnClickCall = onClick;
        }

        /// <summary>把文字縮到一行放得下：從最大字級逐步縮小到寬度內或最小字級。</summary>
        public static void FitOneLine(Text text)
        {
            if (text == null) return;
            var max = text.resizeTextMaxSize;
            // A min size above max is lowered to max, so the loop below never runs.
            var min = Mathf.Min(text.resizeTextMinSize, max);

            // Best fit is turned off so the fontSize set here takes effect, and overflow is on so
            // preferredWidth measures a single line.
            text.resizeTextForBestFit = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.fontSize = max;

            var width = text.rectTransform.rect.width;
            while (text.fontSize > min && text.preferredWidth > width) text.fontSize--;
        }

        /// <summary>一組文字各自縮成一行後，統一成其中最小的字級。</summary>
        public static void FitOneLineSameSize(IReadOnlyList<Text> texts)
        {
            var size = int.MaxValue;
            foreach (var text in texts) {
                if (text == null) continue;
                FitOneLine(text);
                size = Mathf.Min(size, text.fontSize);
            }
            // An empty list, or one holding only nulls, changes nothing.
            if (size == int.MaxValue) return;
            foreach (var text in texts) if (text != null) text.fontSize = size;
        }

        /// <summary>條紋無限循環向右移動一個貼圖寬度。</summary>
        public static Tween FlowStripe(Image stripe)
        {
            if (stripe == null || stripe.sprite == null || stripe.pixelsPerUnit <= 0f) return null;
            // For example, a 128-pixel-wide sprite with pixelsPerUnit 1 gives width 128 and a loop
            // of 128 / 40 = 3.2 seconds.
            var width = stripe.sprite.rect.width / stripe.pixelsPerUnit;

            var rect = (RectTransform)stripe.transform;
            // Kills any running tween first, so calling this again does not stack moves.
            rect.DOKill();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // The stripe is stretched one sprite width past the left edge, so moving it right by
            // one width never shows a gap and each restart lines up with the repeating pattern.
            rect.offsetMin = new Vector2(-width, 0f);
            rect.offsetMax = Vector2.zero;

            var start = rect.anchoredPosition.x;
            return rect.DOAnchorPosX(start + width, width / StripeFlowSpeed)
                .SetEase(Ease.Linear).SetLoops(-1, LoopType.Restart)
                .SetLink(stripe.gameObject, LinkBehaviour.PauseOnDisablePlayOnEnable);
        }

        private static Transform FindDeep(Transform parent, string name)
        {
            // Checks each child before its descendants, so a matching direct child wins over a
            // deeper node with the same name.
            for (int i = 0; i < parent.childCount; i++) {
                var child = parent.GetChild(i);
                if (child.name == name) return child;
                var found = FindDeep(child, name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
