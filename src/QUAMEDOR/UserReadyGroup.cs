/*
 * Handles the server's answer to a ready request in a group match. The reply goes to either the
 * club race or the group match listeners, chosen by the cached game type. A nonzero e, a set
 * ErrString or IsOk false counts as failure and maps to ReadyRejected; anything else maps to
 * OnReady.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;
using Lobby;

namespace QUAMEDOR {
public class UserReadyGroupComment : IPacketHandler {
    public void Process(JObject data) {
        var userReadyGroup = data.ToObject<UserReadyGroup>();
        var isClubRaceGroup = CacheData.Inst.GetCardGameType() == (int)RoomGameType.ClubRaceGroup;
        // The reply object itself is passed along in both branches, so listeners receive
        // CharacterSortIDs and FinalSortID with it.
        if (userReadyGroup.e != 0 || !string.IsNullOrEmpty(userReadyGroup.ErrString) || !userReadyGroup.IsOk) {
            if (isClubRaceGroup)
            {
                ClubRaceGroupMatchEvent.Trigger(ClubRaceGroupMatchEventType.ReadyRejected, null, userReadyGroup);
            }
            else
            {
                GroupMatchEvent.Trigger(GroupMatchEventType.ReadyRejected, null, userReadyGroup);
            }
        } else {
            if ((RoomGameType)CacheData.Inst.GetCardGameType() ==
                RoomGameType.ClubRaceGroup)
            {
                ClubRaceGroupMatchEvent.Trigger(ClubRaceGroupMatchEventType.OnReady, null, userReadyGroup);
            }
            else
            {
                GroupMatchEvent.Trigger(GroupMatchEventType.OnReady, null, userReadyGroup);
            }
        }
    }
}

[Serializable]
public class UserReadyGroup {
    public int e;
    public string s = "";
    public string ErrString = "";
    public bool IsOk;
    public List<int> CharacterSortIDs = new List<int>();
    public List<int> FinalSortID = new List<int>();
}
}
