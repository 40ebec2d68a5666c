/*
 * Serializable payload classes for character init, life, power and state messages. Singletons turn
 * a Newtonsoft JObject into one of these classes by writing it to a JSON string and parsing that
 * with Unity's JsonUtility. JsonUtility fills only public fields whose names match the JSON keys,
 * so the field names here must match the incoming keys.
 */
using System.Collections.Generic;
using Utility;

namespace GameCharacter
{
    [System.Serializable]
    public class GameCharacterInit
    {
        public string ErrSting    = "";
        public string NickName    = "";
        public int    e;
        public int    Icon;
        public float  HP;
        public float  Shield;
    }

    [System.Serializable]
    public class GameCharacterLife
    {
        public string ErrSting    = "";
        public int    e;
        public float  HP;
        public float  Shield;
    }

    [System.Serializable]
    public class GameCharacterPower
    {
        public string ErrSting    = "";
        public int    e;
        public int    PowerType;
        public float  Percent;
    }

    [System.Serializable]
    public class GameCharacterStates
    {
        public string                     ErrSting    = "";
        public int                        e;
        /// <summary>
        /// Starts as an empty list, not null.
        /// </summary>
        public List<GameCharacterState> States = new List<GameCharacterState>();
    }

    [System.Serializable]
    public class GameCharacterState
    {
        public int Type;
        public int Count;
        public float    Time;
    }

    public class GameCharacterLifeComment : Utility.Singleton.Singleton<GameCharacterLifeComment>
    {
        // 角色目前Old HP/Shield
        public GameCharacterLife ProcessData(Newtonsoft.Json.Linq.JObject data)
        {
            // The JObject is rendered to text and parsed again, because JsonUtility reads only
            // strings.
            return UnityEngine.JsonUtility.FromJson<GameCharacterLife>(data.ToString());
        }
    }

    public class GameCharacterPowerComment : Utility.Singleton.Singleton<GameCharacterPowerComment>
    {
        public GameCharacterPower ProcessData(Newtonsoft.Json.Linq.JObject data)
        {
            return UnityEngine.JsonUtility.FromJson<GameCharacterPower>(data.ToString());
        }
    }

    public class PlayerInitComment : Utility.Singleton.Singleton<PlayerInitComment>
    {
        public GameCharacterInit ProcessData(Newtonsoft.Json.Linq.JObject data)
        {
            return UnityEngine.JsonUtility.FromJson<GameCharacterInit>(data.ToString());
        }
    }

    /// <summary>
    /// Uses the same parse and the same GameCharacterInit type as PlayerInitComment.
    /// </summary>
    public class UserInitComment : Utility.Singleton.Singleton<UserInitComment>
    {
        public GameCharacterInit ProcessData(Newtonsoft.Json.Linq.JObject data)
        {
            return UnityEngine.JsonUtility.FromJson<GameCharacterInit>(data.ToString());
        }
    }
}
