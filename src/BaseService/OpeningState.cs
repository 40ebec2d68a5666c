/*
 * Runs the opening step of the top-level state machine. On entry it subscribes to launch events,
 * loads the opening scene through Addressables in single mode and records Opening as the current
 * state. A LaunchEvent of type AddressablesService moves the machine on to Launch, and on exit it
 * unsubscribes.
 */
using Cysharp.Threading.Tasks;
using Addressable;
using UnityEngine.AddressableAssets;
using Utility;
using Utility.Event;
using Login;
using System.Runtime.CompilerServices;
using Utility.FSM;
using System;
using Utility.Singleton;
using Utility.Localization;
using UnityEngine.Purchasing;

namespace BaseService
{
    public class OpeningState : IState, IEventListener<LaunchEvent>
    {
        public FSState State { get; set; }
        
        public OpeningState()
        {
            Register();
        }

        public void OnEventTrigger(LaunchEvent events)
        {
            switch (events.Type)
            {
                case LaunchEventType.AddressablesService:
                    // The target state is named by the enum value's ToString text, as in the other
                    // states.
                    State.Trigger(BaseServiceState.Launch.ToString());
                    break;
            }
        }

        public void OnEnter(string prevState)
        {
            EventMGR.Subscribe<LaunchEvent>(this);
            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} [onEnter]");

            // The handle is kept on AddressableConfig so the scene can be unloaded later; the load
            // is not awaited here.
            MonoSingleton<AddressableConfig>.Inst.SceneHandleOpening = Addressables.LoadSceneAsync(MonoSingleton<AddressableConfig>.Inst.Opening, UnityEngine.SceneManagement.LoadSceneMode.Single);
            Singleton<CacheData>.Inst.NowState = BaseServiceState.Opening;
        }

        public void OnExit(string nextState)
        {
            EventMGR.UnSubscribe<LaunchEvent>(this);
            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} [onExit]");
        }

        public void OnUpdate()
        {
            
        }

        /// <summary>
        /// Delay in milliseconds that WaitOpening waits before it triggers Launch.
        /// </summary>
        private const int WaitOpeningDelayMs = 4000;
        
        void Register()
        {
            
        }
        
        private async UniTaskVoid WaitOpening()
        {
            await UniTask.Delay(WaitOpeningDelayMs);
            State.Trigger(BaseServiceState.Launch.ToString());
        }
    }
}
