/*
 * Handles an account-experience packet. Only when e is 0 and ErrString is empty is the parsed
 * AccountExp stored in CacheData and an account level update event raised.
 */
using Cysharp.Threading.Tasks;
using Lobby;
using Newtonsoft.Json.Linq;
using Utility;
using UnityEngine;

namespace Utility
{
    public class AccountExperienceComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            AccountExp info = JsonUtility.FromJson<AccountExp>(data.ToString());

            if (info.e == 0 && info.ErrString == "")
            {
                CacheData.Inst.AccountExp = info;
                AccountUpLvEvent.Trigger(AccountUpLvEventType.Update);
            }
        }
    }

    [System.Serializable]
    public class AccountExp
    {
        public int e = 0;
        public int BeforeExp = 0;
        public int AfterExp = 0;
        public int ExpGain = 0;
        public string ErrString = "";
    }
}
