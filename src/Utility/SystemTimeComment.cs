/*
 * Forwards the server time packet to the ServerTimeStamp service. A packet whose c is 0, including
 * one without a c field, is ignored.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Public.Tools;

namespace Utility
{
    public class SystemTimeComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            string dataStr = data.ToString();
            SystemTimeInfo info = JsonUtility.FromJson<SystemTimeInfo>(dataStr);
            if(info.c == 0)
                return;
            GeneralServiceLocator.Inst.GetService<ServerTimeStamp>().SystemTime(info);
        }
    }

    [System.Serializable]
    public class SystemTimeInfo
    {
        public long c;
    }
}
