/*
 * Handles the reply to cancelling a normal match: successful cancels are recorded in analytics and
 * normal match listeners are notified.
 */
using System;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;

namespace QUAMEDOR {
public class UserNormalMatchCancelComment : IPacketHandler {
    private const int ErrAlreadyWaitReady = 400402;
    private const int ErrAlreadySendReady = 400403;

    public void Process(JObject data) {
        var userNormalMatchCancel = data.ToObject<UserNormalMatchCancel>();
        // These two codes end processing without raising any event, so listeners receive no cancel
        // notification.
        if (userNormalMatchCancel.e == ErrAlreadyWaitReady ||
            userNormalMatchCancel.e == ErrAlreadySendReady)
        {
            return;
        }
        // Unlike the group cancel, IsOk is not part of the failure test, and OnMatchCancel is
        // raised for both success and failure.
        var isFail = userNormalMatchCancel.e != 0 ||
                     !string.IsNullOrEmpty(userNormalMatchCancel.ErrString);
        if (!isFail)
        {
            AnalyticsBattleTracker.OnMatchCancelled();
        }
        NormalMatchEvent.Trigger(NormalMatchEventType.OnMatchCancel, null);
    }
}

[Serializable]
public class UserNormalMatchCancel {
    public int e;
    public string s = "";
    public string ErrString = "";
    public bool IsOk;
}
}
