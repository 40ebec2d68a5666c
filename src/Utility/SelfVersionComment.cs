/*
 * Stores the self-version reply in CacheData only when it succeeds. A failed reply is ignored,
 * which leaves any earlier stored info in place.
 */
using Newtonsoft.Json.Linq;
using Utility.Singleton;

namespace Utility
{
    public class SelfVersionComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = UnityEngine.JsonUtility.FromJson<SelfVersionInfo>(data.ToString());
            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                Singleton<CacheData>.Inst.SelfVersionInfo = info;
            }
        }
    }

    [System.Serializable]
    public class SelfVersionInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
    }
}
