/*
 * Drives one award cell in the battle-result grid, shown as an item icon, a character portrait or
 * just a count. The owner calls InitializeUI first, then SetData or SetIcon (with optional
 * SetRect, SetIconScale and ArmCountUp), and finally ShowModule or PopIn. Their Refresh chooses
 * which visuals are active and writes the count text. The count can be abbreviated to thousands
 * and, when armed, animated from zero to its final value. Clicks open item info only while the
 * cell is shown and has an item name.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;
using Utility.UI;
using Utility.Extensions;
using System.Collections.Generic;
using Utility.Localization;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Utility;

namespace QUAMEDOR
{
    /// <summary>
    /// ResultAwardModule 的道具格 (獎勵 tab 等)。
    /// </summary>
    [RequireComponent(typeof(CanvasGroup))]
    public class ResultAwardItem : MonoBehaviour, PolyAndCode.UI.ICell
    {
        /// <summary>
        /// PopIn waits this many milliseconds times the cell index, so cell 0 appears at once and
        /// cell 3 after 600 ms.
        /// </summary>
        private const int POP_IN_DELAY_PER_ITEM_MS = 200;
        private const float BOUNCE_SCALE_FACTOR = 1.1f;
        private const float ANIMATE_DURATION = 0.2f;
        /// <summary>
        /// Passed to FullBodyHeadTop.TryGetAlignedY when a character portrait is placed.
        /// </summary>
        private const float CHARACTER_HEAD_MARGIN_ROWS = 7f;
        private const long COUNT_THOUSAND = 1000L;

        /// <summary>
        /// When true, FormatCount turns counts of 1000 or more into a "K" form.
        /// </summary>
        [SerializeField]
        private bool _abbreviateCount;

        /// <summary>
        /// Node cache handed to every Utilities.Select lookup in InitializeUI.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        private CanvasGroup _canvasGroup;
        private Image _imgItemAward;
        private Text _txtAwardCount;
        private GameObject _characterIcon;
        private Image _imgCharacter;
        private RectTransform _imgCharacterRect;
        private RectTransform _characterFrameRect;
        private RectTransform _selfRect;
        private Sprite _spriteCharacter;
        private Sprite _spriteAward;
        /// <summary>
        /// Display string including its "x" prefix; empty when there is no count to show.
        /// </summary>
        private string _awardCount;
        private string _itemName;
        private RectTransform _rect;
        /// <summary>
        /// Mirrors the state last set through TargetCanvasEnabled; OnClickItem ignores clicks while
        /// this is false.
        /// </summary>
        private bool _isShow;

        /// <summary>
        /// Unformatted count used as the count-up target; null means the count is not animated.
        /// </summary>
        private string _awardCountRaw;
        /// <summary>
        /// Absolute Time.time at which the count-up should start; -1 means not armed, and
        /// StartCountUp puts it back to -1 once used.
        /// </summary>
        private float _countUpStartTime = -1f;
        private float _countUpDuration;
        private Tween _countUpTween;

        /// <summary>
        /// Staggered entrance: after the delay the cell is shown, grows to 1.1x over 0.2 s, and
        /// returns to 1x in the completion callback. The wait is cancelled if the GameObject is
        /// destroyed, and both tweens are linked to it so they end with it.
        /// </summary>
        public async UniTaskVoid PopIn(int i)
        {
            await UniTask.Delay(POP_IN_DELAY_PER_ITEM_MS * i,
                cancellationToken: this.GetCancellationTokenOnDestroy());
            ShowModule();
            _selfRect.DOScale(Vector3.one * BOUNCE_SCALE_FACTOR, ANIMATE_DURATION)
                .SetLink(gameObject)
                .onComplete += () =>
            {
                _selfRect.DOScale(Vector3.one, ANIMATE_DURATION).SetLink(gameObject);
            };
        }

        /// <summary>
        /// Only records when counting begins; nothing animates until the next ShowModule runs
        /// Refresh. Example: a call at Time.time 10 with delay 1.5 stores 11.5, and a negative
        /// delay is clamped to 0.
        /// </summary>
        public void ArmCountUp(float delay, float duration)
        {
            _countUpStartTime = Time.time + Mathf.Max(0f, delay);
            _countUpDuration = duration;
        }

        public void ShowModule()
        {
            TargetCanvasEnabled(_canvasGroup, true);
            Refresh();
        }

        public void HideModule()
        {
            TargetCanvasEnabled(_canvasGroup, false);
        }

        /// <summary>
        /// Must run before any other member, since every cached reference is assigned here. If no
        /// img_mask node is found, the CharacterIcon rect serves as the frame for head alignment.
        /// </summary>
        public void InitializeUI()
        {
            _canvasGroup = gameObject.GetOrAddComponent<CanvasGroup>();
            _selfRect = gameObject.GetComponent<RectTransform>();
            var imgNode = Utilities.Select(RootTransformCache, transform, "img_ItemAward");
            _imgItemAward = imgNode.GetComponent<Image>();
            _rect = imgNode.GetComponent<RectTransform>();
            _characterIcon = Utilities.Select(RootTransformCache, transform, "CharacterIcon");
            _imgCharacter = Utilities.Select(RootTransformCache, transform, "img_Icon").GetComponent<Image>();
            _imgCharacterRect = _imgCharacter.GetComponent<RectTransform>();
            // 角色框(img_mask)是邊界,直接當角色底圖來貼。
            var mask = Utilities.Select(RootTransformCache, transform, "img_mask");
            _characterFrameRect = mask != null ? mask.GetComponent<RectTransform>()
                : _characterIcon.GetComponent<RectTransform>();
            _txtAwardCount = Utilities.Select(RootTransformCache, transform, "txt_Award").GetComponent<Text>();

            gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickItem;
            gameObject.GetOrAddComponent<ButtonScaleEffect>();
        }

        public void SetRect(Vector2 v2)
        {
            _rect.sizeDelta = v2;
        }

        public void SetIconScale(float scale)
        {
            _rect.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Null input clears icon, count and name, so Refresh deactivates the cell unless a
        /// character sprite is still set. Otherwise the display count gets an "x" prefix and
        /// optional abbreviation, while the raw value is kept as the count-up target.
        /// </summary>
        public void SetData(ResultAwardItemData resultAwardItemData = null)
        {
            if (resultAwardItemData == null)
            {
                _spriteAward = null;
                _awardCount = "";
                _awardCountRaw = null;
                _itemName = null;
                return;
            }
            _spriteAward = resultAwardItemData.SpriteAward;
            _itemName = resultAwardItemData.ItemName;
            if (string.IsNullOrEmpty(resultAwardItemData.AwardCount))
            {
                _awardCount = "";
                _awardCountRaw = null;
            }
            else
            {
                _awardCount = "x" + FormatCount(resultAwardItemData.AwardCount);
                _awardCountRaw = resultAwardItemData.AwardCount;
            }
        }

        /// <summary>
        /// A non-zero character ID takes its first skin's full-body sprite. _spriteCharacter is set
        /// only in the load callback, so Refresh treats the cell as a character cell once that
        /// callback has run. Y uses the head-aligned value when TryGetAlignedY succeeds, else the
        /// character item's AvatarCenterY, and X always comes from AvatarCenterX.
        /// </summary>
        public void SetIcon(int character, string amount)
        {
            if (character != 0)
            {
                _characterIcon.SetActive(true);
                var skinId = CharacterTable.Inst.FindDataByID(character).CHARACTERS_SKINS[0];
                ResourceService.Inst.GetSkinFullBodySprite($"{skinId}", sprite =>
                {
                    _spriteCharacter = sprite;
                    _imgCharacter.sprite = sprite;
                });
                var item = ResourceService.Inst.GetCharacterItem(character);
                float headCenterY;
                var headTopAligned = FullBodyHeadTop.TryGetAlignedY(
                    _imgCharacterRect, _characterFrameRect, skinId,
                    CHARACTER_HEAD_MARGIN_ROWS, out headCenterY);
                var centerY = headTopAligned ? headCenterY : item.AvatarCenterY;
                _imgCharacterRect.localPosition = new Vector3(item.AvatarCenterX, centerY, 0f);
            }
            else
            {
                _spriteCharacter = null;
            }

            // The amount is shown as given, without FormatCount; clearing the raw count and name
            // means no count-up and no click info for this cell.
            _awardCount = string.IsNullOrEmpty(amount) ? "" : $"x{amount}";
            // 角色格沒有 AwardCount 命數儲存格,整個情境放過去
            _awardCountRaw = null;
            _itemName = null;
        }

        /// <summary>
        /// Returns the input unchanged when abbreviation is off, the text is not a whole number, or
        /// it is below 1000. Otherwise it truncates to two decimals of thousands: 12345 gives
        /// 12.345, floored to "12.34K"; 1500 gives "1.5K"; 2500000 gives "2500K".
        /// </summary>
        private string FormatCount(string raw)
        {
            if (!_abbreviateCount || !long.TryParse(raw, out long value) || value < COUNT_THOUSAND)
            {
                return raw;
            }
            return (Math.Floor((decimal)value * 100 / 1000) / 100)
                .ToString("0.##", CultureInfo.InvariantCulture) + "K";
        }

        // 點格顯示道具說明(道具格;角色格 _itemName 為空不處理)。
        private void OnClickItem()
        {
            if (!_isShow || string.IsNullOrEmpty(_itemName))
            {
                return;
            }
            BaseCreate.Inst.ShowItemInfo(
                prizeID: 0,
                itemName: _itemName,
                buttonState: ItemInfoButtonState.None);
        }

        /// <summary>
        /// Picks one layout in priority order: item icon, character portrait, count text alone, or,
        /// with none of these, deactivating the whole GameObject. The text and count-up are applied
        /// afterwards in every case.
        /// </summary>
        private void Refresh()
        {
            if (_spriteAward != null)
            {
                _imgItemAward.gameObject.SetActive(true);
                ApplyAwardIcon();
                _characterIcon.SetActive(false);
            }
            else if (_spriteCharacter != null)
            {
                // The item image is hidden and its sprite cleared so an earlier item icon cannot
                // show alongside the portrait.
                ResourceService.Inst.CancelItemIcon(_imgItemAward);
                _imgItemAward.gameObject.SetActive(false);
                _imgItemAward.sprite = null;
                _characterIcon.SetActive(true);
            }
            else if (!string.IsNullOrEmpty(_awardCount))
            {
                _imgItemAward.gameObject.SetActive(false);
                _characterIcon.SetActive(false);
            }
            else
            {
                _characterIcon.SetActive(false);
                gameObject.SetActive(false);
            }

            _txtAwardCount.text = _awardCount;
            StartCountUp();
        }

        /// <summary>
        /// The armed time is consumed before any early return, so a later Refresh never animates
        /// again unless ArmCountUp is called anew. Only a positive whole-number raw count is
        /// animated.
        /// </summary>
        private void StartCountUp()
        {
            if (_countUpStartTime < 0f)
            {
                return;
            }
            var start = _countUpStartTime;
            _countUpStartTime = -1f;
            if (string.IsNullOrEmpty(_awardCountRaw) ||
                !long.TryParse(_awardCountRaw, out long target) || target <= 0)
            {
                return;
            }

            // A previous count-up is killed so two tweens never write the same text.
            _countUpTween?.Kill();
            _txtAwardCount.text = "x0";
            // lastCount skips text writes on frames where the rounded value has not changed.
            long lastCount = 0;
            // The delay is what remains until the armed start: armed for 11.5 and shown at 10.9
            // gives 0.6 s, or 0 if that time has passed. On completion the text is set back to
            // _awardCount so it matches the non-animated formatting.
            _countUpTween = DOVirtual.Float(0f, target, _countUpDuration, v =>
            {
                var count = (long)Mathf.Round(v);
                if (count == lastCount)
                {
                    return;
                }
                lastCount = count;
                _txtAwardCount.text = "x" + FormatCount(count.ToString());
            })
                // 延遲期間維持顯示 0,時間到才開始跑
                .SetDelay(Mathf.Max(0f, start - Time.time))
                .SetEase(Ease.OutCubic)
                .OnComplete(() => _txtAwardCount.text = _awardCount)
                .SetLink(gameObject);
        }

        // 道具有對應造型時用 ResourceService.SetItemIcon 載入圖標;否則退回 _spriteAward。
        private void ApplyAwardIcon()
        {
            // A cell with no item name skips the table lookup and always uses _spriteAward.
            var itemClass = string.IsNullOrEmpty(_itemName)
                ? null
                : ItemTable.Inst.FindDataByName(_itemName);

            int skinId;
            if (itemClass != null && ResourceService.TryGetSkinID(
                    itemClass.PRIZE_TYPE, itemClass.TARGET_ID, out skinId))
            {
                ResourceService.Inst.SetItemIcon(_imgItemAward, itemClass);
                return;
            }

            ResourceService.Inst.CancelItemIcon(_imgItemAward);
            _imgItemAward.sprite = _spriteAward;
        }

        /// <summary>
        /// When the group is reported null nothing changes, including _isShow.
        /// </summary>
        private void TargetCanvasEnabled(CanvasGroup group, bool isShow)
        {
            if (!group.IsNull(""))
            {
                group.alpha = isShow ? 1 : 0;
                group.interactable = isShow;
                group.blocksRaycasts = isShow;
                _isShow = isShow;
            }
        }
    }
}
