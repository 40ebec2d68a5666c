/*
 * Defines the visibility response and the handlers that parse academy|info and academy|visibility
 * packets with JsonUtility. Each handler logs any error code or message, then forwards every
 * packet, failed or not, to AcademyInfo.Packet when it is set.
 */
using Utility;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace Lobby
{
    /// <summary>AcademyVisibility 封包 — 公開 / 不公開我的學院</summary>
    [System.Serializable]
    public class AcademyVisibilityPacket
    {
        public int e;
        public string ErrString = "";
        public bool IsPublic;
    }
    #region COMMENT
    /// <summary>academy|info 回包處理。</summary>
    public class AcademyInfoComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            // JsonUtility keeps field initializers for absent keys, so a missing TitleID stays -1
            // in the parsed packet.
            AcademyInfoPacket packet = JsonUtility.FromJson<AcademyInfoPacket>(data.ToString());
            if (packet.e != 0 || !string.IsNullOrEmpty(packet.ErrString))
                Debug.LogError($"[AcademyInfo] academy|info error e={packet.e} ErrString={packet.ErrString} s={packet.s}");
            AcademyInfo.Packet?.OnInfo(packet);
        }
    }

    /// <summary>academy|visibility 回包處理。</summary>
    public class AcademyVisibilityComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            AcademyVisibilityPacket packet = JsonUtility.FromJson<AcademyVisibilityPacket>(data.ToString());
            if (packet.e != 0 || !string.IsNullOrEmpty(packet.ErrString))
                Debug.LogError($"[AcademyInfo] academy|visibility error e={packet.e} ErrString={packet.ErrString}");
            AcademyInfo.Packet?.OnVisibility(packet);
        }
    }
    #endregion
}
