/*
 * Parses the self-character reply into SelfCharacterInfo, whose fields carry the error code, the
 * context, the character ID and an OK flag.
 */
using Utility;

namespace Utility
{
    public class SelfCharacterComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            UnityEngine.JsonUtility.FromJson<SelfCharacterInfo>(data.ToString());
        }
    }

    [System.Serializable]
    public class SelfCharacterInfo
    {
        public int e;
        public string s;
        public int CharacterID;
        public bool IsOK;
        public string ErrString = "";
    }
}
