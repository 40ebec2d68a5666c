/*
 * Handles the character|defaultVersion reply. It logs and drops a reply that is null or has a
 * nonzero e or an error string. Otherwise it passes the default character list on through
 * LobbyEvent.DefaultsVersion.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 角色預設機體回應（新手命名流程）：把預設角色清單交給 LobbyEvent.DefaultsVersion 的聽眾。
    /// </summary>
    public class CharacterDefaultVersionComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = data.ToObject<CharacterDefaultVersionInfo>();
            if (info == null || info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogWarning($"[CharacterDefaultVersion] e:{info?.e} ErrString:{info?.ErrString}");
                return;
            }
            LobbyEvent.Trigger(LobbyEventType.DefaultsVersion, defaultsVersion: info.DefaultsVersion);
        }
    }
}
