/*
 * Shows one incoming fight invite in a scroll list, with the inviter's nickname and a countdown
 * updated once per second until the invite's Timeup. Initialize finds child objects by name and
 * wires them to fields and click handlers. SetData stores the invite, and Refresh draws it and
 * starts the countdown. When the countdown reaches zero it raises Cancel, the same callback as the
 * cancel button, so owners treat a timeout and a decline alike. SetData, Refresh, Reset and
 * OnDisable each stop any running countdown first, which keeps at most one countdown per item.
 */
using System;
using System.Collections;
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
	public class InvitingItem : MonoBehaviour
	{
		private const int NickNameMinFontSize = 28;

		public Action Confirm;
		public Action Cancel;

		private Image _imgIcon;
		private Text _txtName;
		private Text _txtTime;

		private GameObject _btnConfirm;
		private GameObject _btnCancel;
		private FriendFightInviteNotifyInfo _inviteInfo;

		private Coroutine _countdownCoroutine;
		private const float CountdownStepSeconds = 1f;
		/// <summary>
		/// One static instance is shared by all items, so no new wait object is allocated on each
		/// tick.
		/// </summary>
		private static readonly WaitForSeconds _waitOneSecond = new WaitForSeconds(CountdownStepSeconds);

		protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

		public void Initialize(LoopScrollRect parentScrollRect)
		{
			_imgIcon = Utilities.Select(RootTransformCache, transform, "img_Icon").GetOrAddComponent<Image>();
			_txtName = Utilities.Select(RootTransformCache, transform, "txt_Name").GetOrAddComponent<Text>();
			Utilities.Select(RootTransformCache, transform, "btn_Icon").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnDetail;
			_btnCancel = Utilities.Select(RootTransformCache, transform, "btn_Cancel");
			_btnCancel.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnCancel;
			_btnConfirm = Utilities.Select(RootTransformCache, transform, "btn_Confirm");
			_txtTime = Utilities.Select(RootTransformCache, transform, "txt_timer").GetOrAddComponent<Text>();
			_btnConfirm.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnConfirm;
		}

		public void SetData(FriendFightInviteNotifyInfo info)
		{
			StopCountdownCoroutine();
			// Reset clears _inviteInfo, so it must run before the new invite is stored.
			Reset();
			_inviteInfo = info;
		}

		public void Refresh()
		{
			StopCountdownCoroutine();

			if (_inviteInfo == null)
			{
				if (_txtTime != null)
				{
					_txtTime.text = string.Empty;
				}

				return;
			}

			LegacyTextSingleLine.Set(_txtName, _inviteInfo.InviterPlayerNickname, NickNameMinFontSize);
			UpdateTimeCountdownText(ComputeRemainingSeconds(_inviteInfo.Timeup));

			// Unity cannot start a coroutine on an inactive object, so in that case only the
			// initial time text is shown.
			if (gameObject.activeInHierarchy)
			{
				_countdownCoroutine = StartCoroutine(CountdownRoutine());
			}
		}

		public void Reset()
		{
			StopCountdownCoroutine();
			_inviteInfo = null;
			if (_txtTime != null)
			{
				_txtTime.text = string.Empty;
			}
		}

		private void OnDisable()
		{
			StopCountdownCoroutine();
		}

		/// <summary>
		/// Timeup is in milliseconds and integer division truncates it: a Timeup of 1000010500 and
		/// a current time of 1000000 seconds give 1000010 - 1000000 - 1 = 9.
		/// </summary>
		private static long ComputeRemainingSeconds(long timeupMs)
		{
			return timeupMs / 1000 - DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1;
		}

		private void UpdateTimeCountdownText(long remaining)
		{
			if (_txtTime == null)
			{
				return;
			}

			// A negative remainder is shown as 0.
			_txtTime.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedStringFormat(
				"8262",
				remaining <= 0 ? 0 : remaining);
		}

		private IEnumerator CountdownRoutine()
		{
			while (_inviteInfo != null)
			{
				var remaining = ComputeRemainingSeconds(_inviteInfo.Timeup);
				UpdateTimeCountdownText(remaining);

				if (remaining <= 0)
				{
					// The handle is cleared before Cancel runs, so a stop call made by the handler
					// skips this routine, which is already ending.
					_countdownCoroutine = null;
					Cancel?.Invoke();
					yield break;
				}

				yield return _waitOneSecond;
			}
		}

		private void StopCountdownCoroutine()
		{
			if (_countdownCoroutine == null)
			{
				return;
			}

			StopCoroutine(_countdownCoroutine);
			_countdownCoroutine = null;
		}

		private void OnCancel()
		{
			Cancel?.Invoke();
		}

		private void OnDetail()
		{
		}

		private void OnConfirm()
		{
			Confirm?.Invoke();
		}
	}
}
