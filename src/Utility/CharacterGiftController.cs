/*
 * Drives the character unlock gift page. SetData groups store products by the character id parsed
 * from each store row's ITEM_TARGET and sorts each group's purchased, can-buy and locked lists by
 * stage. ShowCharacter then paints one character's page from those groups. It tints the light
 * title boxes and tag from per-character hex tables, loads title sprites and per-character
 * background, button and layer sprites through callbacks, fills the localized texts and the two
 * stage slots, resets child scroll positions and shows the canvas. Initialize must run first,
 * because it caches every node and captures the header's original text.
 */
using System.Collections.Generic;
using Lobby;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 角色解鎖禮包牆更新
    /// </summary>
    public class CharacterGiftController : MonoBehaviour
    {
        /// <summary>
        /// Lookup cache passed to every Utilities.Select call in Initialize.
        /// </summary>
        private readonly Dictionary<string, GameObject>       _rootTransformCache = new Dictionary<string, GameObject>();
        /// <summary>
        /// Groups keyed by full character id. Each SetData call rebuilds them and ShowCharacter
        /// reads them. CharacterGroups exposes the same dictionary read-only.
        /// </summary>
        private readonly Dictionary<int, CharacterGiftGroupData> _characterGroups = new Dictionary<int, CharacterGiftGroupData>();
        public IReadOnlyDictionary<int, CharacterGiftGroupData> CharacterGroups => _characterGroups;

        /// <summary>
        /// Stage numbers for the two slots: stage 1 fills CharacterGiftInfo_1 and stage 2 fills
        /// CharacterGiftInfo_2.
        /// </summary>
        private const int Stage1 = 1;
        private const int Stage2 = 2;
        private const float ScrollVerticalTop = 1f;
        private const float ScrollHorizontalLeft = 0f;

        // 異步載入世代號，切換角色時遞增，讓過期回呼自行放棄
        private int _spriteLoadVersion;

        private CanvasGroup  _canvasGroup;

        // 分離的 title_box sprite 舊語系 fallback（依 stage）
        private Image _imgTitleBox1;
        private Image _imgTitleBox2;
        private Image _imgTitleBox1Light;
        private Image _imgTitleBox2Light;

        // 分離的 fallback background sprite 舊語系 fallback
        private Image _imgPageBg;

        // 角色 image 分層（index 2 為角色層，塞入 img_CharacterIamge 容器內）
        private Image[]       _imgCharacterLayers;
        private Vector2       _characterFrameSize;   // 容器尺寸（角色塞入遮罩，由上往下裁）
        private float         _characterFrameTop;    // 容器頂緣 y（角色置頂用）

        private Image         _imgPromo;
        private Text          _txtCharacterName;

        private Text          _txtHeader;
        private Text          _txtCharacterTag;
        private Text          _txtSub;
        private Text          _txtContent;
        private string        _headerFormat;

        private CharacterGiftInfo _characterGiftInfo1;
        private CharacterGiftInfo _characterGiftInfo2;
        private ScrollRect[]       _scrollRects;

        public void Initialize()
        {
            _canvasGroup = GetComponent<CanvasGroup>();

            _imgTitleBox1      = Utilities.Select(_rootTransformCache, transform, "img_title_box_1").GetComponent<Image>();
            _imgTitleBox2      = Utilities.Select(_rootTransformCache, transform, "img_title_box_2").GetComponent<Image>();
            _imgTitleBox1Light = Utilities.Select(_rootTransformCache, transform, "img_title_box_1_light").GetComponent<Image>();
            _imgTitleBox2Light = Utilities.Select(_rootTransformCache, transform, "img_title_box_2_light").GetComponent<Image>();
            _imgPageBg         = Utilities.Select(_rootTransformCache, transform, "img_PageBg").GetComponent<Image>();

            // One Image per entry of BeginnerGiftConst.CharacterLayerNodes. A node that Select
            // does not resolve leaves a null slot, and ApplyCharacterSprites skips null slots.
            _imgCharacterLayers = new Image[BeginnerGiftConst.CharacterLayerNodes.Length];
            for (int i = 0; i < _imgCharacterLayers.Length; i++)
            {
                _imgCharacterLayers[i] = Utilities
                    .Select(_rootTransformCache, transform, BeginnerGiftConst.CharacterLayerNodes[i])
                    ?.GetComponent<Image>();
            }

            // Index 2 is the character container. FitCharacterToFrame later resizes this same
            // image, so its frame size and top edge are captured once here. Each new character is
            // then fitted against the original frame rather than the last fitted size.
            Image characterContainer = _imgCharacterLayers[2];
            if (characterContainer != null)
            {
                RectTransform cr = characterContainer.rectTransform;
                _characterFrameSize = cr.sizeDelta;
                // Top edge in anchored space. For example, anchored y 100, height 400 and pivot y
                // 0.5 give 100 + 400 × 0.5 = 300.
                _characterFrameTop  = cr.anchoredPosition.y + cr.sizeDelta.y * (1f - cr.pivot.y);
            }

            _imgPromo            = Utilities.Select(_rootTransformCache, transform, "img_Promo").GetComponent<Image>();
            _txtCharacterName    = Utilities.Select(_rootTransformCache, transform, "txt_CharacterName").GetComponent<Text>();

            _txtHeader         = Utilities.Select(_rootTransformCache, transform, "txt_Header").GetComponent<Text>();
            _txtCharacterTag   = Utilities.Select(_rootTransformCache, transform, "txt_CharacterTag").GetComponent<Text>();
            _txtSub            = Utilities.Select(_rootTransformCache, transform, "txt_Sub").GetComponent<Text>();
            _txtContent        = Utilities.Select(_rootTransformCache, transform, "txt_Content").GetComponent<Text>();
            // Captures the label's original text before ApplyCharacterTexts overwrites it. It
            // becomes the fallback header format, so Initialize must run before the first
            // ShowCharacter and must not run again after a header has been written.
            _headerFormat      = _txtHeader.text;

            _characterGiftInfo1 = Utilities.Select(_rootTransformCache, transform, "CharacterGiftInfo_1").GetComponent<CharacterGiftInfo>();
            _characterGiftInfo2 = Utilities.Select(_rootTransformCache, transform, "CharacterGiftInfo_2").GetComponent<CharacterGiftInfo>();

            _characterGiftInfo1?.Initialize();
            _characterGiftInfo2?.Initialize();

            // 子禮包內部 ScrollView 各自 Layout 都會填入不同 ContentSize，
            // 不同角色 ShowCharacter 後捲動位置殘留會讓「第一個子 UI」看起來不一致，
            // 故每次開啟時把所有子 ScrollRect 归零到頂端
            _scrollRects = GetComponentsInChildren<ScrollRect>(true);

            // The page starts hidden, and ShowCharacter reveals it only after painting a
            // character.
            HideCanvas();
        }

        /// <summary>
        /// Visibility is switched through the CanvasGroup alpha, raycast and interactable flags;
        /// the object stays active.
        /// </summary>
        public void ShowCanvas()
        {
            _canvasGroup.alpha          = 1f;
            _canvasGroup.blocksRaycasts = true;
            _canvasGroup.interactable   = true;
        }

        public void HideCanvas()
        {
            _canvasGroup.alpha          = 0f;
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable   = false;
        }

        /// <summary>
        /// When characterId has no group from the last SetData, this returns without changing or
        /// showing anything. Sprites arrive through load callbacks, which may complete after
        /// ShowCanvas has run.
        /// </summary>
        public void ShowCharacter(int characterId)
        {
            if (!_characterGroups.TryGetValue(characterId, out CharacterGiftGroupData group))
                return;

            ApplyTitleColor(characterId);
            ApplyLocalizedTitleBoxSprites();
            ApplyCharacterSprites(characterId);
            ApplyCharacterTexts(characterId);

            // Merges all three status lists so that a slot is filled whatever its stage's purchase
            // status. For example, with stage 1 in PurchasedList and stage 2 in CanBuyList, both
            // slots are still found.
            var allStages = new List<CharacterGiftStageInfo>(
                group.CanBuyList.Count + group.PurchasedList.Count + group.LockedList.Count);
            allStages.AddRange(group.CanBuyList);
            allStages.AddRange(group.PurchasedList);
            allStages.AddRange(group.LockedList);
            allStages.Sort((a, b) => a.Stage.CompareTo(b.Stage));

            ConfigureSlot(_characterGiftInfo1, FindStage(allStages, Stage1));
            ConfigureSlot(_characterGiftInfo2, FindStage(allStages, Stage2));

            // Runs after the slots are filled. It also covers scroll views under inactive
            // children, because Initialize collected them with includeInactive set.
            ResetScrollsToTop();

            ShowCanvas();
        }

        // 水平 ScrollRect 歸左端（0），垂直 ScrollRect 歸頂端（1）
        private void ResetScrollsToTop()
        {
            if (_scrollRects == null)
                return;

            for (int i = 0; i < _scrollRects.Length; i++)
            {
                ScrollRect sr = _scrollRects[i];
                if (sr == null)
                    continue;

                if (sr.vertical)
                    sr.verticalNormalizedPosition = ScrollVerticalTop;
                if (sr.horizontal)
                    sr.horizontalNormalizedPosition = ScrollHorizontalLeft;
            }
        }

        /// <summary>
        /// Rebuilds every group from scratch. A null list leaves no groups, so ShowCharacter
        /// returns early until SetData is called with data. Products with no store row, or whose
        /// ITEM_TARGET does not parse, are skipped.
        /// </summary>
        public void SetData(List<BeginnerGiftProductInfo> products)
        {
            _characterGroups.Clear();

            if (products == null)
                return;

            foreach (var info in products)
            {
                StoreClass store = Singleton<StoreTable>.Inst.FindDataByID(info.StoreID);
                if (store == null)
                    continue;

                // For example, ITEM_TARGET "2-1003" yields stage 2 for character 1003.
                if (!TryParseItemTarget(store.ITEM_TARGET, out int stage, out int characterId))
                    continue;

                if (!_characterGroups.TryGetValue(characterId, out CharacterGiftGroupData group))
                {
                    group = new CharacterGiftGroupData(characterId);
                    _characterGroups[characterId] = group;
                }

                var stageInfo = new CharacterGiftStageInfo(stage, info);

                // BuyStatus 1 goes to PurchasedList and 2 to CanBuyList. Every other value,
                // including 0, goes to LockedList.
                if (info.BuyStatus == 1)
                    group.PurchasedList.Add(stageInfo);
                else if (info.BuyStatus == 2)
                    group.CanBuyList.Add(stageInfo);
                else
                    group.LockedList.Add(stageInfo);
            }

            foreach (var group in _characterGroups.Values)
            {
                group.CanBuyList.Sort((a, b) => a.Stage.CompareTo(b.Stage));
                group.PurchasedList.Sort((a, b) => a.Stage.CompareTo(b.Stage));
                group.LockedList.Sort((a, b) => a.Stage.CompareTo(b.Stage));
            }
        }

        /// <summary>
        /// Only the two light title boxes are tinted. An id with no table entry, or a hex string
        /// Unity cannot parse, leaves the colors as they are, so the previous character's tint
        /// stays.
        /// </summary>
        private void ApplyTitleColor(int characterId)
        {
            string hex = GetCharacterHexColor(characterId);
            if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out Color color))
            {
                if (_imgTitleBox1Light != null)
                    _imgTitleBox1Light.color = color;
                if (_imgTitleBox2Light != null)
                    _imgTitleBox2Light.color = color;
            }

            string tagHex = GetCharacterTagHexColor(characterId);
            if (_txtCharacterTag != null && !string.IsNullOrEmpty(tagHex)
                && ColorUtility.TryParseHtmlString(tagHex, out Color tagColor))
            {
                _txtCharacterTag.color = tagColor;
            }
        }

        // 角色名 / 頭句 / 標籤 / 副標 / 簡介由 CHARACTERS_NAME_ID 與 localize 表驅動
        private void ApplyCharacterTexts(int characterId)
        {
            // A character missing from CharacterTable yields an empty name. That empty name still
            // goes into the name label and into the header format.
            CharacterClass character = Singleton<CharacterTable>.Inst.FindDataByID(characterId);
            string characterName = character == null
                ? string.Empty
                : LocalizationMGR.Inst.GetLocalizedString($"{character.CHARACTERS_NAME_ID}");

            _txtCharacterName.text = characterName;
            string header = LocalizationMGR.Inst.GetLocalizedString("7169");
            // The localized header, or the captured original text when it is empty, is used as a
            // format string whose {0} receives the character name.
            _txtHeader.text = string.Format(string.IsNullOrEmpty(header) ? _headerFormat : header, characterName);

            ApplyLocalizedText(_txtSub, "7170");
            ApplyLocalizedText(_txtCharacterTag, "7171");
            ApplyLocalizedText(_txtContent, "7172");
        }

        // localize 表缺 key 時保留原文案
        private static void ApplyLocalizedText(Text text, string key)
        {
            if (text == null)
                return;

            string value = LocalizationMGR.Inst.GetLocalizedString(key);
            if (!string.IsNullOrEmpty(value))
                text.text = value;
        }

        // title_box sprite（key 依當前語系換 suffix，無 _{suffix} 變體走舊名 fallback）
        private void ApplyLocalizedTitleBoxSprites()
        {
            // All five images use the same current image suffix; the promo image has no light
            // variant.
            string suffix = LocalizationMGR.Inst.CurrentImageSuffix;
            LoadLocalizedTitleSprite(_imgTitleBox1, "limited_time_pack_set_1", suffix, false);
            LoadLocalizedTitleSprite(_imgTitleBox1Light, "limited_time_pack_set_1", suffix, true);
            LoadLocalizedTitleSprite(_imgTitleBox2, "limited_time_pack_set_2", suffix, false);
            LoadLocalizedTitleSprite(_imgTitleBox2Light, "limited_time_pack_set_2", suffix, true);
            LoadLocalizedTitleSprite(_imgPromo, "limited_time_pack_promo", suffix, false);
        }

        private static void LoadLocalizedTitleSprite(Image img, string baseKey, string suffix, bool isLight)
        {
            if (img == null)
                return;

            string lightSuffix = isLight ? "_light" : string.Empty;
            // For a light box the fallback key is baseKey + "_tw" + "_light", for example
            // limited_time_pack_set_1_tw_light.
            string localizedName = baseKey + suffix + lightSuffix;
            string fallbackName = baseKey + "_tw" + lightSuffix;

            // These callbacks do not check _spriteLoadVersion. Their keys depend only on the image
            // suffix, never on the character.
            Singleton<TextureCacheData>.Inst.LoadDataWithFallback(localizedName, fallbackName, sprite =>
            {
                if (sprite != null && img != null)
                    img.sprite = sprite;
            });
        }

        /// <summary>
        /// Only the last three digits of the id pick the color, so 1003 and 2003 share an entry.
        /// Ids not in the table return null, and ApplyTitleColor then skips tinting.
        /// </summary>
        private static string GetCharacterHexColor(int characterId)
        {
            switch (characterId % 1000)
            {
                case 1: return "#F73D1B"; // 艾莉娜
                case 2: return "#CD7F10"; // 湯瑪斯
                case 3: return "#7E60FF"; // 吉由
                case 4: return "#8D8D8D"; // 傑特
                case 7: return "#B62DFC"; // 赫赫
                case 9: return "#2486E2"; // 賽莉亞
                default: return null;
            }
        }

        /// <summary>
        /// Same last-three-digits lookup for the tag text color, returning null for ids without an
        /// entry.
        /// </summary>
        private static string GetCharacterTagHexColor(int characterId)
        {
            switch (characterId % 1000)
            {
                case 1: return "#E891B3"; // 艾莉娜（粉）
                case 2: return "#BCA077"; // 湯瑪斯（棕）
                case 3: return "#B79BD9"; // 吉由（紫）
                case 4: return "#B4CDD9"; // 傑特（灰）
                case 7: return "#969BE1"; // 赫赫（紫）
                case 9: return "#7DBDDC"; // 賽莉亞（藍）
                default: return null;
            }
        }

        private void ApplyCharacterSprites(int characterId)
        {
            // Zero-padded last three digits of the id. For example, 1003 gives "003", producing
            // keys time_pack_003_bg, time_pack_003_bg1 and bt_003_1.
            string suffix = (characterId % 1000).ToString("D3");
            // Captured as a local so each closure compares against this call's number. For
            // example, loads started at version 4 are ignored once a later call has raised the
            // counter to 5.
            int version = ++_spriteLoadVersion;
            var atlasPrefix = "time_pack_" + suffix;

            // bg 分離：單一 bg、bg1（stage1）、bg2（stage2）+ 兩組 bt 購買按鈕 sprite
            string bgKey = "time_pack_" + suffix + "_bg";
            string bg1Key = "time_pack_" + suffix + "_bg1";
            string bg2Key = "time_pack_" + suffix + "_bg2";
            string btn1Key = "bt_" + suffix + "_1";
            string btn2Key = "bt_" + suffix + "_2";

            // A null sprite leaves the previous background in place, so a character without its
            // own background keeps the last one loaded.
            Singleton<TextureCacheData>.Inst.LoadData(bgKey, sprite =>
            {
                if (version != _spriteLoadVersion)
                    return;
                if (sprite != null && _imgPageBg != null)
                    _imgPageBg.sprite = sprite;
            }, true);

            Singleton<TextureCacheData>.Inst.LoadData(bg1Key, sprite =>
            {
                if (version != _spriteLoadVersion)
                    return;
                if (sprite != null)
                    _characterGiftInfo1?.SetBg(sprite);
            }, true);

            Singleton<TextureCacheData>.Inst.LoadData(bg2Key, sprite =>
            {
                if (version != _spriteLoadVersion)
                    return;
                if (sprite != null)
                    _characterGiftInfo2?.SetBg(sprite);
            }, true);

            Singleton<TextureCacheData>.Inst.LoadData(btn1Key, sprite =>
            {
                if (version != _spriteLoadVersion)
                    return;
                if (sprite != null)
                    _characterGiftInfo1?.SetBuyButtonSprite(sprite);
            }, true);

            Singleton<TextureCacheData>.Inst.LoadData(btn2Key, sprite =>
            {
                if (version != _spriteLoadVersion)
                    return;
                if (sprite != null)
                    _characterGiftInfo2?.SetBuyButtonSprite(sprite);
            }, true);

            // Each layer key is atlasPrefix plus BeginnerGiftConst.CharacterLayerSuffixes[i], so
            // that array needs at least as many entries as CharacterLayerNodes.
            for (int i = 0; i < _imgCharacterLayers.Length; i++)
            {
                Image img = _imgCharacterLayers[i];
                if (img == null)
                    continue;
                string resolveName = atlasPrefix + BeginnerGiftConst.CharacterLayerSuffixes[i];
                bool isCharacterLayer = (i == 2);

                Singleton<TextureCacheData>.Inst.LoadData(resolveName, sprite =>
                {
                    if (version != _spriteLoadVersion)
                        return;

                    if (img == null)
                        return;

                    // Only the character layer is hidden when its sprite is missing; other layers
                    // keep whatever sprite they had.
                    if (isCharacterLayer)
                        img.enabled = sprite != null;

                    if (sprite == null)
                        return;

                    img.sprite = sprite;
                    // The fit runs after the sprite is assigned and uses the sprite's own pixel
                    // rect.
                    if (isCharacterLayer)
                        FitCharacterToFrame(img, sprite);
                }, true);
            }
        }

        // 等比縮放角色使「最上緣 = 容器頂緣」；高度超出容器時依 Mask 由上往下裁切
        private void FitCharacterToFrame(Image img, Sprite sprite)
        {
            // Skips fitting when no frame width was captured (container missing or zero width) or
            // when the sprite has no width. This avoids a division by zero.
            if (_characterFrameSize.x <= 0f || sprite.rect.width <= 0f)
                return;

            RectTransform rt = img.rectTransform;
            // Width is pinned to the frame and height scales by the same ratio. For example, a
            // 600×1000 sprite in a 300-wide frame gets ratio 0.5 and height 500.
            float ratio = _characterFrameSize.x / sprite.rect.width;
            float height = sprite.rect.height * ratio;

            rt.sizeDelta = new Vector2(_characterFrameSize.x, height);
            // Keeps the top edge at _characterFrameTop whatever the pivot. For example, with top
            // 300, height 500 and pivot y 0.5, the anchored y is 300 − 250 = 50, and the extra
            // height hangs below the frame.
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, _characterFrameTop - height * (1f - rt.pivot.y));
        }

        /// <summary>
        /// Returns the first entry with the given stage, or null when none matches; ConfigureSlot
        /// turns null into a hidden slot.
        /// </summary>
        private static CharacterGiftStageInfo FindStage(List<CharacterGiftStageInfo> stages, int stage)
        {
            for (int i = 0; i < stages.Count; i++)
            {
                if (stages[i].Stage == stage)
                    return stages[i];
            }
            return null;
        }

        /// <summary>
        /// A missing slot component is ignored. A missing stage deactivates the slot, so only
        /// stages present in the data are shown.
        /// </summary>
        private static void ConfigureSlot(CharacterGiftInfo info, CharacterGiftStageInfo stage)
        {
            if (info == null)
                return;
            if (stage == null)
            {
                info.gameObject.SetActive(false);
                return;
            }
            info.gameObject.SetActive(true);
            info.Setup(stage.ProductInfo);
            // 子禮包的全域 Block：status==1(已購) 才顯示整片遮罩，其餘不顯示
            info.SetBlockActive(stage.ProductInfo != null && stage.ProductInfo.BuyStatus == 1);
        }

        /// <summary>
        /// Reads the first two '-'-separated parts as stage and then character id, ignoring extra
        /// parts. Both outputs stay 0 on empty input. For example, "1-5-x" gives stage 1 and id 5,
        /// while "abc" or "x-5" returns false.
        /// </summary>
        private static bool TryParseItemTarget(string itemTarget, out int stage, out int characterId)
        {
            stage = 0;
            characterId = 0;
            if (string.IsNullOrEmpty(itemTarget))
                return false;

            string[] split = itemTarget.Split('-');
            if (split.Length < 2)
                return false;

            return int.TryParse(split[0], out stage) && int.TryParse(split[1], out characterId);
        }
    }
}
