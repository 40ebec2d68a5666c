/*
 * Three packet handlers for blacklist replies parse the JSON with Unity's JsonUtility into a
 * matching info class, log and stop on an error, and otherwise act on the reply. After an add, the
 * friend list is refreshed and a fresh blacklist list is requested; after a delete, only the list
 * is requested. The list reply replaces the cached blacklist and raises a BlackListUpdate
 * friend-list event.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Lobby
{
	public class BlacklistAddComment : IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = JsonUtility.FromJson<BlacklistAddInfo>(data.ToString());
			// A reply counts as failed if e is non-zero or ErrString is non-empty; either one
			// alone is enough.
			if (info.e != 0 || info.ErrString != "")
			{
				Debug.LogError(string.Format("e:{0} ErrString:{1}", info.e, info.ErrString));
				return;
			}

			// Adding a player to the blacklist can change the friend list too, so both lists are
			// requested again.
			FriendListRefresher.Request();
			Singleton<ClientSend>.Inst.BlacklistList("");
		}
	}

	[System.Serializable]
	public class BlacklistAddInfo
	{
		public int e;
		public string s;

		public bool IsOk;
		/// <summary>
		/// Initialized empty so that the success check passes when no error text is set.
		/// </summary>
		public string ErrString = "";
	}

	public class BlacklistComment : IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = JsonUtility.FromJson<BlacklistInfo>(data.ToString());
			if (info.e != 0 || info.ErrString != "")
			{
				Debug.LogError(string.Format("e:{0} ErrString:{1}", info.e, info.ErrString));
				return;
			}

			// The cache is replaced before the event fires, so listeners read the new list.
			Singleton<CacheData>.Inst.BlackList = info.BlackList;
			FriendListEvent.Trigger(FriendListEventType.BlackListUpdate);
		}
	}

	[System.Serializable]
	public class BlacklistInfo
	{
		public int e;
		public string s;
		public System.Collections.Generic.List<BlacklistPlayerInfo> BlackList;

		public string ErrString = "";
	}

	[System.Serializable]
	public class BlacklistPlayerInfo
	{
		public string Account;
		public string AvatarUrl;
		public int Icon;
		public int IconFrame;
		public string NickName;
		public string GuildName;
		public long CreateTime;
	}

	public class BlacklistDeleteComment : IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = JsonUtility.FromJson<BlacklistDeleteInfo>(data.ToString());
			if (info.e != 0 || info.ErrString != "")
			{
				Debug.LogError(string.Format("e:{0} ErrString:{1}", info.e, info.ErrString));
				return;
			}

			// The list is requested again so the cache and the BlackListUpdate event reflect the
			// removal.
			Singleton<ClientSend>.Inst.BlacklistList("");
		}
	}

	[System.Serializable]
	public class BlacklistDeleteInfo
	{
		public int e;
		public string s;

		public bool IsOk;
		public string ErrString = "";
	}
}
