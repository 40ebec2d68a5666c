/*
 * Caches the player's icon list on a successful reply. If the player's current icon ID is not six
 * digits long, it switches to the first listed icon. The change is applied locally and sent to the
 * server with the "Auto" tag.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class IconListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            IconListInfo info = JsonUtility.FromJson<IconListInfo>(data.ToString());

            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                Singleton<CacheData>.Inst.IconListInfo = new IconListInfo();
                Singleton<CacheData>.Inst.IconListInfo = info;

                // The check is on the decimal text length. For example, 123456 is kept, while 1234
                // or -1 is replaced by Icons[0].ID.
                if (Singleton<CacheData>.Inst.SelfInfo.Icon.ToString().Length != 6 || Singleton<CacheData>.Inst.SelfInfo.Icon == -1)
                {
                    // With an empty icon list the current icon stays as it is, and nothing is
                    // sent.
                    if (Singleton<CacheData>.Inst.IconListInfo.Icons.Count > 0)
                    {
                        Singleton<CacheData>.Inst.SelfInfo.Icon = Singleton<CacheData>.Inst.IconListInfo.Icons[0].ID;
                        Singleton<ClientSend>.Inst.SelfIcon(Singleton<CacheData>.Inst.IconListInfo.Icons[0].ID, "Auto");
                    }
                }
            }
        }
    }

    [Serializable]
    public class IconListInfo
    {
        public int e;
        public string s;

        public List<IconInfo> Icons;

        public string ErrString = "";
    }

    [Serializable]
    public class IconInfo
    {
        public int ID;
    }
}
