/*
 * Binds one repeat-invite reward block found under a root object and refreshes it from
 * InviteEachReward. It shows a title with the target count, the received count, and the icon and
 * amount of the first resolvable prize setting. Clicking the icon opens item info for the current
 * prize ID.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    // 重複邀請達標數量區塊：標題、獎勵 icon、已領人數。
    // 只顯示順位第一個可解析的 PrizeSetting。
    public class InviteEachItem
    {
        const int COUNT_MIN_FONT_SIZE = 18;

        readonly GameObject _root;
        readonly Image _imgReward;
        readonly Text _txtRewardAmount;
        readonly Text _txtTitle;
        readonly Text _txtCount;
        readonly Dictionary<string, GameObject> _rootCache = new Dictionary<string, GameObject>();

        int _prizeId;
        static string TxtTitle => LocalizationMGR.Inst.GetLocalizedString("9095");
        static string TxtReceived => LocalizationMGR.Inst.GetLocalizedString("9096");

        public InviteEachItem(GameObject root)
        {
            _root = root;
            _imgReward = Select("img_EachReward").GetOrAddComponent<Image>();
            _txtRewardAmount = Select("txt_EachRewardAmount").GetOrAddComponent<Text>();
            _txtTitle = Select("txt_EachTitle").GetOrAddComponent<Text>();
            _txtCount = Select("txt_EachCount").GetOrAddComponent<Text>();
            _imgReward.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickReward;
            _imgReward.gameObject.GetOrAddComponent<ButtonScaleEffect>();
        }

        public void Refresh(InviteEachReward each)
        {
            var visible = each != null;
            // A null reward hides the block; SetActive is called only when the state actually
            // changes.
            if (_root.activeSelf != visible) _root.SetActive(visible);
            if (!visible) return;

            _prizeId = each.PrizeID;
            _txtTitle.text = string.Format(TxtTitle, each.Count);
            // A negative received count shows as 0 (e.g. -2 becomes 0), and the text is set with
            // COUNT_MIN_FONT_SIZE as its size argument.
            LegacyTextSingleLine.Set(_txtCount,
                string.Format(TxtReceived, Mathf.Max(0, each.ReceivedCount)), COUNT_MIN_FONT_SIZE);
            ApplyRewardIcon(each.PrizeID);
        }

        private void ApplyRewardIcon(int prizeId)
        {
            var setting = InviteTierItem.FirstSetting(prizeId);
            // The icon is hidden when FirstSetting finds no setting for this prize.
            _imgReward.gameObject.SetActive(setting != null);
            if (setting == null) return;
            var previousSprite = _imgReward.sprite;
            Singleton<ResourceService>.Inst.SetItemIcon(_imgReward, setting.PRIZE_TYPE, setting.TARGET_ID);
            // If SetItemIcon leaves no sprite, the previous sprite is restored so the icon does
            // not go blank.
            if (_imgReward.sprite == null)
                _imgReward.sprite = previousSprite;
            _txtRewardAmount.text = InviteTierItem.AmountText(setting.QUANTITY);
        }

        private void OnClickReward()
        {
            // _prizeId stays 0 until Refresh runs with a reward, so a click before that does
            // nothing.
            if (_prizeId == 0)
                return;
            InviteTierItem.ShowFirstItemInfo(_prizeId);
        }

        private GameObject Select(string name) => Utilities.Select(_rootCache, _root.transform, name);
    }
}
