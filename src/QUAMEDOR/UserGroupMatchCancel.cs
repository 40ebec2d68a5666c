/*
 * Handles the reply to cancelling a group match. A reply counts as failed when e is nonzero,
 * ErrString is set or IsOk is false. Analytics record only successful cancels.
 */
using System;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;

namespace QUAMEDOR {
public class UserGroupMatchCancelComment : IPacketHandler {
    public void Process(JObject data) {
        var userGroupMatchCancel = data.ToObject<UserGroupMatchCancel>();
        var isFail = userGroupMatchCancel.e != 0 || !string.IsNullOrEmpty(userGroupMatchCancel.ErrString) ||
                     !userGroupMatchCancel.IsOk;
        if (!isFail)
        {
            AnalyticsBattleTracker.OnMatchCancelled();
        }
        // Club race and group listeners both get Cancel or CancelFail, and normal match listeners
        // get OnMatchCancel whatever the outcome. Example: e = 0, an empty ErrString and IsOk
        // false give CancelFail.
        var finalType = isFail ? ClubRaceGroupMatchEventType.CancelFail : ClubRaceGroupMatchEventType.Cancel;
        var groupFinalType = isFail ? GroupMatchEventType.CancelFail : GroupMatchEventType.Cancel;
        ClubRaceGroupMatchEvent.Trigger(finalType, null, null, null);
        GroupMatchEvent.Trigger(groupFinalType, null, null, null);
        NormalMatchEvent.Trigger(NormalMatchEventType.OnMatchCancel, null);
    }
}

[Serializable]
public class UserGroupMatchCancel {
    public int e;
    public string s = "";
    public string ErrString = "";
    public bool IsOk;
}
}
