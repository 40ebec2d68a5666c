/*
 * Tears down the normal game mode on the way back to the lobby. It sets GoLobby, opens the fight
 * loading screen whose callback raises the quit transition events, and releases the packet handler
 * and the GameNormalSystem service. It then clears both cached room matches and raises the loading
 * events.
 */
using Cysharp.Threading.Tasks;
using QUAMEDOR;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.Singleton;

namespace GameNormal
{
    /// <summary>
    /// 反安裝狀態
    /// </summary>
    public class UnInstallState : IState
    {

        public FSState State { get; set; }

        /// <summary>
        /// 建構子
        /// </summary>
        public UnInstallState()
        {
            Register();
        }

        /// <summary>
        /// 進入狀態
        /// </summary>
        public void OnEnter(string prevState)
        {

            Singleton<CacheData>.Inst.GoLobby = true;

            // The two FightMatchCharacterEvent calls do not run at this point in OnEnter; they run
            // when CloneFightLoading invokes the callback.
            Singleton<BaseCreate>.Inst.CloneFightLoading(() =>
            {
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.ShowQuitTransition);
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.SetQuitProgress,0 ,false, false, false, 0, false, 0.15f);
            });

            // OnDestroyEvent is called while the handler is still registered, because GetService
            // has to find it; only after that is it unregistered.
            MonoSingleton<GameNormalServiceLocator>.Inst.GetService<GamePacketHandler>().OnDestroyEvent();
            MonoSingleton<GameNormalServiceLocator>.Inst.Unregister<GamePacketHandler>();

            MonoSingleton<GameNormalServiceLocator>.Inst.Unregister<GameNormalSystem>();

            // Both match references are cleared so that nothing from this room stays in CacheData.
            Singleton<CacheData>.Inst.RoomNormalMatch = null;
            Singleton<CacheData>.Inst.RoomGroupMatch = null;

            CavLoadingEvent.Trigger(CavLoadingEventType.SetLoadingTransition, 0, null, false, true);
            BaseService.BaseServiceEvent.Trigger(BaseService.BaseServiceEventType.ShowLoading, null,null,null,false,true,false);
        }

        /// <summary>
        /// 離開狀態
        /// </summary>
        public void OnExit(string nextState)
        {

        }

        /// <summary>
        /// 執行狀態
        /// </summary>
        public void OnUpdate()
        {

        }

        /// <summary>
        /// 註冊
        /// </summary>
        private void Register()
        {
        }
    }
}
