/*
 * Handles the acknowledgement for leaving the gacha room. Waiting ends only on a successful reply,
 * while MallRoom is told about the quit for the Library tab in every case, including failures.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 使用者離開轉蛋房ACK
    /// </summary>
    public class GachaUserQuitComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            GachaUserQuitInfo gachaUserQuitInfo = JsonUtility.FromJson<GachaUserQuitInfo>(data.ToString());
            if (gachaUserQuitInfo.e == 0 && string.IsNullOrEmpty(gachaUserQuitInfo.ErrString))
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            }
            MallRoom.OnQuitReceived(MallTab.Library);
        }
    }

    #region data
    [System.Serializable]
    public class GachaUserQuitInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
    }
    #endregion
}
