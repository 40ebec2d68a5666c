/*
 * Stores rally progress replies in RelayCache. Replies that are null, carry an error, or have no
 * positive EventID are dropped without any notice.
 */
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;

namespace Utility
{
    // S2C relayinfo：拉力賽進度回包。
    public class SeasonactivityRelayinfoComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = UnityEngine.JsonUtility.FromJson<RelayInfoReply>(data.ToString());
            if (info == null || info.e != 0 || !string.IsNullOrEmpty(info.ErrString) || info.EventID <= 0)
                return;
            Singleton<RelayCache>.Inst.Set(info);
        }
    }

    /// <summary>
    /// Adds only the error fields, so one JsonUtility pass fills both the progress and the status.
    /// </summary>
    [System.Serializable]
    public class RelayInfoReply : RelayProgress
    {
        public int e;
        public string ErrString;
    }
}
