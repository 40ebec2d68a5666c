/*
 * Handles the monster-test battle-start reply. A failed entry logs, shows an OK popup with the
 * code and text, and restores the societies room. A successful one leaves the room and records the
 * PVE room info and scene in GameData. It then sets the card game type and the normal-game flag,
 * preloads the scene background when SceneTable knows the scene, builds the fight-match character
 * and then the loading view, and finally triggers the transition.
 */
using Cysharp.Threading.Tasks;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Utility
{
    // 怪物測試對戰開局回包
    public class RoomMonsterTestComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            RoomPVEInfo info = data.ToObject<RoomPVEInfo>();
            if (info == null)
                return;
            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogError($"[MonsterTest] 進房失敗 e:{info.e} ErrString:{info.ErrString}");
                MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult(
                    "", $"怪物測試進房失敗\nE:{info.e}\n{info.ErrString}").Forget();
                SocietiesRoom.ResumeAfterMatchAbort();  // 進房失敗 → 恢復社團房狀態
                return;
            }

            // 進戰鬥即離開社團房
            SocietiesRoom.LeaveForBattle();
            Singleton<GameData>.Inst.IsSendStart = false;
            Singleton<GameData>.Inst.RoomPVEInfo = info;
            Singleton<GameData>.Inst.SceneID = info.SceneID;
            // Unlike RoomPVEComment, this path also sets card game type 9.
            Singleton<CacheData>.Inst.SetCardGameType(9);
            Singleton<CacheData>.Inst.GoGameNormal = true;
            SceneClass SceneData = Singleton<SceneTable>.Inst.FindDataByID(info.SceneID);
            if (SceneData != null)
            {
                Singleton<SpineCacheData>.Inst.LoadData(SceneData.BACKGROUND_ID);
            }
            else
            {
                // SceneTable 沒這個 SceneID → 背景不預載，仍走 FightMatch 轉場
                Debug.LogWarning($"[MonsterTest] SceneID={info.SceneID} 不在 SceneTable，略過戰鬥背景預載");
            }
            // The nested callbacks fix the order: the loading view is cloned only after the match
            // character exists, and the transition event fires last.
            Singleton<BaseCreate>.Inst.CloneFightMatchCharacter(() =>
            {
                Singleton<BaseCreate>.Inst.CloneFightLoading(() =>
                {
                    FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnShowTransition);
                });
            });
        }
    }
}
