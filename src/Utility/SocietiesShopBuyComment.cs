/*
 * Handles a club shop purchase reply, where the order of the checks decides which event fires.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Lobby;

namespace Utility
{
	public class SocietiesShopBuyComment: IPacketHandler
	{
		private const int ErrShelfRemoved = 420111;

		public void Process(JObject data)
		{
			if(!(JsonUtility.FromJson<SocietiesShopBuyInfo>(data.ToString()) is SocietiesShopBuyInfo info)) {
				return;
			}

			// These two codes both fire ShelfChanged, and no error is shown for them.
			if(info.e == 420513 || info.e == ErrShelfRemoved) {
				SocietiesShopEvent.Trigger(SocietiesShopEventType.ShelfChanged, null, null, null, SocietiesShopTab.Club);
				return;
			}

			// These failures pass the reply along; only 420102 also shows its reason.
			if(info.e == 420702 || info.e == 420102) {
				SocietiesShopEvent.Trigger(SocietiesShopEventType.BuyFailed, null, null, info, SocietiesShopTab.Club);
				if(info.e == 420102) {
					SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, "");
				}
				return;
			}

			// Any other error is shown, and BuyFailed fires without the reply, unlike for the two
			// codes above.
			if(SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, "")) {
				SocietiesShopEvent.Trigger(SocietiesShopEventType.BuyFailed, null, null, null, SocietiesShopTab.Club);
				return;
			}

			// On success, SetShopBuy always gets a non-null Awards list.
			if(info.Awards == null) {
				info.Awards = new System.Collections.Generic.List<SocietiesAwardInfo>();
			}

			SocietiesShopEvent.Trigger(SocietiesShopEventType.SetShopBuy, null, null, info, SocietiesShopTab.Club);
		}
	}
}
