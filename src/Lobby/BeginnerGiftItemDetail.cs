/*
 * Shows a detail popup for one item found by name in ItemTable: a title, the localized name and
 * tip, a frame sprite chosen from prize type and rarity, and an icon loaded through
 * ResourceService. Initialize must run first, because it resolves the child components, wires the
 * close button and hides the popup. Show then fills and activates the popup, and Hide deactivates
 * it. Show and Hide both bump a sequence counter, which lets a late icon callback detect that the
 * popup has since been hidden or reused.
 */
using System.Collections.Generic;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
	public class BeginnerGiftItemDetail : MonoBehaviour
	{
		[SerializeField] private Sprite _frameBlue;
		[SerializeField] private Sprite _framePurple;
		[SerializeField] private Sprite _frameGold;

		private const string RaritySr  = "SR";
		private const string RaritySsr = "SSR";

		Text  _txtTitle, _txtName, _txtTip, _txtCloseHint;
		Image _imgFrame, _imgIcon;

		readonly Dictionary<string, GameObject> _rootTransformCache = new Dictionary<string, GameObject>();

		int _seq;

		public void Initialize()
		{
			_txtTitle     = Utilities.Select(_rootTransformCache, transform, BeginnerGiftConst.UiNameTxtDetailTitle).GetComponent<Text>();
			_txtName      = Utilities.Select(_rootTransformCache, transform, BeginnerGiftConst.UiNameTxtDetailName).GetComponent<Text>();
			_txtTip       = Utilities.Select(_rootTransformCache, transform, BeginnerGiftConst.UiNameTxtDetailTip).GetComponent<Text>();
			_txtCloseHint = Utilities.Select(_rootTransformCache, transform, BeginnerGiftConst.UiNameTxtDetailCloseHint).GetComponent<Text>();
			CloseHintFlash.Attach(_txtCloseHint);
			_imgFrame     = Utilities.Select(_rootTransformCache, transform, BeginnerGiftConst.UiNameImgDetailFrame).GetComponent<Image>();
			_imgIcon      = Utilities.Select(_rootTransformCache, transform, BeginnerGiftConst.UiNameImgDetailIcon).GetComponent<Image>();

			var btnClose = Utilities.Select(_rootTransformCache, transform, BeginnerGiftConst.UiNameBtnDetailClose).GetOrAddComponent<ClickEventWithSound>();
			btnClose.SoundType  = SoundType.Cancel;
			btnClose.OnClickCall = Hide;

			Hide();
		}

		public void Show(string itemName)
		{
			var itemClass = ItemTable.Inst.FindDataByName(itemName);
			// An unknown name returns before anything changes, leaving the popup's current content
			// and visibility as they were.
			if (itemClass == null)
				return;

			_seq++;
			_txtTitle.text = BeginnerGiftConst.TitleTextItemDetail;
			_txtCloseHint.text = BeginnerGiftConst.HintTextTapToClose;

			_txtName.text = LocalizationMGR.Inst.GetLocalizedString(itemClass.MESSAGE_ID ?? "");
			_txtTip.text  = LocalizationMGR.Inst.GetLocalizedString($"{itemClass.TIP_ID}");
			_imgFrame.sprite = ResolveFrame(itemClass.PRIZE_TYPE, itemClass.RARITY);

			// The previous icon is cleared before the new request so the old sprite is not shown
			// while the new one loads.
			ResourceService.Inst.CancelItemIcon(_imgIcon);
			_imgIcon.sprite = null;

			if (itemClass.PRIZE_TYPE == "SkillCurrency")
			{
				// The counter is captured here. The callback applies the sprite only if no Show or
				// Hide has run since and the component still exists, so a slow load for an earlier
				// item never overwrites the current icon.
				int seq = _seq;
				ResourceService.Inst.GetSkillIconByType(itemClass.PRIZE_TYPE, itemClass.TARGET_ID, sprite =>
				{
					if (this == null || seq != _seq)
						return;
					if (sprite == null)
						return;
					_imgIcon.sprite = sprite;
				});
			}
			else
			{
				ResourceService.Inst.SetItemIcon(
				    _imgIcon,
				    itemClass.PRIZE_TYPE,
				    itemClass.TARGET_ID);
			}

			gameObject.SetActive(true);
		}

		public void Hide()
		{
			_seq++;
			gameObject.SetActive(false);
		}

		Sprite ResolveFrame(string prizeType, string rarity)
		{
			// Prize type is checked before rarity, so CharacterID is purple and GoldCoin blue
			// whatever their rarity. Other items go by rarity: SR gives purple, SSR gives gold,
			// and anything else, null included, gives blue.
			if (prizeType == "GoldCoin") return _frameBlue;
			if (prizeType == "GammaCoin") return _frameGold;
			if (prizeType == "CharacterID") return _framePurple;
			switch (rarity)
			{
				case RaritySr:  return _framePurple;
				case RaritySsr: return _frameGold;
				default:        return _frameBlue;
			}
		}
	}
}
