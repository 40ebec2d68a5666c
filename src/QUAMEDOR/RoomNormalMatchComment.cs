/*
 * Handles the reply to a single normal match request. On success it stores the match, uses its
 * MatchType as the cached game type and clears per-battle caches. It then preloads the scene
 * background and raises the match and tutorial events. For qualifying-round or club race matches
 * it also clones the match characters before opening the fight match view. On failure it shows the
 * mapped error in an OK window, hides the match canvas, and returns to the lobby only when the
 * client is already in the lobby state. Code 333 suppresses the window and resumes the existing
 * battle.
 */
using System;
using Cysharp.Threading.Tasks;
using Lobby;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;

namespace QUAMEDOR {
public class RoomNormalMatchComment : IPacketHandler {
    private const int ErrorCodeFlagExistRetry = 333;

    public void Process(JObject data) {
        var roomNormalMatch = data.ToObject<RoomNormalMatch>();
        // A true result from TryRetry ends processing; its callback takes the generic error path
        // with code -1.
        if (Utility.MatchRetry.TryRetry(roomNormalMatch.e, () => HandleError(-1, "")))
        {
            return;
        }
        if (roomNormalMatch.e != 0 || !string.IsNullOrEmpty(roomNormalMatch.ErrString)) {
            HandleError(roomNormalMatch.e, roomNormalMatch.ErrString);
            return;
        }
        Utility.AnalyticsBattleTracker.OnMatchFound(roomNormalMatch.Players);
        // Unlike the group handlers, no BeginGroupMatch call is made here; ApplyBotNames decides
        // for itself whether to start single-match naming.
        roomNormalMatch.ApplyBotNames();
        SocietiesRoom.LeaveForBattle();
        GameData.Inst.SceneID = roomNormalMatch.SceneID;
        BuffCacheData.Inst.ReleaseAll();
        BoardCacheData.Inst.ReleaseAll();
        GameSkinCacheData.Inst.ReleaseAll(true);
        GameSkinCacheData.Inst.ReleaseAll(false);
        CacheData.Inst.SetCardGameType(roomNormalMatch.MatchType);
        CacheData.Inst.RoomNormalMatch = roomNormalMatch;
        // Clears the victory poses stored by target so that entries from an earlier match do not
        // carry over.
        GameData.Inst.VictoryPoseByTarget.Clear();
        CacheData.Inst.GoGameNormal = true;
        RankTable.Inst.SetCurrentSeasonID(CacheData.Inst.SeasonID);
        // The background is preloaded only when SceneTable knows the scene ID; an unknown ID skips
        // loading without error.
        var sceneData = SceneTable.Inst.FindDataByID(roomNormalMatch.SceneID);
        if (sceneData != null)
            SpineCacheData.Inst.LoadData(sceneData.BACKGROUND_ID, null);
        NormalMatchEvent.Trigger(NormalMatchEventType.SetNormalMatchInfo, roomNormalMatch);
        BaseTutorialEvent.Trigger(BaseTutorialType.StartTrio, null);

        // Both flags must be set before the friend list is told the user is ready to fight.
        if (GameData.Inst.IsFriendPK && CacheData.Inst.IsFriendFight)
        {
            FriendListEvent.Trigger(FriendListEventType.UserReadyFight);
        }

        // The game type tested here was set from roomNormalMatch.MatchType earlier in this method.
        // For these two types the nested callbacks run in order: the mode-specific clone finishes,
        // then the fight match clone, then the view opens. Any other type opens nothing here.
        if ((RoomGameType)CacheData.Inst.GetCardGameType() == 
            RoomGameType.QualifyingRound)
        {
            BaseCreate.Inst.CloneQualifyingRoundMatchCharacter(() =>
            {
                BaseCreate.Inst.CloneFightMatchCharacter(() =>
                {
                    FightMatchCharacterEvent.Trigger(
                        FightMatchCharacterEventType.OpenFightMatchCharacter);
                });
            });
        }
        else if ((RoomGameType)CacheData.Inst.GetCardGameType() ==
            RoomGameType.ClubRaceGroup)
        {
            BaseCreate.Inst.CloneClubRaceGroupRoundMatchCharacter(() =>
            {
                BaseCreate.Inst.CloneFightMatchCharacter(() =>
                {
                    FightMatchCharacterEvent.Trigger(
                        FightMatchCharacterEventType.OpenFightMatchCharacter);
                });
            });
        }
    }

    private void HandleError(int e, string errString)
    {
        AnalyticsBattleTracker.OnMatchError();
        Fail(e, errString);
        NormalMatchEvent.Trigger(NormalMatchEventType.HideCanvas);
        ReturnToLobby(e);
        if (e == ErrorCodeFlagExistRetry)
        {
            ReconnectComment.ResumeBattleOnFlagExist();
        }
    }

    /// <summary>
    /// Acts only in the lobby state; unlike the group handler, there is no quit-room step when the
    /// client is in a game.
    /// </summary>
    private void ReturnToLobby(int e)
    {
        if (CacheData.Inst.NowState != BaseService.BaseServiceState.Lobby)
        {
            return;
        }

        LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby, StoreTarget.None, null, null, null);
        CacheData.Inst.SetNowPosition(NowPosition.Lobby);
        if (e != ErrorCodeFlagExistRetry)
        {
            SocietiesRoom.ResumeAfterMatchAbort();
        }
    }

    /// <summary>
    /// Same as the group handler's Fail, but without writing an error log.
    /// </summary>
    private async UniTaskVoid Fail(int e = 0, string errString = "") {
        if (e == ErrorCodeFlagExistRetry)
        {
            return;
        }
        var text = MatchErrorText.Get(e);
        await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", text, false);
    }
}
}
