/*
 * Binds one invite tier row. The constructor finds the children by name, caches their components
 * and wires the claim button and reward icon clicks. Set fills the need text and reward display,
 * then switches the claim visuals among claimable, claimed and progress states. Claims reach the
 * onClaim callback with the tier level only while the tier is redeemable. Static helpers read a
 * prize's first setting and open item info popups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using UnityEngine.UI;

namespace Lobby
{
    public class InviteTierItem
    {
        /// <summary>
        /// Also passed to the item info popup as the key of its claim button text.
        /// </summary>
        private const string KeyClaim = "81";

        private readonly GameObject _root;
        private readonly LayoutElement _layout;
        private readonly Text _txtNeed;
        private readonly Image _imgReward;
        private readonly Text _txtRewardAmount;
        private readonly Text _txtRewardName;
        private readonly Button _btnClaim;
        private readonly GameObject _imgClaimOn;
        private readonly GameObject _imgClaimOff;
        private readonly GameObject _imgClaimedMark;
        private readonly GameObject _imgClaimHint;
        private readonly Text _txtClaim;
        private readonly GameObject _imgGlow;
        private readonly Action<int> _onClaim;
        private readonly Dictionary<string, GameObject> _rootCache = new Dictionary<string, GameObject>();

        /// <summary>
        /// Last tier given to Set. It is null until then, so clicks before the first Set do
        /// nothing.
        /// </summary>
        private InviteTier _tier;

        private static string TxtNeed => LocalizationMGR.Inst.GetLocalizedString("9070");
        private static string TxtClaim => LocalizationMGR.Inst.GetLocalizedString(KeyClaim);
        private static string TxtClaimed => LocalizationMGR.Inst.GetLocalizedString("79");

        public InviteTierItem(GameObject root, Action<int> onClaim)
        {
            _root = root;
            _onClaim = onClaim;
            _layout = root.GetOrAddComponent<LayoutElement>();
            _txtNeed = Select("txt_Need").GetOrAddComponent<Text>();
            _imgReward = Select("img_Reward").GetOrAddComponent<Image>();
            _txtRewardAmount = Select("txt_RewardAmount").GetOrAddComponent<Text>();
            _txtRewardName = Select("txt_RewardName").GetOrAddComponent<Text>();
            GameObject btnClaim = Select("btn_Claim");
            _btnClaim = btnClaim.GetOrAddComponent<Button>();
            _imgClaimOn = Select("img_ClaimOn");
            _imgClaimOff = Select("img_ClaimOff");
            _imgClaimedMark = Select("img_ClaimedMark");
            // img_ClaimHint is optional: it is found directly instead of through Select and stays
            // null when absent, which Set checks for.
            Transform hintTransform = _root.transform.Find("img_ClaimHint");
            _imgClaimHint = hintTransform != null ? hintTransform.gameObject : null;
            _txtClaim = Select("txt_Claim").GetOrAddComponent<Text>();
            _imgGlow = Select("img_Glow");

            // These handlers are wired once for every later tier, so OnClaim rechecks the stored
            // tier's state on each click.
            btnClaim.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClaim;
            _imgReward.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickReward;
            _imgReward.gameObject.GetOrAddComponent<ButtonScaleEffect>();
        }

        public void SetActive(bool active)
        {
            if (_root.activeSelf != active)
            {
                _root.SetActive(active);
            }
        }

        /// <summary>
        /// Setting minWidth as well keeps layout from giving the row less than this width.
        /// </summary>
        public void SetWidth(float width)
        {
            _layout.preferredWidth = width;
            _layout.minWidth = width;
        }

        /// <summary>
        /// validCount only feeds the progress text. For tiers neither redeemable nor redeemed, it
        /// is capped at the tier count: validCount 7 on a 5-count tier shows "5 / 5", while 2 shows
        /// "2 / 5".
        /// </summary>
        public void Set(InviteTier tier, int validCount)
        {
            _tier = tier;
            _txtNeed.text = string.Format(TxtNeed, tier.Count);

            ApplyReward(tier.PrizeID);

            bool claimable = tier.State == InviteTierState.Redeemable;
            bool claimed = tier.State == InviteTierState.Redeemed;

            // Glow, button, on image and hint follow claimable, and the off image is its inverse.
            // A redeemed tier therefore shows the off image plus the claimed mark.
            _imgGlow.SetActive(claimable);
            _btnClaim.interactable = claimable;
            _imgClaimOn.SetActive(claimable);
            _imgClaimOff.SetActive(!claimable);
            _imgClaimedMark.SetActive(claimed);
            if (_imgClaimHint != null)
            {
                _imgClaimHint.SetActive(claimable);
            }

            if (claimable)
            {
                _txtClaim.text = TxtClaim;
                return;
            }

            if (claimed)
            {
                _txtClaim.text = TxtClaimed;
                return;
            }

            _txtClaim.text = $"{Mathf.Min(validCount, tier.Count)} / {tier.Count}";
        }

        /// <summary>
        /// Returns the first setting only when it has both a type and a target. An ID of 0, an
        /// unknown prize, an empty list or an incomplete first entry give null, and later settings
        /// are never read.
        /// </summary>
        public static PrizeSetting FirstSetting(int prizeId)
        {
            if (prizeId == 0)
            {
                return null;
            }

            PrizeInfo info = PrizeTable.Inst.FindDataByID(prizeId);
            if (info?.PRIZE_SETTING == null || info.PRIZE_SETTING.Count == 0)
            {
                return null;
            }

            PrizeSetting setting = info.PRIZE_SETTING[0];
            return setting == null ||
                   string.IsNullOrEmpty(setting.PRIZE_TYPE) ||
                   string.IsNullOrEmpty(setting.TARGET_ID)
                ? null
                : setting;
        }

        /// <summary>
        /// True only for a prize with exactly one setting, of type SkinID with a target; those
        /// rewards open the popup with claim controls.
        /// </summary>
        private static bool IsSingleSkinPrize(int prizeId)
        {
            PrizeInfo info = PrizeTable.Inst.FindDataByID(prizeId);
            return info?.PRIZE_SETTING != null &&
                   info.PRIZE_SETTING.Count == 1 &&
                   info.PRIZE_SETTING[0]?.PRIZE_TYPE == "SkinID" &&
                   !string.IsNullOrEmpty(info.PRIZE_SETTING[0].TARGET_ID);
        }

        /// <summary>
        /// Invariant N0 formatting adds comma separators and no decimals, so 1500 gives "x1,500".
        /// </summary>
        public static string AmountText(int quantity)
        {
            return "x" + quantity.ToString("N0", CultureInfo.InvariantCulture);
        }

        public static string PrizeName(int prizeId)
        {
            PrizeInfo info = PrizeTable.Inst.FindDataByID(prizeId);
            // An unknown prize gives an empty name; otherwise the NAME_ID number is used as the
            // localization key.
            return info == null ? string.Empty : LocalizationMGR.Inst.GetLocalizedString(info.NAME_ID.ToString());
        }

        /// <summary>
        /// The name is set even without a usable setting, in which case the icon and amount hide.
        /// The amount also hides for a quantity of 1 or less.
        /// </summary>
        private void ApplyReward(int prizeId)
        {
            _txtRewardName.text = PrizeName(prizeId);

            PrizeSetting setting = FirstSetting(prizeId);
            _imgReward.gameObject.SetActive(setting != null);
            _txtRewardAmount.gameObject.SetActive(setting != null && setting.QUANTITY > 1);
            if (setting == null)
            {
                return;
            }

            // Keeps the current sprite so the icon is not left blank when SetItemIcon leaves the
            // image without one.
            Sprite placeholder = _imgReward.sprite;
            ResourceService.Inst.SetItemIcon(_imgReward, setting.PRIZE_TYPE, setting.TARGET_ID);
            if (_imgReward.sprite == null)
            {
                _imgReward.sprite = placeholder;
            }

            _txtRewardAmount.text = AmountText(setting.QUANTITY);
        }

        private void OnClaim()
        {
            if (_tier == null || _tier.State != InviteTierState.Redeemable)
            {
                return;
            }

            _onClaim?.Invoke(_tier.Lv);
        }

        /// <summary>
        /// Single-skin prizes open the popup by prize ID with a button state taken from the tier;
        /// other prizes go to ShowFirstItemInfo.
        /// </summary>
        private void OnClickReward()
        {
            if (_tier == null)
            {
                return;
            }

            if (IsSingleSkinPrize(_tier.PrizeID))
            {
                ItemInfoButtonState buttonState = ResolveButtonState(_tier.State);
                // Captures the tier at click time so the popup claims that tier even if Set later
                // assigns another, and rechecks its state when the claim is pressed.
                InviteTier tier = _tier;
                Action onClaim = buttonState == ItemInfoButtonState.Claimable
                    ? () =>
                    {
                        if (tier.State == InviteTierState.Redeemable)
                        {
                            _onClaim?.Invoke(tier.Lv);
                        }
                    }
                    : null;
                BaseCreate.Inst.ShowItemInfo(_tier.PrizeID, null, null, KeyClaim, onClaim,
                    false, buttonState);
                return;
            }

            ShowFirstItemInfo(_tier.PrizeID);
        }

        /// <summary>
        /// Prefers an item found by the setting's ITEM_NAME, then one found by type and target. A
        /// found item name opens info by name; otherwise info opens by prize ID, which is also the
        /// path when no usable setting exists.
        /// </summary>
        public static void ShowFirstItemInfo(int prizeId)
        {
            PrizeSetting setting = FirstSetting(prizeId);
            ItemClass item = setting == null
                ? null
                : (!string.IsNullOrEmpty(setting.ITEM_NAME) ? ItemTable.Inst.FindDataByName(setting.ITEM_NAME) : null) ??
                  ItemTable.Inst.FindDataByType(setting.PRIZE_TYPE, setting.TARGET_ID);
            if (!string.IsNullOrEmpty(item?.ITEM_NAME))
            {
                BaseCreate.Inst.ShowItemInfo(0, item.ITEM_NAME);
                return;
            }

            BaseCreate.Inst.ShowItemInfo(prizeId, null);
        }

        /// <summary>
        /// Any other state value, including unknown ones, shows as not reached.
        /// </summary>
        private static ItemInfoButtonState ResolveButtonState(int state)
        {
            switch (state)
            {
                case InviteTierState.Redeemable:
                    return ItemInfoButtonState.Claimable;
                case InviteTierState.Redeemed:
                    return ItemInfoButtonState.Claimed;
                default:
                    return ItemInfoButtonState.NotReached;
            }
        }

        private GameObject Select(string name)
        {
            return Utilities.Select(_rootCache, _root.transform, name);
        }
    }
}
