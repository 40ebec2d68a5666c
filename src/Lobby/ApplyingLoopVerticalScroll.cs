/*
 * Scroll container for the application list that initializes each new row and passes its Cancel
 * and Confirm on through its own actions.
 */
using System;
using PolyAndCode.UI;

namespace Lobby
{
	/// <summary>
	/// 「好友申請列表」的捲動容器，將列項的取消／確認事件轉送出去。
	/// </summary>
	public class ApplyingLoopVerticalScroll : FriendListLoopScrollBase<ApplyingItem>
	{
		public Action<FriendInfo> Cancel;
		public Action<FriendInfo> Confirm;

		protected override void OnCreateItem(ApplyingItem item)
		{
			item.Initialize(Scroll);
			item.Cancel = info => Cancel?.Invoke(info);
			item.Confirm = info => Confirm?.Invoke(info);
		}

		protected override void ProvideItemData(ApplyingItem item, FriendInfo data)
		{
			// The order matters: SetData clears the row, SetSearchMode(false) shows both buttons,
			// and Refresh then applies the entry's direction.
			item.SetData(data);
			item.SetSearchMode(false);
			item.Refresh();
		}
	}
}
