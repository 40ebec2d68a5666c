/*
 * Handles the club level table reply. After the error checks it caches the info and raises
 * SetLevelInfo with it.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    public class SocietiesLevelInfoComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesLevelPacketInfo>(data.ToString());

            if (info == null)
            {
                return;
            }

            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, info.s))
            {
                return;
            }

            // A missing List becomes an empty one, so the cache and SetLevelInfo listeners never
            // receive null rows.
            if (info.List == null)
            {
                info.List = new System.Collections.Generic.List<SocietiesLevelPacketRow>();
            }

            SocietiesCache.SetLevelInfo(info);

            SocietiesEvent.Trigger(SocietiesEventType.SetLevelInfo, levelInfo: info);
        }
    }
}
