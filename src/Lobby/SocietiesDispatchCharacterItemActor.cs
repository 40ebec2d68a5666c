/*
 * Shows one character card in the dispatch member list and redraws it each time the scroll list
 * reuses the object for another character. ConfigureCell rewrites every visual state from the data
 * passed in: texts, the card skin for the level tier, the name plate, either the selection frame
 * or a corner badge built at runtime with the whole card dimmed, the dispatched tag and alpha, and
 * the icon. It then rebinds the click handler to the current CharacterID. Icon sprites load
 * asynchronously, so _characterID holds the current binding and the load callback checks it when
 * it returns. Localized tag texts and the list of graphics to dim are looked up on first use and
 * then cached for the cell's lifetime, and callers set SelectedCheck before ConfigureCell because
 * it decides between badge and frame.
 */
using System;
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 派遣成員列表的單一角色卡，實作 ICell。
    /// ScrollRect 會重用同一個 cell 物件顯示不同角色，因此刷新邏輯必須完全讀取當次傳入的
    /// data，避免上一個角色的狀態（已派遣 Tag、選取框）殘留到下一個角色。點擊事件綁在 cell 本體上，
    /// 以當次的 CharacterID 呼叫 onClick。
    /// </summary>
    public class SocietiesDispatchCharacterItemActor : MonoBehaviour, ICell
    {
        // Bg：整張卡片 Image。選中時換底色。
        [SerializeField]
        private Image _imgBg;
        // 頭像：角色頭像圖示。
        [SerializeField]
        private Image _imgIcon;
        // 名稱 label 用的 Text。
        [SerializeField]
        private Text _txtName;
        // 等級 label 用的 Text。
        [SerializeField]
        private Text _txtLevel;
        // 「已選」選取框（含「已選」文字的子物件）。
        [SerializeField]
        private GameObject _selectFrame;
        // 已派遣 Tag：Object（連同子物件一體顯隱）。
        [SerializeField]
        private GameObject _dispatchedTag;
        // 已派遣 Tag 底下的 Text，首次使用時快取，文字由多語系 key 31323 填入。
        private Text _txtDispatchedTag;
        /// <summary>
        /// Set on the first lookup even when no Text is found, so a missing tag is not searched
        /// again on later refreshes.
        /// </summary>
        private bool _dispatchedTagCached;    // 惰性快取旗標（GetComponentInChildren 只取一次）
        private const string LocKeyDispatchedTag = "31323";

        // 選取框底下的 txt_ChallengeSelectedTag，首次使用時快取，自己賦值「已選」文字。
        private Text _txtSelectedTag;
        /// <summary>
        /// Same one-time lookup rule as the dispatched tag: the child named NodeSelectedTag is
        /// searched under _selectFrame only once.
        /// </summary>
        private bool _selectedTagCached;
        private const string NodeSelectedTag = "txt_ChallengeSelectedTag";
        private const string LocKeySelectedTag = "31742";
        private const string SelectedTagFallback = "已選";
        private const string SelectedTagPrefix = "✓ ";     // 勾號 + 文字組合（fallback 與語系文字共用）

        // 底色 Color（白 / 淡金）。
        private static readonly Color BgNormal = Color.white;
        private static readonly Color BgSelected = new Color32(255, 248, 221, 255);  // #FFF8DD

        // 置灰整張卡用的顏色：以 CanvasRenderer.SetColor 套用，不動 Graphic.color。
        private static readonly Color DimColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        /// <summary>
        /// Built once, on the first state change, and includes inactive children; graphics added
        /// under the card afterwards are not in the list.
        /// </summary>
        private Graphic[] _dimTargets;     // 置灰目標快取（排除 img_SelectedCheck，否則它會跟著卡片暗掉）
        /// <summary>
        /// Last dim state written to the renderers; ApplySelectedDim compares against it so colors
        /// are rewritten only when the state actually changes.
        /// </summary>
        private bool _dimmed;              // 目前是否套灰

        // SelectedCheck：頭部「已選」角標的 sprite。有指派時以角標取代 _selectFrame 的「已選」Tag
        // 並將卡片置灰；null 時走 _selectFrame。ConfigureCell 前由呼叫端設好。
        public Sprite SelectedCheck { get; set; }
        private const string NodeSelectedCheck = "img_SelectedCheck";
        private static readonly Vector2 SelectedCheckSize = new Vector2(90f, 81f);
        /// <summary>
        /// Created on demand by EnsureSelectedCheck as a child of this cell and kept across reuse;
        /// it is hidden rather than destroyed when not needed.
        /// </summary>
        private Image _imgSelectedCheck;    // 執行期建立的角標

        // 依等級的卡片皮（三檔）：
        //   LV 1-4 → [0]
        //   LV 5-8 → [1]
        //   LV 9+  → [2]
        [SerializeField]
        private Image _imgInner;
        // 各等級的卡底 sprite：[0]、[1]、[2]（Inspector 指定）。
        [SerializeField]
        private Sprite[] _innerByLevel;
        // 名牌：未選用 _plateNormal，已選用 _plateSelected。
        [SerializeField]
        private Image _imgNamePlate;
        [SerializeField]
        private Sprite _plateNormal;
        [SerializeField]
        private Sprite _plateSelected;
        // 分檔門檻：≤4、5–8、≥9。
        private const int InnerTier1Max = 4;
        private const int InnerTier2Max = 8;

        // 已派遣者以 CanvasGroup.alpha 淡化整張卡。
        [SerializeField]
        private CanvasGroup _canvasGroup;
        /// <summary>
        /// Used only for dispatched characters; every other configure sets alpha back to 1.
        /// </summary>
        private const float LockedAlpha = 0.55f;

        /// <summary>
        /// Character currently bound to this cell, or 0 after a null configure; ApplyIcon's load
        /// callback compares against it to drop sprites for a character the cell no longer shows.
        /// </summary>
        private long _characterID;
        /// <summary>
        /// Becomes true only when ScrollFadeController.ApplyTo reports success, so a failed attempt
        /// is retried on the next Initialize and a successful one is never repeated.
        /// </summary>
        private bool _scrollFadeApplied;

        public void Initialize(LoopScrollRect parentScrollRect)
        {
            if (_scrollFadeApplied || parentScrollRect == null) return;
            _scrollFadeApplied = ScrollFadeController.ApplyTo(parentScrollRect.viewport, this);
        }

        /// <summary>
        /// 將 SocietiesDispatchCharacter 資料填入本 cell。
        /// selected 為 true 表示此角色目前被選中：套上選取底色，並顯示選取框或「已選」角標；
        /// 依 data.Dispatched 切換已派遣 Tag，並以 _canvasGroup.alpha（0.55）淡化。
        /// onClick 接收當次的 CharacterID。
        /// </summary>
        public void ConfigureCell(
            SocietiesDispatchCharacter data,
            bool selected,
            Action<long> onClick)
        {
            // A null entry hides the cell; clearing _characterID makes any icon load still in
            // flight discard its sprite when it returns.
            if (data == null)
            {
                _characterID = 0L;
                gameObject.SetActive(false);
                return;
            }

            gameObject.SetActive(true);
            _characterID = data.CharacterID;

            SetText(_txtName, data.Name);
            // _levelFormat takes the level as argument 0; with the default format, level 7 becomes
            // LV 7.
            SetText(_txtLevel, string.Format(_levelFormat, data.Level));

            // 依等級與選取態套卡片皮與名牌。
            ApplyCardSkin(data.Level, selected);

            // When a badge sprite is assigned, selection is shown by the badge plus dimming
            // instead of the frame.
            bool sc = SelectedCheck != null;
            // 有指派 SelectedCheck 時以角標為標記，選取框隱藏；否則走選取框。
            SetActive(_selectFrame, selected && !sc);
            if (selected && !sc)
            {
                ApplySelectedTagText();
            }

            // Called for unselected cells too: passing false hides an existing badge and restores
            // normal colors on a reused cell that was dimmed for an earlier character.
            ApplySelectedDim(sc && selected);

            SetActive(_dispatchedTag, data.Dispatched);
            if (data.Dispatched)
            {
                ApplyDispatchedTagText();
            }

            // 選取底色。
            if (_imgBg != null)
            {
                _imgBg.color = selected ? BgSelected : BgNormal;
            }

            // 已派遣者整張卡淡化。
            if (_canvasGroup != null)
            {
                // Both branches assign alpha, so a reused cell never keeps the faded value from a
                // dispatched character it showed before.
                _canvasGroup.alpha = data.Dispatched ? LockedAlpha : 1f;
            }

            // Runs after _characterID has been updated, because the load callback checks that
            // field.
            ApplyIcon(data.SkinID, data.CharacterID);

            // 點擊事件綁在 cell 本體（非子物件），讓點到名字/等級等子物件也視為點擊。
            var clickButton = gameObject.GetOrAddComponent<ClickEventWithSound>();
            // The handler component is added only on the first configure; later configures
            // overwrite OnClickCall, so a click reports only the most recent binding.
            clickButton.SoundType = SoundType.ButtonClick;
            // Copied into a local so the closure captures this call's ID instead of reading data
            // later.
            long characterID = data.CharacterID;
            clickButton.OnClickCall = () => onClick?.Invoke(characterID);
        }

        private void ApplyCardSkin(int level, bool selected)
        {
            // 名牌依選取態換 sprite。
            if (_imgNamePlate != null)
            {
                Sprite p = selected ? _plateSelected : _plateNormal;
                // A missing sprite for the current state leaves the plate sprite that is already
                // shown.
                if (p != null) _imgNamePlate.sprite = p;
            }

            // Without skin sprites or a target image, the inner skin is left untouched; the name
            // plate above has still been updated.
            if (_innerByLevel == null || _innerByLevel.Length == 0 || _imgInner == null) return;
            int tier = level <= InnerTier1Max ? 0 : level <= InnerTier2Max ? 1 : 2;
            // Min clamps the tier to the last sprite; with only two sprites, a level 9 card uses
            // index 1.
            _imgInner.sprite = _innerByLevel[Mathf.Min(tier, _innerByLevel.Length - 1)];
        }

        // 置灰整張卡並顯示「已選」角標。以 CanvasRenderer.SetColor 改色，不呼叫 Graphic.color，
        // 以免與 sprite 顏色相乘。
        private void ApplySelectedDim(bool dim)
        {
            // 須先確保角標存在，下方 SetActive 才作用得到。
            if (dim)
            {
                // The badge must exist before CollectDimTargets runs below, so it can be left out
                // of the dim list.
                EnsureSelectedCheck();
            }
            if (_imgSelectedCheck != null)
            {
                // Visibility is set on every call, even when the dim state is unchanged, so the
                // badge always follows the current selection.
                _imgSelectedCheck.gameObject.SetActive(dim);
            }
            if (dim == _dimmed) return;
            _dimmed = dim;
            if (_dimTargets == null) CollectDimTargets();  // 先收集目標（並排除角標），避免角標自身也被套暗
            var c = dim ? DimColor : Color.white;
            for (int i = 0; i < _dimTargets.Length; i++)
            {
                // Null entries are skipped so that children destroyed after the list was collected
                // are ignored.
                if (_dimTargets[i] != null) _dimTargets[i].canvasRenderer.SetColor(c);
            }
        }

        /// <summary>首次使用時建立 img_SelectedCheck 節點，置於卡底圖（無則頭像）中心，
        /// 並移到最後 sibling 疊在最上層，再填入 SelectedCheck sprite。</summary>
        private void EnsureSelectedCheck()
        {
            if (_imgSelectedCheck == null)
            {
                var go = new GameObject(NodeSelectedCheck, typeof(RectTransform), typeof(Image));
                var rt = (RectTransform)go.transform;
                rt.SetParent(transform, false);
                // Centered anchors and pivot keep the badge at the fixed SelectedCheckSize instead
                // of stretching it with the card.
                rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = SelectedCheckSize;
                // 定位：以卡底圖（無則頭像）的中心換算到本物件座標。
                Graphic _art = _imgInner != null ? _imgInner : _imgIcon;
                if (_art != null)
                {
                    var ar = _art.rectTransform;
                    // Maps the art rect's center to world space and back into this cell's local
                    // space, so the badge lines up even when the art is offset or nested; this
                    // runs only when the badge is created.
                    var artPt = ar.TransformPoint(ar.rect.center);
                    var local = transform.InverseTransformPoint(artPt);
                    rt.anchoredPosition = new Vector2(local.x, local.y);
                }
                _imgSelectedCheck = go.GetComponent<Image>();
                // The badge must not take clicks, which are handled on the cell itself.
                _imgSelectedCheck.raycastTarget = false;
                _imgSelectedCheck.preserveAspect = true;
            }
            // 移到最後 sibling，疊在其他子物件之上。
            ((RectTransform)_imgSelectedCheck.transform).SetAsLastSibling();
            // Reassigned on each call so a changed SelectedCheck sprite takes effect on a badge
            // that already exists.
            _imgSelectedCheck.sprite = SelectedCheck;
        }

        /// <summary>填入選取框內「已選」文字：勾號 + 語系 key 31742 的文字（空則用預設文字）。</summary>
        private void ApplySelectedTagText()
        {
            if (!_selectedTagCached)
            {
                // Marked before searching so a missing frame or child node is not searched again.
                _selectedTagCached = true;
                var t = _selectFrame != null ? _selectFrame.transform.Find(NodeSelectedTag) : null;
                _txtSelectedTag = t != null ? t.GetComponent<Text>() : null;
            }
            if (_txtSelectedTag == null) return;
            string s = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst
                .GetLocalizedString(LocKeySelectedTag);
            // When the localized string is empty, the text becomes the check prefix followed by
            // the fallback text.
            SetText(_txtSelectedTag, SelectedTagPrefix + (string.IsNullOrEmpty(s) ? SelectedTagFallback : s));
        }

        /// <summary>已派遣 Tag 的文字：快取 Tag 底下的 Text，填入語系 key 31323 的文字。</summary>
        private void ApplyDispatchedTagText()
        {
            if (!_dispatchedTagCached)
            {
                _dispatchedTagCached = true;
                _txtDispatchedTag = _dispatchedTag != null ? _dispatchedTag.GetComponentInChildren<Text>(true) : null;
            }
            // There is no fallback here: an empty localized string is written as it is, and a
            // missing Text makes this a no-op.
            SetText(_txtDispatchedTag, Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst
                .GetLocalizedString(LocKeyDispatchedTag));
        }

        // 收集須置灰的後代 Graphic（首次置灰時建立），排除角標。
        private void CollectDimTargets()
        {
            // The true argument includes inactive children, so hidden tags and frames are dimmed
            // as well once they are shown.
            var list = new System.Collections.Generic.List<Graphic>(GetComponentsInChildren<Graphic>(true));
            if (_imgSelectedCheck != null)
            {
                list.Remove(_imgSelectedCheck);  // 角標自身排除
            }
            _dimTargets = list.ToArray();
        }

        private void ApplyIcon(int skinID, long characterID)
        {
            if (_imgIcon == null) { return; }

            // No skin means no icon; the Image is disabled rather than left showing a sprite from
            // an earlier character.
            if (skinID <= 0)
            {
                _imgIcon.enabled = false;
                return;
            }

            // cell 會被 ScrollRect 重用；載入完成時必須再次確認綁定角色沒有改變。
            Utility.Singleton.Singleton<Utility.ResourceService>.Inst.GetSkinIconSprite(skinID, sprite =>
            {
                // this == null uses Unity's destroyed-object check, so a callback that arrives
                // after the cell is destroyed does nothing.
                if (this == null || _imgIcon == null || _characterID != characterID) { return; }
                _imgIcon.sprite = sprite;
                // A load that returns no sprite hides the Image instead of drawing an empty box.
                _imgIcon.enabled = sprite != null;
            });
        }

        /// <summary>
        /// 等級字格式字串。
        /// </summary>
        [SerializeField]
        private string _levelFormat = "LV {0}";

        private static void SetText(Text target, string value)
        {
            if (target != null)
            {
                target.text = value;
            }
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }
    }
}
