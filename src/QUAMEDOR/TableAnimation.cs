/*
 * Handles the packet that starts the pre-battle table animation for group-style matches. A reply
 * with e equal to 0 and an empty ErrString is cached and forwarded to the animation listeners. Any
 * error reply is ignored without a message.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;

namespace QUAMEDOR {
public class TableAnimationComment : IPacketHandler {
    public void Process(JObject data) {
        var tableAnimation = data.ToObject<TableAnimation>();

        if (tableAnimation.e == 0 && string.IsNullOrEmpty(tableAnimation.ErrString)) {
            CacheData.Inst.TableAnimation = tableAnimation;
            // Club race matches reset their stored result and battle-started flag, raise the club
            // animation event, and return so the group path below does not also run.
            if ((RoomGameType)CacheData.Inst.GetCardGameType() ==
                RoomGameType.ClubRaceGroup)
            {
                CacheData.Inst.ClubRaceGroupResult = null;
                CacheData.Inst.ClubRaceGroupBattleStarted = false;
                ClubRaceGroupResultDataEvent.Trigger(ClubRaceGroupResultDataEventType.ResetData);
                ClubRaceGroupMatchEvent.Trigger(
                    ClubRaceGroupMatchEventType.StartTableAnimation, null, null, tableAnimation);
                return;
            }

            // Every other game type resets the qualifying result data and uses the group match
            // animation event.
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ResetQualifyingData);
            GroupMatchEvent.Trigger(GroupMatchEventType.StartTableAnimation, null, null, tableAnimation);
        }
    }
}

[Serializable]
public class TableAnimation {
    public int e;
    public string s = "";
    public string ErrString = "";
    public List<RoomGroupPlayerInfo> Players = new List<RoomGroupPlayerInfo>();
    public long Timeup;
    public int TimeDuration;
}
}
