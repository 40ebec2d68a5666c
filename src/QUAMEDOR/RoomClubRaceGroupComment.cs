/*
 * Handles the server's reply to a club race group match request. A successful reply sets the
 * cached game type to ClubRaceGroup and clears the buff, board and skin caches. It then stores the
 * match and raises the ready canvas. A failed reply hides the match canvas and shows an error tip
 * unless the code is 333. It then sends the player to the league page or to the lobby, depending
 * on the RaceGroupMatchFromSocieties flag.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;

namespace QUAMEDOR {
public class RoomClubRaceGroupComment : IPacketHandler {
    public void Process(JObject data)
    {
        var roomGroupMatch = data.ToObject<RoomGroupMatch>();
        // When TryRetry returns true the packet counts as handled. The callback it is given
        // reports a failure with code -1 and no text, which takes the generic error path below.
        if (Utility.MatchRetry.TryRetry(roomGroupMatch.e, () => HandleError(-1, "")))
        {
            return;
        }
        if (roomGroupMatch.e != 0 || !string.IsNullOrEmpty(roomGroupMatch.ErrString))
        {
            HandleError(roomGroupMatch.e, roomGroupMatch.ErrString);
            return;
        }
        Utility.AnalyticsBattleTracker.OnMatchFound(roomGroupMatch.Players);
        Utility.BotNickNameTool.BeginGroupMatch(roomGroupMatch.ReadyTimeup);
        roomGroupMatch.ApplyBotNames();

        CacheData.Inst.SetCardGameType((int)RoomGameType.ClubRaceGroup);
        // Clearing this flag on success means a later error routed through HandleError skips
        // BackToSocietiesPage and uses ReturnToRaceGroup instead.
        CacheData.Inst.RaceGroupMatchFromSocieties = false;
        CacheData.Inst.ReturnToSocietiesRaceGroup = true;
        SocietiesRoom.LeaveForBattle();
        BuffCacheData.Inst.ReleaseAll();
        BoardCacheData.Inst.ReleaseAll();
        GameSkinCacheData.Inst.ReleaseAll(true);
        GameSkinCacheData.Inst.ReleaseAll(false);
        CacheData.Inst.RoomGroupMatch = roomGroupMatch;
        CacheData.Inst.GoGameNormal = true;
        ClubRaceGroupMatchEvent.Trigger(ClubRaceGroupMatchEventType.ShowReadyCanvas, roomGroupMatch,
            null, null, false);
    }

    private static void HandleError(int e, string errString)
    {
        AnalyticsBattleTracker.OnMatchError();
        ClubRaceGroupMatchEvent.Trigger(ClubRaceGroupMatchEventType.HideCanvas, null, null, null, false);

        // Code 333 shows no tip. If the match came from societies, the player is first sent back
        // through BackToSocietiesPage. In every case the existing battle is then resumed.
        if (e == 333)
        {
            if (CacheData.Inst.RaceGroupMatchFromSocieties)
            {
                BackToSocietiesPage();
            }
            ReconnectComment.ResumeBattleOnFlagExist();
            return;
        }
        if (MatchErrorText.HasSpecific(e))
        {
            TipEvent.Trigger(TipEventType.Fade, MatchErrorText.Get(e));
        }
        else
        {
            SocietiesErrorText.ShowRaceError(
                e,
                errString,
                true,
                "Loader_RoomError");
        }

        // Example: with e = 420818 and a match from societies, BackToSocietiesPage(false) sets the
        // position to Lobby but skips the league page. Otherwise ReturnToRaceGroup(false) stores
        // false in ReturnToSocietiesRaceGroup and does not reopen SocietiesEntry.
        var isNotEnoughTime = e == 420818;
        if (CacheData.Inst.RaceGroupMatchFromSocieties)
        {
            BackToSocietiesPage(!isNotEnoughTime);
            return;
        }
        ReturnToRaceGroup(!isNotEnoughTime);
    }

    private static void BackToSocietiesPage(bool goLeague = true)
    {
        CacheData.Inst.RaceGroupMatchFromSocieties = false;
        if (goLeague)
        {
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.League, StoreTarget.None, null, null, null);
        }
        CacheData.Inst.SetNowPosition(NowPosition.Lobby);
    }

    private static void ReturnToRaceGroup(bool reopenSocieties = true)
    {
        CacheData.Inst.ReturnToSocietiesRaceGroup = reopenSocieties;
        GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
        LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby, StoreTarget.None, null, null, null);
        CacheData.Inst.SetNowPosition(NowPosition.Lobby);
        if (reopenSocieties)
        {
            SocietiesEntry.Open();
        }
    }
}
}
