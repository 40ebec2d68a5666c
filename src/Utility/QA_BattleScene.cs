/*
 * Builds, entirely in code, a QA panel that lets a tester choose which scene's battle background
 * replaces the level's own, by writing GameBackgroundEvent.OverrideSceneID. Initialize builds the
 * panel, a header with a close button and a scrolling list, then hides it. ShowCanvas activates
 * the object and fills the list again. Clicking a row stores that row's scene ID, fires
 * actionChanged and rebuilds the list so the highlight moves. The close button hides the panel and
 * fires actionClose. An override ID of 0 means no override, and CurrentLabel turns the stored ID
 * into display text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// 測試「戰鬥場景」：覆寫戰鬥背景圖（<see cref="GameBackgroundEvent.OverrideSceneID"/>）。
    /// 面板於執行期建構。
    /// </summary>
    public class QA_BattleScene : MonoBehaviour
    {
        /// <summary>
        /// The panel is centred at this size. Each row gets this fixed preferred height, and the
        /// list's vertical layout honours it.
        /// </summary>
        private const float PANEL_WIDTH = 900f;
        private const float PANEL_HEIGHT = 1400f;
        private const float ROW_HEIGHT = 110f;

        /// <summary>
        /// Normal rows use a near-transparent white. The row that matches the current override uses
        /// a translucent blue.
        /// </summary>
        private static readonly Color ROW_COLOR = new Color(1f, 1f, 1f, 0.05f);
        private static readonly Color ROW_SELECTED_COLOR = new Color(0.35f, 0.6f, 1f, 0.45f);

        public Action actionClose;

        /// <summary>覆寫場景被更動時呼叫。</summary>
        public Action actionChanged;

        private GameObject _buttonTemplate;
        private Font _font;
        private CanvasGroup _canvasGroup;
        /// <summary>
        /// This is the Content transform under the scroll view, and RebuildRows replaces its
        /// children. ShowCanvas therefore needs Initialize to have run first.
        /// </summary>
        private Transform _listContent;
        /// <summary>
        /// Makes repeated Initialize calls return early instead of building a second panel.
        /// </summary>
        private bool _built;

        /// <summary>
        /// Must run before ShowCanvas. closeTemplate is optional; when it is null, a red square
        /// with a cross is built instead.
        /// </summary>
        public void Initialize(GameObject buttonTemplate, GameObject closeTemplate = null)
        {
            if (_built)
            {
                return;
            }

            _built = true;
            _buttonTemplate = buttonTemplate;
            // The font is resolved before any Text is created, because ApplyText reads _font.
            _font = ResolveFont(buttonTemplate);
            _canvasGroup = EnsureCanvasGroup();

            var panel = BuildPanel();
            BuildHeader(panel, closeTemplate);
            _listContent = BuildScroll(panel.transform);

            // The panel starts hidden in two ways: the GameObject is deactivated and the
            // CanvasGroup is zeroed.
            HideCanvas();
        }

        public void ShowCanvas()
        {
            // The object is activated first. Rows are rebuilt on every show, so the highlight
            // reflects an override that was changed elsewhere.
            gameObject.SetActive(true);
            SetVisible(true);
            RebuildRows();
        }

        public void HideCanvas()
        {
            gameObject.SetActive(false);
            SetVisible(false);
        }

        /// <summary>
        /// Static, so it works without an instance. An ID of 0 gives the level-default text, and an
        /// ID found in SceneTable gives its BACKGROUND_ID. An unknown ID falls back to the number
        /// itself, for example 9999 becomes "9999".
        /// </summary>
        public static string CurrentLabel()
        {
            var overrideID = GameBackgroundEvent.OverrideSceneID;
            if (overrideID == 0)
            {
                return "依關卡";
            }

            var scene = SceneTable.Inst.FindDataByID(overrideID);
            return scene != null ? scene.BACKGROUND_ID : overrideID.ToString();
        }

        #region UI 建構

        private GameObject BuildPanel()
        {
            var panel = NewUINode("Panel", transform);
            var rect = (RectTransform)panel.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(PANEL_WIDTH, PANEL_HEIGHT);

            var image = panel.AddComponent<Image>();
            image.color = new Color(0.09f, 0.08f, 0.16f, 0.95f);
            return panel;
        }

        private void BuildHeader(GameObject panel, GameObject closeTemplate)
        {
            var title = NewUINode("txt_Title", panel.transform);
            var titleRect = (RectTransform)title.transform;
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            // These offsets inset the title 24 from the left and 120 from the right, leaving room
            // for the close button. They also place it in a 90-high band starting 10 below the top
            // edge.
            titleRect.offsetMin = new Vector2(24f, -100f);
            titleRect.offsetMax = new Vector2(-120f, -10f);
            ApplyText(title.AddComponent<Text>(), "戰鬥場景（BACKGROUND_ID）", 40, TextAnchor.MiddleLeft);

            BuildCloseButton(panel, closeTemplate);
        }

        private void BuildCloseButton(GameObject panel, GameObject closeTemplate)
        {
            GameObject close;
            if (closeTemplate != null)
            {
                // The template is cloned only for its look. Its Button is destroyed, which leaves
                // the ClickEvent set below to carry the click.
                close = Instantiate(closeTemplate, panel.transform);
                close.SetActive(true);
                var existing = close.GetComponent<Button>();
                if (existing != null)
                {
                    Destroy(existing);
                }
            }
            else
            {
                close = NewUINode("Button_Close", panel.transform);
                ((RectTransform)close.transform).sizeDelta = new Vector2(100f, 100f);
                close.AddComponent<Image>().color = new Color(0.72f, 0.18f, 0.18f, 0.92f);
                var cross = NewUINode("Text", close.transform);
                StretchFull((RectTransform)cross.transform);
                var crossText = cross.AddComponent<Text>();
                ApplyText(crossText, "✕", 48, TextAnchor.MiddleCenter);
                crossText.raycastTarget = false;
            }

            // Both branches share this placement: anchored and pivoted at the panel's top-right
            // corner, moved 8 left and 4 down, and scaled to 70%.
            close.name = "Button_Close";
            var rect = (RectTransform)close.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-8f, -4f);
            rect.localScale = Vector3.one * 0.7f;
            // Reuses a ClickEvent the template already has, or adds one. In either case its
            // callback is set to OnClickBack.
            var click = close.GetComponent<ClickEvent>();
            if (click == null)
            {
                click = close.AddComponent<ClickEvent>();
            }

            click.OnClickCall = OnClickBack;
        }

        /// <summary>
        /// Builds the hierarchy Scroll &gt; Viewport &gt; Content for a ScrollRect and returns
        /// Content, which is where the rows are parented.
        /// </summary>
        private Transform BuildScroll(Transform parent)
        {
            var scrollGo = NewUINode("Scroll", parent);
            var scrollRect = (RectTransform)scrollGo.transform;
            StretchFull(scrollRect);
            scrollRect.offsetMin = new Vector2(16f, 16f);
            // Leaves a 16 margin on the left, right and bottom, and 116 at the top so the list
            // clears the header band.
            scrollRect.offsetMax = new Vector2(-16f, -116f);

            var bg = scrollGo.AddComponent<Image>();
            // An almost invisible image still gives the scroll area a graphic for raycasts, so
            // drags over the gaps between rows reach the ScrollRect.
            bg.color = new Color(0f, 0f, 0f, 0.004f);
            var scroll = scrollGo.AddComponent<ScrollRect>();

            var viewportGo = NewUINode("Viewport", scrollGo.transform);
            var viewportRect = (RectTransform)viewportGo.transform;
            StretchFull(viewportRect);
            // RectMask2D clips rows that scroll outside the viewport.
            viewportGo.AddComponent<RectMask2D>();

            var contentGo = NewUINode("Content", viewportGo.transform);
            var contentRect = (RectTransform)contentGo.transform;
            // Content is anchored to the top and stretched horizontally. Its height comes from the
            // ContentSizeFitter, which adds the rows' preferred heights, the spacing and the
            // padding. For example, 3 rows give 110*3 + 2*10 + 4 + 4 = 358.
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.offsetMin = Vector2.zero;
            contentRect.offsetMax = Vector2.zero;
            var layout = contentGo.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 10f;
            layout.padding = new RectOffset(4, 4, 4, 4);
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            contentGo.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll.viewport = viewportRect;
            scroll.content = contentRect;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops scrolling past the first and last rows.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;
            return contentGo.transform;
        }

        private void RebuildRows()
        {
            // Every existing row is destroyed before the full list is added again.
            for (var i = _listContent.childCount - 1; i >= 0; i--)
            {
                Destroy(_listContent.GetChild(i).gameObject);
            }

            var current = GameBackgroundEvent.OverrideSceneID;
            // The first row always selects 0, meaning no override, and it is marked when no
            // override is stored.
            BuildRow("不覆寫（依關卡）", 0, current == 0);

            // 依 BACKGROUND_ID 去重：共用同一張戰圖的場景只列一次。
            var seen = new HashSet<string>();
            foreach (var scene in SceneTable.Inst.GetAllScenes())
            {
                // Scenes with an empty BACKGROUND_ID are skipped. HashSet.Add returns false for a
                // repeat, so each background gets one row, using the first scene in table order.
                // If the stored override is a later scene that shares that background, no row is
                // highlighted.
                if (string.IsNullOrEmpty(scene.BACKGROUND_ID) || !seen.Add(scene.BACKGROUND_ID))
                {
                    continue;
                }

                BuildRow($"{scene.BACKGROUND_ID}\u3000（SceneID {scene.SCENE_ID}）", scene.SCENE_ID,
                    scene.SCENE_ID == current);
            }
        }

        private void BuildRow(string label, int sceneID, bool selected)
        {
            // Each row consists of a tinted image with a fixed preferred height, a text child
            // inset 24 from the left, and a ClickEvent bound to the row's scene ID.
            var row = NewUINode($"Row_{sceneID}", _listContent);
            var image = row.AddComponent<Image>();
            image.color = selected ? ROW_SELECTED_COLOR : ROW_COLOR;
            var layoutElement = row.AddComponent<LayoutElement>();
            layoutElement.preferredHeight = ROW_HEIGHT;

            var textGo = NewUINode("Text", row.transform);
            var rect = (RectTransform)textGo.transform;
            StretchFull(rect);
            rect.offsetMin = new Vector2(24f, 0f);
            var text = textGo.AddComponent<Text>();
            ApplyText(text, selected ? "● " + label : label, 32, TextAnchor.MiddleLeft);
            // The text ignores raycasts, so clicks fall through to the row's Image and reach its
            // ClickEvent.
            text.raycastTarget = false;

            var click = row.AddComponent<ClickEvent>();
            // The lambda captures the sceneID parameter, so each row keeps its own value.
            click.OnClickCall = () => OnClickScene(sceneID);
        }

        private void OnClickScene(int sceneID)
        {
            // Writes the static override directly, notifies the owner, then redraws so the ●
            // marker and tint move to the clicked row.
            GameBackgroundEvent.OverrideSceneID = sceneID;
            actionChanged?.Invoke();
            RebuildRows();
        }

        private void OnClickBack()
        {
            HideCanvas();
            actionClose?.Invoke();
        }

        private void ApplyText(Text text, string content, int fontSize, TextAnchor anchor)
        {
            text.text = content;
            text.font = _font;
            text.fontSize = fontSize;
            text.alignment = anchor;
            text.color = Color.white;
            // Overflow in both directions means long labels are neither wrapped nor cut off by the
            // text rect.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
        }

        // 優先沿用模板上 Text 的字型，找不到時回退為內建 LegacyRuntime.ttf。
        private static Font ResolveFont(GameObject template)
        {
            if (template != null)
            {
                var templateText = template.GetComponentInChildren<Text>(true);
                if (templateText != null && templateText.font != null)
                {
                    return templateText.font;
                }
            }

            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        private static GameObject NewUINode(string nodeName, Transform parent)
        {
            // The RectTransform is added when the object is created. SetParent with
            // worldPositionStays set to false keeps local values, so the anchors and offsets set
            // afterwards are relative to the parent.
            var node = new GameObject(nodeName, typeof(RectTransform));
            node.transform.SetParent(parent, false);
            return node;
        }

        private static void StretchFull(RectTransform rect)
        {
            if (rect == null)
            {
                return;
            }

            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private void SetVisible(bool visible)
        {
            // Creates the CanvasGroup on demand, so showing or hiding also works if Initialize has
            // not run.
            if (_canvasGroup == null)
            {
                _canvasGroup = EnsureCanvasGroup();
            }

            // Alpha, raycast blocking and interactability change together, so a hidden panel
            // neither shows nor takes input.
            _canvasGroup.alpha = visible ? 1f : 0f;
            _canvasGroup.blocksRaycasts = visible;
            _canvasGroup.interactable = visible;
        }

        private CanvasGroup EnsureCanvasGroup()
        {
            var group = GetComponent<CanvasGroup>();
            if (group == null)
            {
                group = gameObject.AddComponent<CanvasGroup>();
            }

            return group;
        }

        #endregion
    }
}
