/*
 * Handles the packet with the player's own club info. It parses the packet and stops on an error.
 * It then sends the club prize ticket types to the server, caches the info, refreshes the lobby
 * red dot and raises SetMyInfo. The remaining guards decide whether to request the club room. That
 * request happens only when no club ID is on SelfInfo or in CacheData yet, the reply has a club,
 * and the player is neither in a club room nor entering one.
 */
using System.Collections.Generic;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    public class SocietiesInfoComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesMyInfo>(data.ToString());

            if (info == null)
            {
                return;
            }

            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, info.s))
            {
                return;
            }

            // 透過社團資料包上傳個人獎券類型
            var prizeTypes = new List<PrizesTypeItemInput>();

            // Each entry of the club prize type table becomes one input, so an empty table still
            // sends an empty list under the "Club" tag.
            foreach (var pair in PrizeTable.Inst.ClubPrizesTypeItemDictionary)
            {
                prizeTypes.Add(new PrizesTypeItemInput
                {
                    PrizeType = pair.Value.PrizeType,
                    TargetID = pair.Value.TargetID
                });
            }

            ClientSend.Inst.SelfPrizeType(prizeTypes, "Club");

            // The cache is set before SetMyInfo fires, so listeners that read SocietiesCache
            // during the event see this reply.
            SocietiesCache.SetMyInfo(info);

            SocietiesRoom.RefreshLobbyRedDot();

            SocietiesEvent.Trigger(SocietiesEventType.SetMyInfo, myInfo: info);

            // Each guard from here ends the club-room step: a club ID already on SelfInfo, no club
            // in this reply (ID 0 or below), or a club ID already cached.
            if (CacheData.Inst.SelfInfo != null && CacheData.Inst.SelfInfo.ClubID > 0)
            {
                return;
            }

            if (info.ClubID <= 0)
            {
                return;
            }

            if (CacheData.Inst.MyClubID > 0)
            {
                return;
            }

            // MyClubID is stored before the room checks, so a later info packet stops at the guard
            // above even when this one skips entry.
            CacheData.Inst.MyClubID = info.ClubID;

            // 只有登入/重啟後第一次拿到自己的社團 ID 時，才補進 club-room。
            // Lobby refresh 或本地 refresh 不應重新觸發 enter flow。
            if (CacheData.Inst.InClubRoom || CacheData.Inst.PendingClubEnter)
            {
                return;
            }

            ClientSend.Inst.ClubRoomObs(info.ClubID);
        }
    }
}
