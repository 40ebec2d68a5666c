/*
 * Drives one row of the friend-application list, showing avatar, nickname and account ID for a
 * bound FriendInfo. Initialize runs once to cache child nodes and attach click handlers. For each
 * entry, SetData binds it and Refresh draws it, and ApplyDirectionMode switches the buttons
 * depending on whether the application was sent by the local player. Button handlers check the
 * bound entry and an input lock, then tell the owner through Cancel, Confirm or Detail and send
 * the matching request.
 */
using Cysharp.Threading.Tasks;
using PolyAndCode.UI;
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
	/// <summary>
	/// 好友申請列表的單列：頭像、暱稱、帳號 ID。
	/// btn_Cancel 拒絕收到的申請或撤回自己送出的申請、btn_Confirm 接受申請、btn_Icon 開啟好友資訊。
	/// </summary>
	public class ApplyingItem : MonoBehaviour, ICell
	{
		private const int NickNameMinFontSize = 30;
		/// <summary>
		/// Each child node is found by name through Utilities.Select, which is given this cache.
		/// </summary>
		protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
		public Action<FriendInfo> Cancel;
		public Action<FriendInfo> Confirm;
		public Action<FriendInfo> Detail;
		/// <summary>
		/// Clicks are ignored while Time.unscaledTime is below this value. For example, at unscaled
		/// time 10.0 with InputUnlockTime 10.5, cancel, confirm and detail clicks do nothing until
		/// 10.5.
		/// </summary>
		public float InputUnlockTime;
		private static string TxtReject => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8009");
		private static string TxtAccept => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8008");
		private static string TxtFriendInvite => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8186");
		private static string TxtCancelApply => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("854");

		private Image _imgIcon;
		private Sprite _defaultIconSprite;
		private Text _txtName;
		private Text _txtAccount;
		private FriendInfo _friendInfo;
		private GameObject _btnConfirm;
		private GameObject _objStatus;
		private Text _txtStatus;
		private GameObject _btnCancel;
		private Text txt_Cancel;
		private Text txt_Confirm;

		public void Initialize(LoopScrollRect parentScrollRect)
		{
			_imgIcon = Utilities.Select(RootTransformCache, transform, "img_Icon").GetOrAddComponent<Image>();
			// The sprite from the prefab is kept so Reset can put it back when a recycled row gets
			// a new entry.
			_defaultIconSprite = _imgIcon.sprite;
			_txtName = Utilities.Select(RootTransformCache, transform, "txt_Name").GetOrAddComponent<Text>();
			_txtAccount = Utilities.Select(RootTransformCache, transform, "txt_Account").GetOrAddComponent<Text>();
			Utilities.Select(RootTransformCache, transform, "btn_Icon").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnDetail;
			_btnCancel = Utilities.Select(RootTransformCache, transform, "btn_Cancel");
			_btnCancel.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnCancel;
			_btnConfirm = Utilities.Select(RootTransformCache, transform, "btn_Confirm");
			_objStatus = Utilities.Select(RootTransformCache, transform, "obj_Status");
			var txtStatusObj = Utilities.Select(RootTransformCache, transform, "txt_Status");
			// txt_Status is optional, so _txtStatus may stay null; every use checks for that.
			if (txtStatusObj != null)
			{
				_txtStatus = txtStatusObj.GetComponent<Text>();
			}
			_btnConfirm.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnConfirm;
			txt_Cancel = Utilities.Select(RootTransformCache, transform, "txt_Cancel").GetOrAddComponent<Text>();
			txt_Confirm = Utilities.Select(RootTransformCache, transform, "txt_Confirm").GetOrAddComponent<Text>();
		}

		/// <summary>
		/// Puts back the incoming-application labels and binds the entry without drawing it;
		/// Refresh must follow.
		/// </summary>
		public void SetData(FriendInfo info)
		{
			txt_Cancel.text = TxtReject;
			txt_Confirm.text = TxtAccept;
			if (_txtStatus != null)
			{
				_txtStatus.text = TxtFriendInvite;
			}
			// Reset clears _friendInfo before the new entry is assigned, so an avatar callback
			// from the previous entry no longer matches and is dropped.
			Reset();
			_friendInfo = info;
		}

		public void Refresh()
		{
			if (_friendInfo != null)
			{
				LegacyTextSingleLine.Set(_txtName, _friendInfo.NickName, NickNameMinFontSize);
				_txtAccount.text = "ID: " + _friendInfo.Account;
				UpdateIcon(_friendInfo.Icon);
			}
			// Also runs with no entry bound; in that case the row shows the incoming-application
			// layout.
			ApplyDirectionMode();
		}

		public void Reset()
		{
			_friendInfo = null;
			_imgIcon.sprite = _defaultIconSprite;
		}

		public void SetSearchMode(bool isSearch)
		{
			// Refresh runs after this in the scroll container and sets btn_Confirm again from the
			// entry's direction.
			_btnConfirm.SetActive(!isSearch);
			_btnCancel.SetActive(!isSearch);
		}

		private void UpdateIcon(int icon)
		{
			// When the skin lookup returns 0, the current sprite, usually the default, is kept.
			if (Singleton<CharacterTable>.Inst.FindSkinByID(icon) == 0)
			{
				return;
			}
			// The entry is captured so a late sprite is applied only if this row still shows the
			// same object reference and was not recycled for another entry while loading.
			var boundInfo = _friendInfo;
			Singleton<ResourceService>.Inst.GetAvatarSprite(icon.ToString(), sprite =>
			{
				if (!ReferenceEquals(_friendInfo, boundInfo) || sprite == null || _imgIcon == null)
				{
					return;
				}
				_imgIcon.sprite = sprite;
			});
		}

		private void ApplyDirectionMode()
		{
			// For the player's own application, Confirm is hidden, Cancel becomes "withdraw" and
			// the status block is hidden; otherwise Cancel means reject.
			bool isMine = _friendInfo != null && _friendInfo.IsMyApplying;
			_btnConfirm.SetActive(!isMine);
			txt_Cancel.text = isMine ? TxtCancelApply : TxtReject;
			if (_objStatus != null)
			{
				_objStatus.SetActive(!isMine);
			}
		}

		private bool IsInputLocked => Time.unscaledTime < InputUnlockTime;

		private void OnCancel()
		{
			if (_friendInfo == null || IsInputLocked)
			{
				return;
			}
			// Rejecting an incoming application is blocked while an accept for the same account is
			// still waiting for an answer.
			if (!_friendInfo.IsMyApplying && CanvasFriendList.IsAcceptPending(_friendInfo.Account))
			{
				return; // 接受已送出尚在鎖定
			}
			// The owner is told first, then the request goes out: withdraw for the player's own
			// application, or decline (state false) for an incoming one.
			Cancel?.Invoke(_friendInfo);
			if (_friendInfo.IsMyApplying)
			{
				Singleton<ClientSend>.Inst.FriendApplyCancel(_friendInfo.Account);
			}
			else
			{
				Singleton<ClientSend>.Inst.FriendConfirmed(_friendInfo.Account, state: false);
			}
		}

		private void OnDetail()
		{
			if (_friendInfo == null || IsInputLocked)
			{
				return;
			}
			// The account is copied now because _friendInfo may change before the profile callback
			// runs.
			var account = _friendInfo.Account;
			Detail?.Invoke(_friendInfo);
			Singleton<LobbyCreate>.Inst.CloneUserProfile(() =>
			{
				Singleton<ClientSend>.Inst.ResultStatistics(account, 0, "FriendDetail");
			});
		}

		private void OnApply()
		{
			if (_friendInfo == null)
			{
				return;
			}
			Singleton<ClientSend>.Inst.FriendAdd(_friendInfo.Account);
		}

		private void OnConfirm()
		{
			// Checks run in this order: entry bound and incoming, no input lock, no accept already
			// pending, friend list not full, then TrySendAccept must succeed. Confirm fires only
			// when all of them pass.
			if (_friendInfo == null || _friendInfo.IsMyApplying || IsInputLocked)
			{
				return;
			}
			if (CanvasFriendList.IsAcceptPending(_friendInfo.Account))
			{
				return; // 同一筆已送出接受請求尚未收到回應
			}
			if (CanvasFriendList.IsFriendListFull)
			{
				CanvasFriendList.ShowFriendListFullTipAsync().Forget();
				return;
			}
			if (!CanvasFriendList.TrySendAccept(_friendInfo.Account))
			{
				return;
			}
			Confirm?.Invoke(_friendInfo);
		}
	}
}
