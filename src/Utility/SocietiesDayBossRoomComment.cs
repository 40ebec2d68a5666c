/*
 * Handles the reply to a daily boss room request. Retryable error codes are handed to MatchRetry
 * and end there, and every other reply clears the room-request mark first. Code 333 resumes a
 * battle through ReconnectComment; any other reply is parsed into SocietiesDayBossRoomInfo and
 * published with SetDayBossRoom. When the room is OK, EnterBattle sets the scene and mode flags in
 * GameData and CacheData, leaves the room, preloads the scene background and chains the loading
 * clones. GiveUp is passed to TryRetry; when called, it publishes a failed room info with e = -1.
 */
using Cysharp.Threading.Tasks;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class SocietiesDayBossRoomComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var errCode = data["e"]?.ToObject<int>() ?? 0;
            // When TryRetry returns true, the request is re-marked through MarkRoomRequest and the
            // rest of the reply is ignored.
            if (MatchRetry.TryRetry(errCode, GiveUp))
            {
                SocietiesBossDefine.MarkRoomRequest();
                return;
            }

            // Cleared before the 333 and parse checks, so those early exits also leave no request
            // marked.
            SocietiesBossDefine.ClearRoomRequest();

            if (errCode == 333)
            {
                ReconnectComment.ResumeBattleOnFlagExist();
                return;
            }

            var info = JsonUtility.FromJson<SocietiesDayBossRoomInfo>(data.ToString());
            if (info == null) return;

            // Published before the IsOk check, so listeners also receive rooms that do not lead
            // into battle.
            SocietiesBossChallengeEvent.Trigger(SocietiesBossChallengeEventType.SetDayBossRoom, null, null, 0, SocietiesBossMode.Daily, null, null, null, info, null, 0);

            if (info.IsOk) EnterBattle(info);
        }

        private static void GiveUp()
        {
            SocietiesBossDefine.ClearRoomRequest();
            SocietiesBossChallengeEvent.Trigger(SocietiesBossChallengeEventType.SetDayBossRoom,
                null, null, 0, SocietiesBossMode.Daily, null, null, null,
                new SocietiesDayBossRoomInfo { e = -1, State = "Failed" }, null, 0);
        }

        private void EnterBattle(SocietiesDayBossRoomInfo info)
        {
            Singleton<GameData>.Inst.IsSendStart = false;
            // Must be set before the SceneTable lookup below, which reads SceneID back from
            // GameData.
            Singleton<GameData>.Inst.SceneID = (int)info.SceneID;
            Singleton<CacheData>.Inst.SetCardGameType(6);
            Singleton<CacheData>.Inst.GoGameNormal = true;
            Singleton<CacheData>.Inst.ReturnToSocietiesDailyBoss = true;

            SocietiesRoom.LeaveForBattle();

            var table = Singleton<SceneTable>.Inst.FindDataByID(Singleton<GameData>.Inst.SceneID);
            // A scene ID with no table row only skips the background preload; the battle clones
            // still run.
            if (table != null) Singleton<SpineCacheData>.Inst.LoadData(table.BACKGROUND_ID, null, true);

            // The loading clone is created only inside the match-character callback, and the
            // transition event fires only after both clones finish.
            Singleton<BaseCreate>.Inst.CloneFightMatchCharacter(() =>
            {
                Singleton<BaseCreate>.Inst.CloneFightLoading(() =>
                {
                    FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnShowTransition, 0, false, false, false, 0, false, 0);
                });
            });
        }
    }
}
