/*
 * Application-list tab. Initialize finds the scroll and count label, initializes the given popup
 * and shows a count of zero. Set rebuilds one combined row list and count, and the search-result
 * methods pass straight through to the popup.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace Lobby
{
	/// <summary>
	/// 「好友申請列表」分頁：顯示待確認與自己送出的申請數量與清單，並管理帳號 ID 查詢結果彈窗。
	/// </summary>
	public class ApplyingView : MonoBehaviour
	{
		public ApplyingLoopVerticalScroll LoopVerticalScroll;
		private Text _txtApplyingCount;
		protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
		/// <summary>
		/// One list is reused and handed to the scroll on every Set.
		/// </summary>
		private readonly List<FriendInfo> _rows = new List<FriendInfo>();
		private ApplyingItemPopup _applyingItemPopup;

		public void Initialize(ApplyingItemPopup popup)
		{
			LoopVerticalScroll = Utilities.Select(RootTransformCache, transform, "ApplyingLoopVerticalScroll").GetOrAddComponent<ApplyingLoopVerticalScroll>();
			_txtApplyingCount = Utilities.Select(RootTransformCache, transform, "txt_ApplyingCount").GetOrAddComponent<Text>();
			LoopVerticalScroll.Initialization();
			_applyingItemPopup = popup;
			_applyingItemPopup.Initialize();
			SetCount();
		}

		/// <summary>
		/// 更新「好友申請列表」：先列出待確認的申請，再列出自己送出的申請，並更新數量。
		/// </summary>
		/// <param name="toBeConfirmed">待確認的好友申請名單。</param>
		/// <param name="myApplyings">自己送出的申請名單。</param>
		public void Set(List<FriendInfo> toBeConfirmed = null, List<FriendInfo> myApplyings = null)
		{
			// Incoming applications come first, then the player's own, and null lists are skipped.
			// For example, 3 incoming and 2 own give 5 rows and a count of 5.
			_rows.Clear();
			if (toBeConfirmed != null)
			{
				_rows.AddRange(toBeConfirmed);
			}
			if (myApplyings != null)
			{
				_rows.AddRange(myApplyings);
			}
			SetCount(_rows.Count);
			LoopVerticalScroll.SetListBank(_rows);
		}

		/// <summary>
		/// 顯示查詢結果（帳號 ID 查詢）。
		/// </summary>
		public void ShowSearchResult(FriendInfo info)
		{
			_applyingItemPopup.Show(info);
		}

		public void HideSearchResult()
		{
			_applyingItemPopup.Hide();
		}

		public void ShowAddComplete()
		{
			_applyingItemPopup.ShowAddComplete();
		}

		private void SetCount(int reviewCount = 0)
		{
			// The count is formatted into localized string "8106".
			_txtApplyingCount.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedStringFormat("8106", reviewCount);
		}
	}
}
