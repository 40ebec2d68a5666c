/*
 * Displays one exchange order as a recycled list cell, and holds the player's badge counts for
 * each rarity. SocietiesExchangeCoin fills R, SR and SSR from a badge array, returns the count for
 * a rarity, and formats or caps counts for display. The list controller calls Initialize and then
 * ConfigureCell for each row. ConfigureCell paints the card background, owner, time, rarity chip,
 * five skill slots, action button and avatar from the order. Skill icons and the avatar load
 * asynchronously, and each callback checks a stored slot ID or request counter, so a late load
 * never lands on a cell reused for another order.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;
using PolyAndCode.UI;

namespace Lobby
{
    /// <summary>各稀有度菁英幣持有數</summary>
    [Serializable] public class SocietiesExchangeCoin
    {
        public long R;
        public long SR;
        public long SSR;

        /// <summary>
        /// SR and SSR return their own counts; None and any other rarity return R.
        /// </summary>
        public long Get(SocietiesSkillRarity rarity)
        {
            switch (rarity)
            {
                case SocietiesSkillRarity.SR: return SR;
                case SocietiesSkillRarity.SSR: return SSR;
                default: return R;
            }
        }

        /// <summary>ExchangeBadge[0]=R/[1]=SR/[2]=SSR</summary>
        public void ApplyBadge(long[] badge)
        {
            // A missing or short array leaves the absent rarities at 0. For example, {5, 2} gives
            // R=5, SR=2, SSR=0.
            R = badge != null && badge.Length > 0 ? badge[0] : 0;
            SR = badge != null && badge.Length > 1 ? badge[1] : 0;
            SSR = badge != null && badge.Length > 2 ? badge[2] : 0;
        }

        /// <summary>顯示用整數值：超過 3 位數只取前 3 位。</summary>
        public static string ChipNumber(long value)
        {
            // Zero and negative values display as "0".
            if (value <= 0) return "0";
            string text = value.ToString();
            // Keeps only the leading ChipDigitMax digits without rounding, so 1234 shows as "123".
            return text.Length > SocietiesExchangeDefine.ChipDigitMax ? text.Substring(0, SocietiesExchangeDefine.ChipDigitMax) : text;
        }

        /// <summary>是否超過菁英幣上限。</summary>
        public static bool IsOver(long value)
        {
            // Compared against BadgeMax, so when the table gives no value, anything above 99 is
            // over.
            return value > SocietiesExchangeDefine.BadgeMax;
        }
    }

    /// <summary>交換單列表卡片</summary>
    public class SocietiesExchangeItemActor : MonoBehaviour, ICell
    {
        [SerializeField] private Image _imgCard;
        [SerializeField] private Image _imgIcon;
        [SerializeField] private Text _txtOwner;
        [SerializeField] private Image _imgRarityChip;       // 換得稀有度標籤底（SR 紫 / SSR 金 / R 青），底色隨稀有度切換
        [SerializeField] private Text _txtRarity;            // 換得稀有度標籤 R / SR / SSR（底色跟字色隨稀有度變）
        [SerializeField] private Text _txtTime;              // 時間
        [SerializeField] private Image _imgActionBtn;
        [SerializeField] private Text _txtAction;
        [SerializeField] private Button _btnAction;
        // 技能盒：[0]=想要的技能；[1]~[4]=可換成的技能（OfferSkillID，不足者隱藏）。
        [SerializeField] private Image[] _imgSkillBox;       // 技能盒底圖（稀有度色）
        [SerializeField] private Image[] _imgSkillIcon;      // 技能頭貼
        [SerializeField] private Text[] _txtSkillCount;      // 「xN」碎片數
        [SerializeField] private GameObject _goMeTag;        // 「我」標籤
        [SerializeField] private Sprite _sprCardMine;        // 自己的單據背景
        [SerializeField] private Sprite _sprCardOther;       // 其他人單據背景
        [SerializeField] private Sprite _sprSkillBoxR;       // 技能盒底（R 青色）
        [SerializeField] private Sprite _sprSkillBoxSR;      // 技能盒底（SR 紫色）
        [SerializeField] private Sprite _sprSkillBoxSSR;     // 技能盒底（SSR 金色）
        [SerializeField] private Sprite _sprBtnWhite;        // 右下白按鍵（已成交/已過期/查看）
        [SerializeField] private Sprite _sprBtnBlue;         // 右下藍按鍵（可交換）
        private readonly long[] _slotSkillIDs = new long[SlotCount];  // 槽 [0]=想要 / [1]..[4]=可換成 的 skillID（0=空）

        /// <summary>動作按鈕回呼（由列表注入）</summary>
        public Action<SocietiesExchangeInfo> OnActionCall;

        /// <summary>
        /// Called while the action button is being styled, to read current badge counts. A null
        /// provider or a null result lets the badge check pass.
        /// </summary>
        public Func<SocietiesExchangeCoin> CoinProvider;

        /// <summary>
        /// Order last bound by ConfigureCell. OnClickAction forwards it, and when null was bound,
        /// clicks do nothing.
        /// </summary>
        private SocietiesExchangeInfo _info;

        // 頭像非同步載入：捲動回收時以 requestId 防止舊請求回填到新 cell
        private int _iconRequestId;
        /// <summary>
        /// The sprite the icon had before the first avatar load, restored on each rebind so a cell
        /// never keeps the previous owner's avatar while a new one loads.
        /// </summary>
        private Sprite _defaultIcon;
        private bool _defaultIconCached;

        /// <summary>
        /// One want slot plus four offer slots. The prefab's slot arrays are read only up to their
        /// own lengths.
        /// </summary>
        private const int SlotCount = 5;

        // Club 色票
        private static readonly Color ChipSsrBg = new Color32(0xEF, 0xD9, 0x9D, 0xFF);
        private static readonly Color ChipSsrTxt = new Color32(0x86, 0x5F, 0x22, 0xFF);
        private static readonly Color ChipSrBg = new Color32(0xDD, 0xD0, 0xEC, 0xFF);
        private static readonly Color ChipSrTxt = new Color32(0x6F, 0x4D, 0x91, 0xFF);
        private static readonly Color ChipRBg = new Color32(0xB7, 0xDC, 0xE5, 0xFF);
        private static readonly Color ChipRTxt = new Color32(0x2A, 0x71, 0x85, 0xFF);
        private static readonly Color CardNormal = Color.white;
        private static readonly Color CardDone = new Color32(0xC8, 0xC8, 0xCC, 0xFF);
        private static readonly Color BtnNormalBg = Color.white;  // 右下按鍵底保持原圖色
        private static readonly Color BtnDisableBg = new Color32(0xC4, 0xC8, 0xCC, 0xFF);
        private static readonly Color BtnNormalTxt = new Color32(0x35, 0x35, 0x35, 0xFF);
        private static readonly Color BtnDisableTxt = new Color32(0x80, 0x80, 0x80, 0xFF);

        public void Initialize(LoopScrollRect parentScrollRect)
        {
            // Sets the me-tag text from localization, including when the tag object is inactive.
            if (_goMeTag != null)
            {
                var goTxt = _goMeTag.GetComponentInChildren<Text>(true);
                if (goTxt != null) goTxt.text = TxtMeTag;
            }
            BindSkillSlotClicks();
            if (_btnAction == null) return;
            // Listeners are cleared first because the list calls Initialize on every bind, and
            // adding alone would stack duplicate handlers.
            _btnAction.onClick.RemoveAllListeners();
            _btnAction.onClick.AddListener(OnClickAction);
        }

        public void ConfigureCell(SocietiesExchangeInfo info, int cellIndex)
        {
            _info = info;
            // A null order stores null and returns, leaving the previous visuals in place.
            if (info == null) return;

            // Every order that is not actionable is drawn as closed, with a grey card and a
            // disabled-looking button.
            bool closed = !info.IsActionable;

            if (_imgCard != null)
            {
                var cardSp = info.IsMine ? _sprCardMine : _sprCardOther;
                if (cardSp != null) _imgCard.sprite = cardSp;
                _imgCard.color = closed ? CardDone : CardNormal;
            }

            if (_txtOwner != null) _txtOwner.text = info.OwnerNick ?? string.Empty;
            if (_goMeTag != null) _goMeTag.SetActive(info.IsMine);
            if (_txtTime != null) _txtTime.text = info.TimeLabel;

            ApplyRarityChip(info.RarityEnum);
            ApplySkills(info);
            ApplyActionButton(info, closed);
            ApplyIcon(info.OwnerAvatar);
        }

        /// <summary>換得稀有度標籤：底色跟字色隨稀有度切換（R 青 / SR 紫 / SSR 金），文字 R / SR / SSR。</summary>
        private void ApplyRarityChip(SocietiesSkillRarity rarity)
        {
            if (_txtRarity != null) _txtRarity.text = SocietiesExchangeDefine.RarityLabel(rarity);
            if (_imgRarityChip == null) return;
            switch (rarity)
            {
                case SocietiesSkillRarity.SSR:
                    _imgRarityChip.color = ChipSsrBg;
                    if (_txtRarity != null) _txtRarity.color = ChipSsrTxt;
                    break;
                case SocietiesSkillRarity.SR:
                    _imgRarityChip.color = ChipSrBg;
                    if (_txtRarity != null) _txtRarity.color = ChipSrTxt;
                    break;
                default:
                    _imgRarityChip.color = ChipRBg;
                    if (_txtRarity != null) _txtRarity.color = ChipRTxt;
                    break;
            }
        }

        /// <summary>技能盒區：[0]=想要的技能（WantIDs 第一筆）；[1]~[4]=可換成的技能（OfferSkillID）。
        /// 碎片數與盒底圖跟著交換單稀有度（RarityEnum）走。</summary>
        private void ApplySkills(SocietiesExchangeInfo info)
        {
            // All five slots use the order's rarity for their piece count and box sprite.
            int piece = SocietiesExchangeDefine.PiecesPerTrade(info.RarityEnum);
            var box = SkillBoxSprite(info.RarityEnum);
            var wants = info.WantIDs;
            var offers = info.OfferSkillID;
            for (int i = 0; i < SlotCount; i++)
            {
                // Slot 0 takes the first wanted ID and slots 1–4 take offers 0–3. Offers beyond
                // the fourth are not shown, and a missing entry stays 0, which hides its slot.
                long skillID = 0;
                if (i == 0)
                    skillID = wants != null && wants.Count > 0 ? wants[0] : 0;
                else
                    skillID = offers != null && i - 1 < offers.Count ? offers[i - 1] : 0;
                ApplySkillSlot(i, skillID, piece, box);
            }
        }

        private void ApplySkillSlot(int index, long skillID, int pieces, Sprite box)
        {
            // Slots without a box image are skipped entirely.
            var boxImg = Get<Image>(_imgSkillBox, index);
            if (boxImg == null) return;
            bool show = skillID > 0;
            boxImg.gameObject.SetActive(show);
            // Recorded before the early return so that an emptied slot also rejects any icon load
            // still pending for it.
            _slotSkillIDs[index] = skillID;
            if (!show) return;
            if (box != null) boxImg.sprite = box;
            var cnt = Get<Text>(_txtSkillCount, index);
            if (cnt != null) cnt.text = $"x{pieces}";
            var icon = Get<Image>(_imgSkillIcon, index);
            if (icon == null) return;
            // Hidden until a sprite arrives, so a reused cell never shows the previous skill's
            // icon.
            icon.enabled = false;
            string target = SocietiesExchangeDefine.SkillTargetID(skillID);   // 格式 "{SkillID}-{CharacterID}"
            if (string.IsNullOrEmpty(target)) return;
            Singleton<ResourceService>.Inst.GetSkillIconByType("SkillCurrency", target, sprite =>
            {
                // Drops the result if the cell was destroyed or the slot now holds a different
                // skill. A null sprite keeps the icon hidden.
                if (this == null || icon == null || _slotSkillIDs[index] != skillID) return;
                icon.sprite = sprite;
                icon.enabled = sprite != null;
            });
        }

        /// <summary>每個技能盒綁點擊（顯示物品資訊）。</summary>
        private void BindSkillSlotClicks()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                var img = Get<Image>(_imgSkillBox, i);
                if (img == null) continue;
                // Copied on each iteration so that each handler captures its own slot index.
                int index = i;
                // GetOrAddComponent reuses existing components and OnClickCall is assigned rather
                // than added to, so repeated Initialize calls keep one handler per slot.
                var handler = img.gameObject.GetOrAddComponent<ClickEventWithSound>();
                handler.SoundType = SoundType.ButtonClick;
                handler.OnClickCall = () => OnClickSkillSlot(index);
                img.gameObject.GetOrAddComponent<ButtonScaleEffect>();
            }
        }

        /// <summary>點技能盒 — 顯示物品資訊。</summary>
        private void OnClickSkillSlot(int index)
        {
            // Reads the slot's current ID, so a click targets the skill shown at that moment.
            string target = SocietiesExchangeDefine.SkillTargetID(_slotSkillIDs[index]);   // 物品的 key
            if (string.IsNullOrEmpty(target)) return;
            var item = Singleton<ItemTable>.Inst?.FindDataByType("SkillCurrency", target);
            if (item == null || string.IsNullOrEmpty(item.ITEM_NAME)) return;
            Singleton<BaseCreate>.Inst.ShowItemInfo(0, item.ITEM_NAME, null, null, null, false, ItemInfoButtonState.None, false);
        }

        private Sprite SkillBoxSprite(SocietiesSkillRarity rarity)
        {
            switch (rarity)
            {
                case SocietiesSkillRarity.SSR: return _sprSkillBoxSSR;
                case SocietiesSkillRarity.SR: return _sprSkillBoxSR;
                default: return _sprSkillBoxR;
            }
        }

        /// <summary>
        /// Returns null when the array is missing or too short for the index.
        /// </summary>
        private static T Get<T>(T[] array, int index) where T : class =>
            array != null && index < array.Length ? array[index] : null;

        private void ApplyActionButton(SocietiesExchangeInfo info, bool closed)
        {
            // An order counts as expired when its status says so, or when it is still open but its
            // expiry has passed.
            bool expired = info.StatusEnum == SocietiesExchangeStatus.Expired
                           || (info.IsOpen && info.IsExpired);
            string label;
            Sprite btnSprite;
            Color btnBg;
            Color btnText;
            // Closed orders get the white sprite, the disabled colors and a label for their
            // status.
            if (closed)
            {
                label = ClosedLabel(info.StatusEnum, expired);
                btnSprite = _sprBtnWhite;
                btnBg = BtnDisableBg;
                btnText = BtnDisableTxt;
            }
            else if (info.IsMine)
            {
                // The player's own open orders show a view label in normal colors.
                label = TxtActionView;
                btnSprite = _sprBtnWhite;
                btnBg = BtnNormalBg;
                btnText = BtnNormalTxt;
            }
            else
            {
                label = TxtActionTrade;
                // Taking requires enough pieces and badges plus at least one selectable offer.
                // Failing this only greys the button.
                bool canAfford = SocietiesExchangeDefine.CanAffordTake(info, CoinProvider?.Invoke())
                                 && info.HasSelectableOffer;
                btnSprite = _sprBtnBlue;
                btnBg = canAfford ? BtnNormalBg : BtnDisableBg;
                btnText = canAfford ? BtnNormalTxt : BtnDisableTxt;
            }

            if (_imgActionBtn != null)
            {
                if (btnSprite != null) _imgActionBtn.sprite = btnSprite;
                _imgActionBtn.color = btnBg;
            }
            if (_txtAction != null)
            {
                _txtAction.text = label;
                _txtAction.color = btnText;
            }
            if (_btnAction != null)
            {
                // Only expiry disables the button. Closed or unaffordable orders stay clickable,
                // and OnActionCall decides what happens.
                _btnAction.interactable = !expired;
            }
        }

        private static string ClosedLabel(SocietiesExchangeStatus status, bool expired)
        {
            // Expiry wins over the stored status. Taken and any status not listed get the done
            // label.
            if (expired) return TxtActionExpired;
            switch (status)
            {
                case SocietiesExchangeStatus.Cancelled: return TxtActionCancelled;
                case SocietiesExchangeStatus.ForceClosed: return TxtActionLeft;
                default: return TxtActionDone;
            }
        }

        private void ApplyIcon(string avatarKey)
        {
            if (_imgIcon == null) return;
            if (!_defaultIconCached)
            {
                _defaultIcon = _imgIcon.sprite;
                _defaultIconCached = true;
            }
            // Each call increments the counter, so only the latest request's callback may set the
            // sprite.
            int requestId = ++_iconRequestId;
            // Resets to the default first, so an empty avatar key leaves the default showing.
            _imgIcon.sprite = _defaultIcon;
            if (string.IsNullOrEmpty(avatarKey)) return;
            Singleton<ResourceService>.Inst.GetAvatarSprite(avatarKey, sprite =>
            {
                if (this == null || _imgIcon == null) return;
                if (requestId != _iconRequestId) return;
                // A failed load keeps the default sprite.
                if (sprite != null) _imgIcon.sprite = sprite;
            });
        }

        /// <summary>動作按鈕點擊，交由回呼處理。</summary>
        private void OnClickAction()
        {
            if (_info == null) return;
            OnActionCall?.Invoke(_info);
        }

        private static string TxtActionDone => Localized("31218", "已成交");
        private static string TxtActionExpired => Localized("31210", "逾期");
        private static string TxtActionCancelled => Localized("31211", "已取消");
        private static string TxtActionLeft => Localized("31212", "已離開社團");
        private static string TxtActionView => Localized("31755", "查看");
        private static string TxtActionTrade => Localized("685", "交換");
        private static string TxtMeTag => Localized("31903", "我");

        private static string Localized(string id, string fallback)
        {
            // Falls back to the built-in text when the ID is empty or localization returns
            // nothing.
            if (string.IsNullOrEmpty(id)) return fallback;
            string result = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(id);
            return string.IsNullOrEmpty(result) ? fallback : result;
        }
    }
}
