/*
 * Popup that shows one account found by ID search, with buttons to send a friend application or
 * close. Initialize runs once to wire buttons and start hidden. Show fills the labels and scales
 * the card in with DOTween. Hide scales it out, waits for the tween as a UniTask and then
 * deactivates the object. ShowAddComplete hides the apply button, and Show turns it back on next
 * time.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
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
	/// 「帳號 ID 查詢」的搜尋結果彈窗。btn_Background 與 btn_Cancel 關閉彈窗；暱稱、帳號 ID 由搜尋結果填入，
	/// btn_Apply 為「送出好友申請」、btn_Icon 為「好友資訊」。
	/// </summary>
	public class ApplyingItemPopup : MonoBehaviour
	{
		private const int NickNameMinFontSize = 30;
		protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
		private Text _txtName;
		private Text _txtAccount;
		private GameObject _btnApply;
		private GameObject _btnCancel;
		private FriendInfo _friendInfo;
		private CharacterScale _characterScale;
		private RectTransform _applyingItemRect;
		// 彈入 OutBack 0.35s、縮出 InBack 0.25s
		private const float EnterDuration = 0.35f;
		private const float ExitDuration = 0.25f;

		/// <summary>
		/// 初始化 Popup（只呼叫一次）。
		/// </summary>
		public void Initialize()
		{
			_txtName = Utilities.Select(RootTransformCache, transform, "txt_Name").GetOrAddComponent<Text>();
			_txtAccount = Utilities.Select(RootTransformCache, transform, "txt_Account").GetOrAddComponent<Text>();
			_btnApply = Utilities.Select(RootTransformCache, transform, "btn_Apply");
			_btnCancel = Utilities.Select(RootTransformCache, transform, "btn_Cancel");
			_btnApply.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnApply;
			_btnCancel.GetOrAddComponent<ClickEventWithSound>().OnClickCall = Hide;
			Utilities.Select(RootTransformCache, transform, "btn_Icon").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnDetail;
			Utilities.Select(RootTransformCache, transform, "btn_Background").GetOrAddComponent<ClickEventWithSound>().OnClickCall = Hide;
			var applyingItem = Utilities.Select(RootTransformCache, transform, "ApplyingItem");
			_characterScale = applyingItem.GetOrAddComponent<CharacterScale>();
			_applyingItemRect = applyingItem.GetComponent<RectTransform>();
			_characterScale.Initialization();
			// Starting hidden means a Hide call made before Show returns at once because of the
			// activeSelf check.
			gameObject.SetActive(false);
		}

		/// <summary>
		/// 顯示查詢結果並播放彈入動畫。
		/// </summary>
		/// <param name="info">要顯示的好友資訊（不得為 null）。</param>
		public void Show(FriendInfo info)
		{
			_friendInfo = info;
			LegacyTextSingleLine.Set(_txtName, info.NickName, NickNameMinFontSize);
			_txtAccount.text = "ID: " + info.Account;
			// Turned back on every time because ShowAddComplete hides it for the current result.
			_btnApply.SetActive(true);
			gameObject.SetActive(true);
			PlayEnterAnimation();
		}

		/// <summary>
		/// 關閉彈窗：彈窗縮小後關閉。
		/// </summary>
		public void Hide()
		{
			// Skips the exit animation when the popup is already inactive.
			if (!gameObject.activeSelf)
			{
				return;
			}
			HideAsync().Forget();
		}

		public void ShowAddComplete()
		{
			_btnApply.SetActive(false);
		}

		/// <summary>
		/// 縮放彈出：由 scale=0 漸進至 scale=1，緩動 OutBack。
		/// </summary>
		private void PlayEnterAnimation()
		{
			if (_applyingItemRect == null)
			{
				return;
			}
			// Stops any tween still running on the card before its scale is reset to zero.
			_applyingItemRect.DOKill();
			_applyingItemRect.localScale = Vector3.zero;
			_applyingItemRect.DOScale(Vector3.one, EnterDuration).SetEase(Ease.OutBack);
		}

		/// <summary>
		/// 縮小消失：由當前 scale 漸進至 scale=0，緩動 InBack。
		/// 動畫結束後關閉 GameObject。
		/// </summary>
		private async UniTaskVoid HideAsync()
		{
			if (_applyingItemRect != null)
			{
				_applyingItemRect.DOKill();
				// Tied to the destroy token so the await ends if the popup is destroyed during the
				// tween.
				await _applyingItemRect.DOScale(Vector3.zero, ExitDuration).SetEase(Ease.InBack)
					.ToUniTask(cancellationToken: SafeGetDestroyToken());
			}
			gameObject.SetActive(false);
		}

		/// <summary>
		/// GetCancellationTokenOnDestroy can throw MissingReferenceException for a destroyed
		/// object; an already-cancelled token is returned instead.
		/// </summary>
		private System.Threading.CancellationToken SafeGetDestroyToken()
		{
			try
			{
				return this.GetCancellationTokenOnDestroy();
			}
			catch (MissingReferenceException)
			{
				return new System.Threading.CancellationToken(true);
			}
		}

		private void OnApply()
		{
			// When the friend list is full, a tip is shown and the popup stays open without
			// sending anything.
			if (CanvasFriendList.IsFriendListFull)
			{
				CanvasFriendList.ShowFriendListFullTipAsync().Forget();
				return;
			}
			// Closes first, then sends the application for the account from the last Show.
			Hide();
			Singleton<ClientSend>.Inst.FriendAdd(_friendInfo.Account);
		}

		private void OnDetail()
		{
			// Only sends the statistics request for the shown account; the popup itself stays
			// open.
			Singleton<ClientSend>.Inst.ResultStatistics(_friendInfo.Account, 0, "FriendDetail");
		}
	}
}
