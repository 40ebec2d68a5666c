/*
 * Handles the PVE room-entry reply and defines RoomPVEInfo, the room state that both battle-start
 * handlers store in GameData. MatchRetry gets the first chance at the error code, and otherwise
 * errors go to HandleError. On success the handler leaves the societies room, reports success to
 * the plot flow, records the room and scene, and preloads the background. It then chains the
 * fight-match and loading clones before the transition.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Utility
{
    public class RoomPVEComment : IPacketHandler
    {
        // PVE 進房失敗處理（e=333 不彈窗）
        private static void HandleError(int e, string errString)
        {
            Debug.LogError($"[RoomPVE] 進房失敗 e:{e} ErrString:{errString}");
            // Code 333 reports the plot failure and asks ReconnectComment to resume a battle if
            // its flag exists, but it leaves the societies room state as it is.
            if (e == 333)
            {
                PlotEvent.Trigger(PlotEventType.EnterBattleFailed);
                ReconnectComment.ResumeBattleOnFlagExist();
                return;
            }
            // The popup text comes from MatchErrorText by code, not from ErrString.
            MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("",
                MatchErrorText.Get(e)).Forget();
            PlotEvent.Trigger(PlotEventType.EnterBattleFailed);
            // 恢復社團房狀態
            SocietiesRoom.ResumeAfterMatchAbort();
        }

        public void Process(JObject data)
        {
            var info = data.ToObject<RoomPVEInfo>();
            // When TryRetry returns true, it takes over the reply fully. Its fallback reports code
            // -1 with empty text, which shows MatchErrorText.Get(-1) and resumes the societies
            // room.
            if (MatchRetry.TryRetry(info.e,
                    () => HandleError(-1, "")))
                return;
            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                HandleError(info.e, info.ErrString);
                return;
            }
            // 進戰鬥即離開社團房
            SocietiesRoom.LeaveForBattle();
            PlotEvent.Trigger(PlotEventType.EnterBattleSucceeded);
            Singleton<GameData>.Inst.IsSendStart = false;
            Singleton<GameData>.Inst.RoomPVEInfo = info;
            Singleton<GameData>.Inst.SceneID = info.SceneID;
            Singleton<CacheData>.Inst.GoGameNormal = true;
            SceneClass sceneData = Singleton<SceneTable>.Inst.FindDataByID(info.SceneID);
            if (sceneData != null)
                Singleton<SpineCacheData>.Inst.LoadData(sceneData.BACKGROUND_ID);
            Singleton<BaseCreate>.Inst.CloneFightMatchCharacter(() =>
            {
                Singleton<BaseCreate>.Inst.CloneFightLoading(() =>
                {
                    FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnShowTransition);
                });
            });
        }
    }
    
    [System.Serializable]
    public class RoomPVEInfo
    {
        public int e;
        public string State;
        public int ReadyDuration;
        public long ReadyTimeup;
        public int TimeDuration;
        public string s = "";
        public int SceneID;
        public int CurRoundCount;
        public int MaxRoundCount;
        public string ErrString = "";
        public List<Player> Players;
    }
}
