/*
 * Handles the reply for the Daily-mode weekly societies boss room. The error code is first offered
 * to MatchRetry, which is given GiveUp as its callback. Otherwise the pending room request is
 * cleared and code 333 hands off to the reconnect flow. A parsed room is pushed to listeners, and
 * only an OK room enters battle through EnterBattle and the clone callbacks.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Utility
{
    public class SocietiesWeekBossRoomComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            // A missing e reads as 0, so the reply then goes on to room parsing.
            int e = data["e"]?.ToObject<int>() ?? 0;
            // While a retry is under way the room request stays marked and nothing below runs.
            if (MatchRetry.TryRetry(e, GiveUp)) { SocietiesBossDefine.MarkRoomRequest(); return; }
            SocietiesBossDefine.ClearRoomRequest();
            if (e == 333) { ReconnectComment.ResumeBattleOnFlagExist(); return; }
            SocietiesWeekBossRoomInfo info = JsonUtility.FromJson<SocietiesWeekBossRoomInfo>(data.ToString());
            // A null parse returns without firing any event.
            if (info == null) return;

            SocietiesBossChallengeEvent.Trigger(SocietiesBossChallengeEventType.SetWeekBossRoom,
                null, null, 0, SocietiesBossMode.Daily, null, null, null, null, info);
            // Listeners get the room info whether or not IsOk is set.
            if (info.IsOk) EnterBattle(info);
        }

        /// <summary>重試失敗：往 Room 推一筆 e=-1／Failed。</summary>
        private static void GiveUp()
        {
            SocietiesBossDefine.ClearRoomRequest();
            SocietiesBossChallengeEvent.Trigger(SocietiesBossChallengeEventType.SetWeekBossRoom,
                null, null, 0, SocietiesBossMode.Daily, null, null, null, null,
                new SocietiesWeekBossRoomInfo { e = -1, State = "Failed" });
        }

        private void EnterBattle(SocietiesWeekBossRoomInfo info)
        {
            // Already being in GameNormal makes this a following round, so the lobby-leaving steps
            // are skipped and skills are cleared instead.
            bool isNextRound = CacheData.Inst.NowState == BaseService.BaseServiceState.GameNormal;
            GameData.Inst.IsSendStart = false;
            GameData.Inst.SceneID = (int)info.SceneID;

            if (!isNextRound) {
                CacheData.Inst.SetCardGameType(7);
                CacheData.Inst.GoGameNormal = true;
                CacheData.Inst.ReturnToSocietiesWeekBoss = true;
                Lobby.SocietiesRoom.LeaveForBattle();
            }
            if (isNextRound)
                CharacterSkillEvent.Trigger(CharacterSkillEventType.ClearAll);

            SceneClass sceneData = SceneTable.Inst.FindDataByID(GameData.Inst.SceneID);
            if (sceneData != null) SpineCacheData.Inst.LoadData(sceneData.BACKGROUND_ID);

            // The loading clone is created only inside the match-character clone's callback. The
            // next-round position is set last, after the transition trigger.
            BaseCreate.Inst.CloneFightMatchCharacter(() =>
            BaseCreate.Inst.CloneFightLoading(() => {
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnShowTransition, 0,
                    false, false, false, 0, false, 0f, null);
                if (isNextRound) EnterNextRound(info);
            }));
        }

        private void EnterNextRound(SocietiesWeekBossRoomInfo info)
        {
            CacheData.Inst.SetNowPosition(NowPosition.Game);
        }
    }
}
