/*
 * Handles the reply to a group match request, following the same flow as the club race handler. It
 * differs by setting the GroupMatch game type, recording the current season in RankTable and
 * raising GroupMatchEvent. On failure it shows the mapped error text in an OK window and hides the
 * match canvas. Navigation then depends on whether the client is in a game or in the lobby. Code
 * 333 suppresses both the window and the societies resume, and resumes the existing battle
 * instead.
 */
using System;
using Cysharp.Threading.Tasks;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace QUAMEDOR {
public class RoomGroupMatchComment : IPacketHandler {
    private const int ErrorCodeFlagExistRetry = 333;

    public void Process(JObject data) {
        var roomGroupMatch = data.ToObject<RoomGroupMatch>();
        if (Utility.MatchRetry.TryRetry(roomGroupMatch.e, () => HandleError(-1, "")))
        {
            return;
        }
        if (roomGroupMatch.e != 0 || !string.IsNullOrEmpty(roomGroupMatch.ErrString)) {
            HandleError(roomGroupMatch.e, roomGroupMatch.ErrString);
            return;
        }
        Utility.AnalyticsBattleTracker.OnMatchFound(roomGroupMatch.Players);
        Utility.BotNickNameTool.BeginGroupMatch(roomGroupMatch.ReadyTimeup);
        roomGroupMatch.ApplyBotNames();
        SocietiesRoom.LeaveForBattle();
        CacheData.Inst.SetCardGameType((int)RoomGameType.GroupMatch);
        BuffCacheData.Inst.ReleaseAll();
        BoardCacheData.Inst.ReleaseAll();
        GameSkinCacheData.Inst.ReleaseAll(true);
        GameSkinCacheData.Inst.ReleaseAll(false);
        CacheData.Inst.RoomGroupMatch = roomGroupMatch;
        CacheData.Inst.GoGameNormal = true;
        RankTable.Inst.SetCurrentSeasonID(CacheData.Inst.SeasonID);
        GroupMatchEvent.Trigger(GroupMatchEventType.ShowReadyCanvas, roomGroupMatch, null, null, false);
    }

    private void HandleError(int e, string errString)
    {
        AnalyticsBattleTracker.OnMatchError();
        // Fail is not awaited, so the canvas is hidden and navigation runs while the OK window is
        // still open.
        Fail(e, errString);
        GroupMatchEvent.Trigger(GroupMatchEventType.HideCanvas, null, null, null, false);
        ReturnToLobby(e);
        if (e == ErrorCodeFlagExistRetry)
        {
            ReconnectComment.ResumeBattleOnFlagExist();
        }
    }

    private void ReturnToLobby(int e)
    {
        // Inside a game the room is quit, except for 333 where the battle is kept so it can be
        // resumed; no other navigation happens.
        if (CacheData.Inst.NowState == BaseService.BaseServiceState.GameNormal)
        {
            if (e != ErrorCodeFlagExistRetry) {
                GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
            }
            return;
        }

        // Any state other than GameNormal or Lobby leaves navigation untouched.
        if (CacheData.Inst.NowState != BaseService.BaseServiceState.Lobby)
        {
            return;
        }

        LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby, StoreTarget.None, null, null, null);
        CacheData.Inst.SetNowPosition(NowPosition.Lobby);
        if (e != ErrorCodeFlagExistRetry) {
            SocietiesRoom.ResumeAfterMatchAbort();
        }
    }

    private async UniTaskVoid Fail(int e = 0, string errString = "") {
        // The log is written for every code, 333 included, before the early return.
        Debug.LogError($"[RoomGroupMatch] e:{e} ErrString:{errString}");
        if (e == ErrorCodeFlagExistRetry) {
            return;
        }
        var text = MatchErrorText.Get(e);
        await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", text, false);
    }
}
}
