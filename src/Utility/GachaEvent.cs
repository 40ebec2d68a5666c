/*
 * Gacha notification payload broadcast through EventMGR. Trigger fills a single static instance
 * with the given type and data, then sends it. Every field is rewritten on each call, so arguments
 * that are not passed arrive as null or 0 rather than keeping values from an earlier event, and
 * listeners tell events apart by Type.
 */
using System.Collections.Generic;

namespace Utility
{
	public struct GachaEvent
	{
		public GachaEventType Type;
		public GachaUserSpinInfo GachaUserSpinInfo;
		public string ResultLevel;
		public string InfomationMessage;

		public int ExchangeSwitchMainID;

		public List<GachapooluserExchangelistData> GachapooluserExchangelistDatas;

		public GachapooluserExchangeuseInfo GachapooluserExchangeuseInfo;

		public GachaExchangeClass GachaExchangeClass;

		public GachaInformationInfo GachaInformationInfo;

		public int OneSpinCost;

		public int TenSpinCost;

		public string PoolType;
		public int PoolID;

		/// <summary>
		/// A shared instance reused by every Trigger call instead of building a new struct for each
		/// event.
		/// </summary>
		static GachaEvent _event;

		public static void Trigger(GachaEventType type, GachaUserSpinInfo gachaUserSpinInfo = null, string resultLevel = null, string infomationMessage = null, int exchangeSwitchMainID = 0, List<GachapooluserExchangelistData> gachapooluserExchangelistDatas = null, GachapooluserExchangeuseInfo gachapooluserExchangeuseInfo = null, 
			GachaExchangeClass gachaExchangeClass = null, GachaInformationInfo gachaInformationInfo = null, int oneSpinCost = 0, int tenSpinCost = 0, 
			string poolType = null, int poolID = 0)
		{
			_event.Type = type;

			_event.GachaUserSpinInfo = gachaUserSpinInfo;
			_event.ResultLevel = resultLevel;
			_event.InfomationMessage = infomationMessage;
			
			_event.ExchangeSwitchMainID = exchangeSwitchMainID;
			_event.GachapooluserExchangelistDatas = gachapooluserExchangelistDatas;
			_event.GachapooluserExchangeuseInfo = gachapooluserExchangeuseInfo;

			_event.GachaExchangeClass = gachaExchangeClass;
			_event.GachaInformationInfo = gachaInformationInfo;

			_event.OneSpinCost = oneSpinCost;
			_event.TenSpinCost = tenSpinCost;

			_event.PoolType = poolType;
			_event.PoolID = poolID;

			// Sent only after every field has been assigned, so the notification carries this
			// call's data alone.
			Utility.Event.EventMGR.SendNotify(_event);
		}
	}
}
