/*
 * Handles a club shop list reply. Errors are shown and the reply is dropped. Otherwise a missing
 * List becomes empty, the reply is cached, and SetShopList fires with it on the club tab.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Lobby;

namespace Utility
{
	public class SocietiesShopListComment: IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = JsonUtility.FromJson<SocietiesShopListInfo>(data.ToString());
			if(info == null) {
				return;
			}

			if(SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, info.s)) {
				return;
			}

			if(info.List == null) {
				info.List = new System.Collections.Generic.List<SocietiesShopItemInfo>();
			}

			SocietiesCache.SetShopList(info);
			SocietiesShopEvent.Trigger(SocietiesShopEventType.SetShopList, null, info, null, SocietiesShopTab.Club);
		}
	}
}
