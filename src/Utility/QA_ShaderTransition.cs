/*
 * Provides a development page with one button per transition shader; each button plays that effect
 * over the page and then reveals the page again. Initialize builds, in order, a dark background,
 * the buttons, and a full-screen mask placed last so it draws on top, then hides the page.
 * Clicking an effect finds its shader by name and builds a new Material from it. That material
 * goes to UITransitionEffect together with the entry's progress property and invert flag. The
 * buttons are hidden, the mask is reset to covered and played, and the completion callback brings
 * the buttons back. Showing and hiding the page both clear the mask.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.UI;

namespace Utility
{
    // 轉場 shader 效果總覽（開發期 QA 頁）：每個按鈕播一種 shader 效果，蓋住這頁再露出來。
    // 點任一按鈕播放；「返回」或右上「X」關閉本頁。
    public class QA_ShaderTransition : MonoBehaviour
    {
        /// <summary>
        /// Immutable description of one effect. Only ShaderName, ProgressProperty and Invert affect
        /// playback; Label becomes the button text and part of the node name.
        /// </summary>
        readonly struct EffectEntry
        {
            public readonly string Label;          // 按鈕文字
            public readonly string MaterialPath;   // 材質路徑（紀錄用，shader 由 Shader.Find 依名稱載入）
            public readonly string ShaderName;     // TALDEVAN/UI/…
            /// <summary>
            /// Name of the shader float that UITransitionEffect drives, passed to Configure.
            /// </summary>
            public readonly string ProgressProperty;
            /// <summary>
            /// Passed to Configure. Only the Fill entry sets it to true.
            /// </summary>
            public readonly bool Invert;

            public EffectEntry(string label, string materialPath, string shaderName, string progressProperty, bool invert = false)
            {
                Label = label;
                MaterialPath = materialPath;
                ShaderName = shaderName;
                ProgressProperty = progressProperty;
                Invert = invert;
            }
        }

        /// <summary>
        /// The 17 entries fix the grid size: ceil(17/4)=5 rows, giving 4*220+3*26=958 wide and
        /// 5*100+4*24=596 tall.
        /// </summary>
        static readonly EffectEntry[] Effects =
        {
            new EffectEntry("推門", "Assets/Project/Shader/UI/DoorOpen/UIDoorOpen.mat", "TALDEVAN/UI/DoorOpen", "_Progress"),
            new EffectEntry("鐵捲門", "Assets/Project/Shader/UI/Shutter/UIShutter.mat", "TALDEVAN/UI/Shutter", "_Progress"),
            new EffectEntry("漫畫分格", "Assets/Project/Shader/UI/ComicPanels/UIComicPanels.mat", "TALDEVAN/UI/ComicPanels", "_Progress"),
            new EffectEntry("櫻花掃過", "Assets/Project/Shader/UI/SakuraSweep/UISakuraSweep.mat", "TALDEVAN/UI/SakuraSweep", "_Progress"),
            new EffectEntry("溶解", "Assets/Project/Shader/UI/Dissolve/UIDissolve.mat", "TALDEVAN/UI/Dissolve", "_DissolveAmount"),
            new EffectEntry("燒融", "Assets/Project/Shader/UI/Burn/UIBurnUp.mat", "TALDEVAN/UI/BurnUp", "_BurnAmount"),
            new EffectEntry("方塊崩解", "Assets/Project/Shader/UI/Pixelate/UIPixelate.mat", "TALDEVAN/UI/Pixelate", "_Disintegrate"),
            new EffectEntry("填滿", "Assets/Project/Shader/UI/Fill/UIFill.mat", "TALDEVAN/UI/Fill", "_Fill", invert: true),
            new EffectEntry("碎裂玻璃", "Assets/Project/Shader/UI/Shatter/UIShatter.mat", "TALDEVAN/UI/Shatter", "_Progress"),
            new EffectEntry("六角蜂巢", "Assets/Project/Shader/UI/HexCells/UIHexCells.mat", "TALDEVAN/UI/HexCells", "_Progress"),
            new EffectEntry("能量衝擊波", "Assets/Project/Shader/UI/Shockwave/UIShockwave.mat", "TALDEVAN/UI/Shockwave", "_Progress"),
            new EffectEntry("星芒綻放", "Assets/Project/Shader/UI/StarIris/UIStarIris.mat", "TALDEVAN/UI/StarIris", "_Progress"),
            new EffectEntry("墨水擴散", "Assets/Project/Shader/UI/InkBleed/UIInkBleed.mat", "TALDEVAN/UI/InkBleed", "_Progress"),
            new EffectEntry("光速跳躍", "Assets/Project/Shader/UI/WarpStreaks/UIWarpStreaks.mat", "TALDEVAN/UI/WarpStreaks", "_Progress"),
            new EffectEntry("冰霜結晶", "Assets/Project/Shader/UI/FrostCrystal/UIFrostCrystal.mat", "TALDEVAN/UI/FrostCrystal", "_Progress"),
            new EffectEntry("雷弧撕裂", "Assets/Project/Shader/UI/LightningSplit/UILightningSplit.mat", "TALDEVAN/UI/LightningSplit", "_Progress"),
            new EffectEntry("書頁翻頁", "Assets/Project/Shader/UI/PageCurl/UIPageCurl.mat", "TALDEVAN/UI/PageCurl", "_Progress"),
        };

        const string ShaderRoot = "Assets/Project/Shader/UI";

        public System.Action actionClose;

        CanvasGroup _canvasGroup;
        /// <summary>
        /// Holds every button, including Back and the close button, so a single SetActive hides
        /// them all while an effect plays.
        /// </summary>
        GameObject _buttonRoot;
        /// <summary>
        /// Null until BuildMask runs, and PlayEffect does nothing while it is null.
        /// </summary>
        UITransitionEffect _mask;
        bool _built;

        // closeTemplate：右上關閉圓鈕的範本；未帶入時改由程式產生。
        public void Initialize(GameObject buttonTemplate, GameObject closeTemplate = null)
        {
            // The mask is built after the buttons so that it is the last sibling and draws over
            // them. The _built guard prevents a second set of nodes.
            if (_built) { return; }
            _built = true;
            _canvasGroup = EnsureCanvasGroup();
            BuildBackground();
            BuildButtons(buttonTemplate, closeTemplate);
            BuildMask();
            HideCanvas();
        }

        public void ShowCanvas()
        {
            gameObject.SetActive(true);
            SetVisible(true);
            // Buttons are reactivated and the mask is hidden on every show, so the page always
            // opens with buttons and no cover, whatever state the last effect left.
            if (_buttonRoot != null) { _buttonRoot.SetActive(true); }
            if (_mask != null) { _mask.HideMask(); }
        }

        public void HideCanvas()
        {
            gameObject.SetActive(false);
            // The mask is cleared on hide as well, so no covered state carries over to the next
            // show.
            if (_mask != null) { _mask.HideMask(); }
            SetVisible(false);
        }

        // 半透明深色底，把底下主選單蓋住。
        void BuildBackground()
        {
            GameObject node = NewUINode("Background", transform);
            StretchFull(node.transform as RectTransform);
            // This full-stretch Image is also a raycast target, so clicks do not reach the UI
            // beneath it.
            node.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.75f);
        }

        void BuildButtons(GameObject buttonTemplate, GameObject closeTemplate)
        {
            _buttonRoot = NewUINode("ButtonRoot", transform);
            StretchFull(_buttonRoot.transform as RectTransform);

            // 效果按鈕：4 欄格線置中排
            GameObject grid = NewUINode("Grid", _buttonRoot.transform);
            RectTransform gridRect = grid.transform as RectTransform;
            // The grid is anchored and pivoted at the centre with zero offset, so the cell block
            // stays centred on the screen.
            gridRect.anchorMin = gridRect.anchorMax = new Vector2(0.5f, 0.5f);
            gridRect.pivot = new Vector2(0.5f, 0.5f);
            gridRect.anchoredPosition = Vector2.zero;
            const int columns = 4;
            Vector2 cell = new Vector2(220f, 100f);
            Vector2 gap = new Vector2(26f, 24f);
            int rows = Mathf.CeilToInt(Effects.Length / (float)columns);
            gridRect.sizeDelta = new Vector2(columns * cell.x + (columns - 1) * gap.x, rows * cell.y + (rows - 1) * gap.y);
            GridLayoutGroup column = grid.AddComponent<GridLayoutGroup>();
            column.cellSize = cell;
            column.spacing = gap;
            column.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            column.constraintCount = columns;
            column.childAlignment = TextAnchor.MiddleCenter;

            for (int i = 0; i < Effects.Length; i++)
            {
                EffectEntry entry = Effects[i];
                // entry is a new local on each iteration, so every lambda captures its own effect
                // and not the final one.
                CreateButton(grid.transform, buttonTemplate, entry.Label, () => PlayEffect(entry));
            }

            // 「返回」按鈕掛在畫面下方置中
            GameObject backHolder = NewUINode("BackHolder", _buttonRoot.transform);
            RectTransform backRect = backHolder.transform as RectTransform;
            // Anchored at the bottom centre and lifted 120 units, so Back stays below the grid at
            // any screen height.
            backRect.anchorMin = backRect.anchorMax = new Vector2(0.5f, 0f);
            backRect.pivot = new Vector2(0.5f, 0f);
            backRect.anchoredPosition = new Vector2(0f, 120f);
            backRect.sizeDelta = new Vector2(250f, 110f);
            CreateButton(backHolder.transform, buttonTemplate, "返回", () => OnClickBack());

            // buttonTemplate is passed only so the fallback close glyph can borrow its font.
            BuildCloseButton(closeTemplate, buttonTemplate);
        }

        // 右上關閉圓鈕：有 closeTemplate 時複製它，否則程式產生紅色×圓鈕；
        // 兩者都掛本頁的 ClickEvent，走 OnClickCall 關閉本頁。
        void BuildCloseButton(GameObject closeTemplate, GameObject buttonTemplate)
        {
            // Both branches pin the button to the top-right corner at offset (-97, -102). A cloned
            // template keeps its own size, while the fallback is 150x150.
            GameObject node;
            if (closeTemplate != null)
            {
                node = Instantiate(closeTemplate, _buttonRoot.transform);
                node.name = "Button_Close";
                node.SetActive(true);
                RectTransform rect = node.transform as RectTransform;
                if (rect != null)
                {
                    rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
                    rect.pivot = new Vector2(1f, 1f);
                    rect.anchoredPosition = new Vector2(-97f, -102f);
                    // Forces a scale of one, so the clone shows at its own size under this root
                    // whatever scale the template had.
                    rect.localScale = Vector3.one;
                }
                // 範本若帶按鈕元件，拆掉，只留 ClickEvent.OnClickCall 觸發，避免兩路並行。
                Button cannedButton = node.GetComponent<Button>();
                if (cannedButton != null)
                {
                    Destroy(cannedButton);
                }
            }
            else
            {
                node = NewUINode("Button_Close", _buttonRoot.transform);
                RectTransform rect = node.transform as RectTransform;
                rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(1f, 1f);
                rect.anchoredPosition = new Vector2(-97f, -102f);
                rect.sizeDelta = new Vector2(150f, 150f);
                node.AddComponent<Image>().color = new Color(0.72f, 0.18f, 0.18f, 0.92f);
                GameObject textNode = NewUINode("Text", node.transform);
                StretchFull(textNode.transform as RectTransform);
                Text text = textNode.AddComponent<Text>();
                text.text = "✕";
                // The fallback glyph uses size 52, is centred and ignores raycasts, so clicks land
                // on the red Image behind it.
                text.font = ResolveFont(buttonTemplate);
                text.fontSize = 52;
                text.alignment = TextAnchor.MiddleCenter;
                text.color = Color.white;
                text.raycastTarget = false;
            }
            ClickEvent clickEvent = node.GetComponent<ClickEvent>();
            if (clickEvent == null) { clickEvent = node.AddComponent<ClickEvent>(); }
            // The close button and Back share OnClickBack, so both hide the page and notify the
            // host.
            clickEvent.OnClickCall = () => OnClickBack();
        }

        /// <summary>
        /// Uses the font of the template's first Text, including inactive ones, and otherwise the
        /// built-in LegacyRuntime.ttf.
        /// </summary>
        static Font ResolveFont(GameObject template)
        {
            if (template != null)
            {
                var sample = template.GetComponentInChildren<Text>(true);
                if (sample != null && sample.font != null) { return sample.font; }
            }
            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        // 轉場蓋板：鋪滿本頁並置於最上層（最後一個兄弟）。
        void BuildMask()
        {
            GameObject node = NewUINode("TransitionMask", transform);
            StretchFull(node.transform as RectTransform);
            Image image = node.AddComponent<Image>();
            image.enabled = false; // 只當材質容器
            // The effect sits on the same full-screen node as the disabled Image.
            _mask = node.AddComponent<UITransitionEffect>();
            // Only nodes added to this page after this call could draw above the mask.
            node.transform.SetAsLastSibling();
        }

        /// <summary>
        /// With no mask, or when the shader is not found, this returns before hiding anything, so
        /// the buttons stay usable.
        /// </summary>
        void PlayEffect(EffectEntry entry)
        {
            if (_mask == null) { return; }
            var material = LoadMaterial(entry);
            if (material == null)
            {
                Debug.LogError($"[QA_ShaderTransition] 載不到材質／shader：{entry.Label}（{entry.ShaderName}）");
                return;
            }
            // The order is: configure, hide the buttons, reset to covered, then play. The effect
            // starts fully covering the page, and the buttons return only in the completion
            // callback.
            _mask.Configure(material, entry.ProgressProperty, entry.Invert);
            if (_buttonRoot != null) { _buttonRoot.SetActive(false); } // 播放期間隱藏按鈕列
            _mask.ResetToCovered();
            _mask.Play(() =>
            {
                if (_buttonRoot != null) { _buttonRoot.SetActive(true); }
            });
        }

        Material LoadMaterial(EffectEntry entry)
        {
            // Shader.Find returns null when no shader by that name is available, and this method
            // then returns null.
            Shader shader = Shader.Find(entry.ShaderName);
            if (shader == null) { return null; }
            // A new Material is made on every play, so settings from one effect do not carry into
            // the next.
            return new Material(shader);
        }

        void OnClickBack()
        {
            HideCanvas();
            actionClose?.Invoke();
        }

        // ---- helpers ----
        void CreateButton(Transform parent, GameObject template, string label, System.Action onClick)
        {
            // Template clones lose their Button, so ClickEvent is the only click path. The
            // fallback text uses ResolveFont(null), which always gives the built-in font, and
            // keeps Text's default size.
            GameObject node;
            if (template != null)
            {
                node = Instantiate(template, parent);
                Button oldButton = node.GetComponent<Button>();
                if (oldButton != null) { Destroy(oldButton); }
            }
            else
            {
                node = NewUINode("Button", parent);
                node.AddComponent<Image>().color = new Color(0.2f, 0.2f, 0.25f, 1f);
                GameObject textNode = NewUINode("Text", node.transform);
                StretchFull(textNode.transform as RectTransform);
                Text text = textNode.AddComponent<Text>();
                text.font = ResolveFont(null);
                text.alignment = TextAnchor.MiddleCenter;
                text.color = Color.white;
            }
            node.name = "Button_" + label;
            node.SetActive(true);

            // Searches inactive children too, and only the first Text found receives the label.
            Text label_ = node.GetComponentInChildren<Text>(true);
            if (label_ != null) { label_.text = label; }

            ClickEvent clickEvent = node.GetComponent<ClickEvent>();
            if (clickEvent == null) { clickEvent = node.AddComponent<ClickEvent>(); }
            // Replaces any OnClickCall copied from the template.
            clickEvent.OnClickCall = () => onClick?.Invoke();
        }

        static GameObject NewUINode(string nodeName, Transform parent)
        {
            GameObject node = new GameObject(nodeName, typeof(RectTransform));
            // With false, the node keeps its local position, rotation and scale instead of
            // preserving world values.
            node.transform.SetParent(parent, false);
            return node;
        }

        /// <summary>
        /// Fills the parent with zero offsets. Null is tolerated because callers pass "as
        /// RectTransform" casts.
        /// </summary>
        static void StretchFull(RectTransform rect)
        {
            if (rect == null) { return; }
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Alpha, raycast blocking and interactability switch together. The group is created again
        /// if it was lost.
        /// </summary>
        void SetVisible(bool visible)
        {
            if (_canvasGroup == null) { _canvasGroup = EnsureCanvasGroup(); }
            if (_canvasGroup == null) { return; }
            _canvasGroup.alpha = visible ? 1f : 0f;
            _canvasGroup.blocksRaycasts = visible;
            _canvasGroup.interactable = visible;
        }

        /// <summary>
        /// Reuses an existing CanvasGroup and adds one only when none is present.
        /// </summary>
        CanvasGroup EnsureCanvasGroup()
        {
            CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup == null) { canvasGroup = gameObject.AddComponent<CanvasGroup>(); }
            return canvasGroup;
        }
    }
}
