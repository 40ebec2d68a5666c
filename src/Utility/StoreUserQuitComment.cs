/*
 * Handles the store quit reply. Waiting ends only on success, while MallRoom.OnQuitReceived for
 * the Store tab runs on every reply.
 */
using Newtonsoft.Json.Linq;
using Utility;

namespace Utility
{
    public class StoreUserQuitComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            StoreUserQuitInfo info = UnityEngine.JsonUtility.FromJson<StoreUserQuitInfo>(data.ToString());
            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            }

            MallRoom.OnQuitReceived(MallTab.Store);
        }
    }

    [System.Serializable]
    public class StoreUserQuitInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
    }
}
