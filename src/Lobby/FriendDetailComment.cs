/*
 * Handles the server's answer to an account search. The JSON is parsed into FriendDetailInfo and
 * checked in this order: server error, already a friend, on the blacklist. Only when all three
 * pass is FriendDetailEvent SetFriendDetailInfo raised with the details. Each failure shows an OK
 * message box, waits for the reply and then closes it.
 */
using System;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
	/// <summary>
	/// 處理 FriendDetailComment：伺服器回傳好友詳情。成功時觸發 FriendDetailEvent(SetFriendDetailInfo)；
	/// 已是好友時顯示 MSG_ALREADY_FRIEND、在黑名單中時顯示 MSG_IN_BLACKLIST、其餘錯誤時顯示 MSG_NOT_FOUND，
	/// 皆以 MessageBox 顯示，確認後關閉。
	/// </summary>
	public class FriendDetailComment : IPacketHandler
	{
		private static string MSG_ALREADY_FRIEND => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8103");
		private static string MSG_IN_BLACKLIST => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8104");
		private static string MSG_NOT_FOUND => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8105");
		private static string TITLE_SEARCH_SUCCESS => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8229");
		private static string TITLE_SEARCH_FAILED => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8329");

		public void Process(JObject data)
		{
			// The JObject is turned back into text so Unity's JsonUtility can fill the
			// serializable fields by name.
			FriendDetailInfo info = JsonUtility.FromJson<FriendDetailInfo>(data.ToString());
			MonoSingleton<LobbyServiceLocator>.Inst.TryGetService(out CanvasFriendList canvasFriendList);
			// A nonzero e or any ErrString text counts as failure and leads to the not-found
			// message.
			if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
			{
				FailAddFriend(info.e, info.ErrString);
				return;
			}
			// If CanvasFriendList is not registered, the friend check is skipped.
			if (canvasFriendList != null && canvasFriendList.IsFriend(info.Detail.Account))
			{
				FailAddFriend(isAlreadyFriend: true);
				return;
			}
			var blackList = Singleton<CacheData>.Inst.BlackList;
			// Comparing with true also covers a null blacklist, which counts as not listed.
			if (blackList?.Exists(b => b.Account == info.Detail.Account) == true)
			{
				FailAddFriend(isBlacklisted: true);
				return;
			}
			FriendDetailEvent.Trigger(FriendDetailEventType.SetFriendDetailInfo, info.Detail);
		}

		private void FailAddFriend(int errorCode = 0, string errorMessage = "", bool isAlreadyFriend = false,
			bool isBlacklisted = false)
		{
			string content;
			string title;
			// "Already friend" and "blacklisted" use the search-success title because the account
			// was found; every other failure uses the failed title.
			if (isAlreadyFriend)
			{
				content = MSG_ALREADY_FRIEND;
				title = TITLE_SEARCH_SUCCESS;
			}
			else if (isBlacklisted)
			{
				content = MSG_IN_BLACKLIST;
				title = TITLE_SEARCH_SUCCESS;
			}
			else
			{
				content = MSG_NOT_FOUND;
				title = TITLE_SEARCH_FAILED;
			}
			ShowMessageBoxAsync(content, title).Forget();
		}

		private async UniTask ShowMessageBoxAsync(string content, string title)
		{
			// The message box service is looked up again after the reply so the same window can be
			// closed.
			var box = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindow(title,
				content);
			await box.GetReplyAsync();
			MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().Close(box);
		}
	}

	[Serializable]
	public class FriendDetailInfo
	{
		public int e;
		public string s;
		public DetailInfo Detail;
		public string ErrString = "";
	}

	[Serializable]
	public class DetailInfo
	{
		public string Account;
		public string AvatarUrl;
		public int Icon;
		public int IconFrame;
		public string NickName;
		public string GuildName;
		public int Win;
		public int Lose;
	}
}
