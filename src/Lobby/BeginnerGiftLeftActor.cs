/*
 * Drives the left tab column of the beginner gift screen: fixed first-recharge and featured tabs,
 * plus one cloned button per character section, each reporting its section index through
 * OnTabSelected. Initialize resolves the nodes, hides the character template and wires the fixed
 * tabs; it must precede SetCharacterTabs, which clones from that template. SwitchTab swaps each
 * tab image between its on and off sprites and shifts the selected one. While enabled, the
 * component also moves itself left whenever ScreenMetrics reports a change, measured from the x
 * position it had when first enabled.
 */
using System;
using System.Collections.Generic;
using Utility;
using Utility.Extensions;
using Utility.Other;
using Utility.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    public class BeginnerGiftLeftActor : MonoBehaviour
    {
        GameObject _btnFirstRecharge, _btnFeatured;
        GameObject _characterButtonTemplate;
        Transform  _characterButtonParent;
        Image      _imgFirstRecharge, _imgFeatured;
        readonly Dictionary<string, GameObject> _rootTransformCache = new Dictionary<string, GameObject>();
        /// <summary>
        /// Each entry keeps the clone to destroy, its tab image, its title object, the section
        /// index it reports and the character id that picks its sprite.
        /// </summary>
        readonly List<(GameObject root, Image img, GameObject titleObj, int sectionIndex, int characterId)> _characterButtons = new List<(GameObject root, Image img, GameObject titleObj, int sectionIndex, int characterId)>();

        public Action<int> OnTabSelected;
        public Action      OnClose;

        // 左側貼邊：以本體的基本 anchoredPosition.x 為基準，依 safeFrame 與畫布尺寸左移；
        // 異形窗時不調整。
        RectTransform _rect;
        CanvasScaler  _canvasScaler;
        bool          _basePositionCached;
        float         _basePositionX;

        void OnEnable()
        {
            // Caching must come first, because ApplyStickLeft does nothing until a base position
            // exists. Applying once here also catches up on changes that happened while the
            // handler was unsubscribed.
            CacheBasePosition();
            ScreenMetrics.OnChanged += ApplyStickLeft;
            ApplyStickLeft();
        }

        void OnDisable()
        {
            // Pairs with the subscription in OnEnable, so repeated enable cycles never stack
            // handlers.
            ScreenMetrics.OnChanged -= ApplyStickLeft;
        }

        public void Initialize()
        {
            InitializeUI();
            InitializeUIClickEvent();
        }

        public void RefreshLocalizedTexts()
        {
            SetupFirstRechargeTitle();
        }

        /// <summary>
        /// 切換 tab 的 img（tab 按鈕本身不移動、不改尺寸，只換貼圖與右移：
        /// 選中時切成 <c>{key}_on</c>，未選中時切成 <c>{key}_off</c>；
        /// 並把選中的 tab 圖右移 <see cref="BeginnerGiftConst.TabSelectedOffsetX"/>）
        /// </summary>
        /// <param name="index">頁面 index（0=首充 1=精選 2=角色 ...）；對應 _characterButtons 的 sectionIndex</param>
        public void SwitchTab(int index)
        {
            var isFirstSelected    = index == BeginnerGiftSectionIndex.FirstRecharge;
            var isFeaturedSelected = index == BeginnerGiftSectionIndex.Featured;

            SetTabSprite(_imgFirstRecharge, BeginnerGiftConst.SpriteKeyFirst, isFirstSelected);
            SetTabSprite(_imgFeatured, BeginnerGiftConst.SpriteKeyFirst, isFeaturedSelected);
            ApplySelectedOffset(_imgFirstRecharge, isFirstSelected);
            ApplySelectedOffset(_imgFeatured, isFeaturedSelected);

            // 角色 tab：每個 character 佔獨立的 sectionIndex，用獨立 sectionIndex 比對選取狀態。
            foreach (var b in _characterButtons)
            {
                var img           = b.img;
                var sectionIndex  = b.sectionIndex;
                var characterId   = b.characterId;
                // With index 3, the button whose sectionIndex is 3 gets its _on sprite and offset
                // 12. Every other character button, and both fixed tabs, get _off and 0.
                var isThisSelected = sectionIndex == index;
                if (img != null)
                {
                    SetTabSprite(img, GetCharacterSpriteKey(characterId), isThisSelected);
                }
                ApplySelectedOffset(img, isThisSelected);
            }
        }

        /// <summary>
        /// 依是否有對應商品顯示或隱藏首充與精選 tab。
        /// </summary>
        public void UpdateTabVisibility(bool hasFirstRecharge, bool hasFeatured)
        {
            _btnFirstRecharge?.SetActive(hasFirstRecharge);
            _btnFeatured?.SetActive(hasFeatured);
        }

        /// <summary>
        /// 依角色 tab 的 section 列表克隆出角色分頁按鈕（複製範本 <c>TabContent/btn_Character</c> 到同一個父層下），
        /// 每個按鈕依角色 id 顯示角色名稱標題與對應描邊色
        /// </summary>
        /// <param name="sections">角色 tab 的 section；null 時只清除既有按鈕</param>
        /// <param name="nameResolver">依角色 id 解析角色名稱</param>
        public void SetCharacterTabs(List<BeginnerGiftCharacterSection> sections, Func<int, string> nameResolver)
        {
            // Earlier clones are destroyed first, so repeated calls replace the character tabs
            // instead of adding more. Unity's Destroy takes effect at the end of the frame, so the
            // old objects stay in the hierarchy until then.
            foreach (var b in _characterButtons)
            {
                Destroy(b.root);
            }
            _characterButtons.Clear();

            if (sections == null)
                return;

            foreach (var section in sections)
            {
                // Clones are parented next to the template and activated explicitly, because
                // InitializeUI deactivated the template and each clone copies that inactive state.
                var root = Instantiate(_characterButtonTemplate, _characterButtonParent);
                root.SetActive(true);
                var img      = root.transform.Find(BeginnerGiftConst.UiNameImgCharacterOnBtn)?.GetComponent<Image>();
                var titleTr  = root.transform.Find(BeginnerGiftConst.UiNameTxtCharacterTitle);
                var title    = titleTr?.GetComponent<Text>();
                var titleObj = titleTr != null ? titleTr.gameObject : null;
                if (title != null && nameResolver != null)
                {
                    title.text = nameResolver(section.CharacterId);
                }

                // An id whose remainder by 1000 has no mapping yields null, so the title keeps its
                // prefab outline color.
                ApplyTitleOutlineColor(title, ResolveCharacterOutlineHex(section.CharacterId));

                // The index is copied into a local when the button is built, so the click handler
                // reports that value even if the section object is changed later.
                var capturedIdx = section.SectionIndex;
                root.GetOrAddComponent<ClickEventWithSound>().OnClickCall = () =>
                {
                    OnTabSelected?.Invoke(capturedIdx);
                };

                _characterButtons.Add((root, img, titleObj, capturedIdx, section.CharacterId));
            }
        }

        /// <summary>快取本體（prefab）的基本 anchoredPosition.x</summary>
        void CacheBasePosition()
        {
            // The base x is read only once per component, so every later shift is computed from
            // the prefab position and never stacks on an earlier shift.
            if (_basePositionCached)
                return;
            _rect = transform as RectTransform;
            if (_rect == null)
                return;
            _basePositionX      = _rect.anchoredPosition.x;
            _basePositionCached = true;
        }

        /// <summary>依 safeFrame 與畫布尺寸把左側本體左移（異形窗時不調整）</summary>
        void ApplyStickLeft()
        {
            if (_rect == null || !_basePositionCached)
                return;
            if (ScreenMetrics.IsAbnormalWindow)
                return;

            // The CanvasScaler is looked up on first use and reused afterwards. If no parent has
            // one it stays null, and that null is passed on to ScreenMetrics.
            if (_canvasScaler == null)
                _canvasScaler = GetComponentInParent<CanvasScaler>();

            ScreenMetrics.GetSafeFrame(_canvasScaler, Vector2.zero, out var safeMin, out var safeMax);
            var canvasSize = ScreenMetrics.GetCanvasSize(_canvasScaler);
            // With safeMin.x 40, safeMax.x -500 and a canvas width of 1920, shift is -500 - 20 +
            // 960 = 440, and x becomes base - 440. A negative result is clamped to 0, so the actor
            // never moves right of its base.
            var shift      = Mathf.Max(0f, safeMax.x - safeMin.x * 0.5f + canvasSize.x * 0.5f);

            var anchoredPos = _rect.anchoredPosition;
            anchoredPos.x           = _basePositionX - shift;
            _rect.anchoredPosition  = anchoredPos;
        }

        void InitializeUI()
        {
            _btnFirstRecharge = Utilities.Select(_rootTransformCache, transform, BeginnerGiftConst.UiNameBtnFirstRecharge);
            _btnFeatured      = Utilities.Select(_rootTransformCache, transform, BeginnerGiftConst.UiNameBtnFeatured);

            _imgFirstRecharge = Utilities.Select(_rootTransformCache, transform, BeginnerGiftConst.UiNameImgFirstRechargeOnBtn).GetComponent<Image>();
            _imgFeatured      = Utilities.Select(_rootTransformCache, transform, BeginnerGiftConst.UiNameImgFeaturedOnBtn).GetComponent<Image>();

			// The template is hidden so only its clones appear, and its parent is kept as the
			// container for those clones.
			_characterButtonTemplate = Utilities.Select(_rootTransformCache, transform, BeginnerGiftConst.UiNameBtnCharacter);
			_characterButtonParent   = _characterButtonTemplate.transform.parent;
			_characterButtonTemplate.SetActive(false);

            SetupFirstRechargeTitle();
        }

        void SetupFirstRechargeTitle()
        {
            // Called from InitializeUI and again from RefreshLocalizedTexts, re-reading the
            // localized title each time. A missing title node skips both the text and the outline
            // color.
            var title = Utilities.Select(_rootTransformCache, transform, BeginnerGiftConst.UiNameTxtFirstRechargeTitle)
                ?.GetComponent<Text>();
            if (title != null)
            {
                title.text = BeginnerGiftConst.TitleTextFirstRecharge;
            }
            ApplyTitleOutlineColor(title, BeginnerGiftConst.OutlineHexFirstRecharge);
        }

        static void ApplyTitleOutlineColor(Text title, string hex)
        {
            // Does nothing for a null title, a null or empty hex, a title without BoxOutline, or a
            // string ColorUtility cannot parse; in each case the current outline color stays in
            // place.
            if (title == null || string.IsNullOrEmpty(hex)) return;
            var outline = title.GetComponent<BoxOutline>();
            if (outline == null) return;
            if (ColorUtility.TryParseHtmlString(hex, out var color))
                outline.effectColor = color;
        }

        static string ResolveCharacterOutlineHex(int characterId)
        {
            // Only the remainder by 1000 matters: 1003 and 2003 both map to OutlineHexColor003,
            // while 1005 has no case and returns null.
            switch (characterId % 1000)
            {
                case 1: return BeginnerGiftConst.OutlineHexColor001;
                case 2: return BeginnerGiftConst.OutlineHexColor002;
                case 3: return BeginnerGiftConst.OutlineHexColor003;
                case 4: return BeginnerGiftConst.OutlineHexColor004;
                case 7: return BeginnerGiftConst.OutlineHexColor007;
                case 9: return BeginnerGiftConst.OutlineHexColor009;
                default: return null;
            }
        }

        void InitializeUIClickEvent()
        {
            _btnFirstRecharge.GetOrAddComponent<ClickEventWithSound>().OnClickCall = () =>
            {
                OnTabSelected?.Invoke(BeginnerGiftSectionIndex.FirstRecharge);
            };

            _btnFeatured.GetOrAddComponent<ClickEventWithSound>().OnClickCall = () =>
            {
                OnTabSelected?.Invoke(BeginnerGiftSectionIndex.Featured);
            };
        }

        /// <summary>載入 tab 的前景圖並設定到指定 image（sprite 名稱為 <c>limited_time_pack_{key}_on</c>/<c>limited_time_pack_{key}_off</c>）</summary>
        void SetTabSprite(Image img, string key, bool isOn)
        {
            if (img == null)
                return;

            var suffix = isOn ? BeginnerGiftConst.SpriteSuffixOn : BeginnerGiftConst.SpriteSuffixOff;
            var spriteName = $"{BeginnerGiftConst.SpritePrefixTab}{key}{suffix}";
            // The callback checks img again because the image may have been destroyed before the
            // load finished. A null sprite leaves the current image unchanged.
            TextureCacheData.Inst.LoadData(spriteName, sprite =>
            {
                if (img == null || sprite == null)
                    return;
                img.sprite = sprite;
            }, true);
        }

        /// <summary>把指定 image 的 RectTransform.anchoredPosition.x 設為右移 <see cref="BeginnerGiftConst.TabSelectedOffsetX"/>（isOn=true）或還原為 0（isOn=false）</summary>
        static void ApplySelectedOffset(Image img, bool isOn)
        {
            if (img == null)
                return;
            img.rectTransform.anchoredPosition = new Vector2(isOn ? BeginnerGiftConst.TabSelectedOffsetX : 0f, 0f);
        }

        /// <summary>依角色 id 推導角色按鈕 sprite 名稱的 key：取 1000 餘數並補零為三位數</summary>
        static string GetCharacterSpriteKey(int characterId)
        {
            // For example, 1007 gives 7, padded to 007, so the tab sprites become
            // limited_time_pack_007_on and limited_time_pack_007_off.
            return (characterId % 1000).ToString("D3");
        }
    }
}
