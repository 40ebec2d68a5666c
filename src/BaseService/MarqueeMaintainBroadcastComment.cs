/*
 * Handles a maintenance broadcast packet. It syncs ServerSchedule to the packet's server time,
 * then either cancels or registers the maintenance window for that MarqueeID. It then raises the
 * matching MarqueeMaintainBroadcastEvent.
 */
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;

namespace BaseService
{
    /// <summary>
    /// 系統維護公告：校正伺服器時間，登記（或取消）維護時段給 ServerSchedule，並通知跑馬燈。
    /// </summary>
    public class MarqueeMaintainBroadcastComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = data.ToObject<MarqueeMaintainBroadcastInfo>();
            // A packet that fails to deserialize is ignored without syncing the time.
            if (info == null) return;

            // The time is synced in both branches, before the window is set or cancelled.
            Singleton<ServerSchedule>.Inst.SyncServerTime(info.ServerTime);
            if (info.IsCancel)
            {
                Singleton<ServerSchedule>.Inst.CancelMaintain(info.MarqueeID);
                // The cancel event still carries the packet's start and end times.
                MarqueeMaintainBroadcastEvent.Trigger(MarqueeMaintainBroadcastEventType.CancelMarqueeMaintainBroadcast, info, info.StartTime, info.EndTime);
                return;
            }

            Singleton<ServerSchedule>.Inst.SetMaintain(info.MarqueeID, info.StartTime, info.EndTime);
            MarqueeMaintainBroadcastEvent.Trigger(MarqueeMaintainBroadcastEventType.SetMarqueeMaintainBroadcastInfo, info, info.StartTime, info.EndTime);
        }
    }
}
