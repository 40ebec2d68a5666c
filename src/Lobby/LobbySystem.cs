/*
 * Runs the lobby's startup sequence as a finite state machine. Initialize registers the six states
 * and the allowed transitions. Unity's Start and Update then drive the machine. Installed
 * registers the packet handler service and moves to Addressable. Addressable waits for the atlas
 * preload and moves to Complate, which passes straight to Idle. Idle sends the lobby's data
 * requests and finishes routing after a short delay. Failed and Uninstall do nothing on entry.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility;
using Utility.FSM;
using Utility.Singleton;

namespace Lobby
{
    public class LobbySystem : MonoBehaviour, IGameService, IInitializable
    {
        private readonly FiniteStateMachine<LobbyState> _fsm = new FiniteStateMachine<LobbyState>();

        void Start()
        {
            _fsm.OnStart();
        }

        private void Update()
        {
            _fsm.OnUpdate();
        }

        void OnDestroy()
        {
            // The current state gets its OnExit, with Uninstall as the next state, before the
            // machine is torn down. This lets IdleState cancel its pending delayed work.
            _fsm.CurrentState?.StateObject.OnExit(LobbyState.Uninstall.ToString());
            _fsm.OnDestroy();
        }

        public void Initialize(InitializeArgs args)
        {
            // States are registered before their transitions are declared in SetState.
            _fsm.Initialize();
            Register();
            SetState();
        }
        
        private void Register()
        {
            _fsm.Register(LobbyState.Installed, new InstalledState());
            _fsm.Register(LobbyState.Addressable, new AddressableState());
            _fsm.Register(LobbyState.Complate, new ComplateState());
            _fsm.Register(LobbyState.Idle, new IdleState());
            _fsm.Register(LobbyState.Failed, new FailedState());
            _fsm.Register(LobbyState.Uninstall, new UnInstallState());
        }

        private void SetState()
        {
            // Each On(event).Enter(target) pair moves to the target when that event name is
            // triggered; event names are the enum names. Idle and Failed can only move to
            // Uninstall, and no transition leaves Uninstall.
            _fsm.State(LobbyState.Installed)
                .On(LobbyState.Addressable.ToString()).Enter(LobbyState.Addressable.ToString())
                .On(LobbyState.Failed.ToString()).Enter(LobbyState.Failed.ToString());
            _fsm.State(LobbyState.Addressable)
                .On(LobbyState.Complate.ToString()).Enter(LobbyState.Complate.ToString())
                .On(LobbyState.Failed.ToString()).Enter(LobbyState.Failed.ToString());
            _fsm.State(LobbyState.Complate)
                .On(LobbyState.Idle.ToString()).Enter(LobbyState.Idle.ToString())
                .On(LobbyState.Uninstall.ToString()).Enter(LobbyState.Uninstall.ToString());
            _fsm.State(LobbyState.Idle)
                .On(LobbyState.Uninstall.ToString()).Enter(LobbyState.Uninstall.ToString());
            _fsm.State(LobbyState.Failed)
                .On(LobbyState.Uninstall.ToString()).Enter(LobbyState.Uninstall.ToString());
        }
    }

    public class AddressableState : IState
    {
        public FSState State { get; set; }
        public void OnEnter(string prevState)
        {
            // OnEnter cannot await, so the async work is started with Forget. The move to Complate
            // happens only after the preload finishes; if the preload throws, no transition is
            // triggered.
            OnEnterAsync().Forget();
        }

        public void OnExit(string nextState)
        {

        }
        
        public void OnUpdate()
        {

        }

        private async UniTaskVoid OnEnterAsync()
        {
            await AtlasPreloader.InitializeAsync();
            // Triggering through State hands control to Complate, which moves on to Idle within
            // the same call.
            State.Trigger(LobbyState.Complate.ToString());
        }
    }

    public class ComplateState : IState
    {
        public FSState State { get; set; }
        public void OnEnter(string prevState)
        {
            State.Trigger(LobbyState.Idle.ToString());
        }

        public void OnExit(string nextState)
        {
        }
        
        public void OnUpdate()
        {
        }
    }

    public class FailedState : IState
    {
        public FSState State { get; set; }
        public void OnEnter(string prevState)
        {
        }

        public void OnExit(string nextState)
        {
        }
        
        public void OnUpdate()
        {
        }
    }

    public class InstalledState : IState
    {
        public FSState State { get; set; }
        public void OnEnter(string prevState)
        {
            // The packet handler service is registered before the machine moves on, so later
            // states and screens can resolve it.
            RegisterService();
            State.Trigger(LobbyState.Addressable.ToString());
        }

        public void OnExit(string nextState)
        {
        }
        
        public void OnUpdate()
        {
        }

        private void RegisterService()
        {
            MonoSingleton<LobbyServiceLocator>.Inst.Register<LobbyPacketHandler>();
        }
    }

    public class IdleState : IState
    {
        private const int InitializationDelayMs = 500;
        private const string DeleteAccountTipQueueKey = "DeleteAccountTip";
        private const string CollectTypeCharacterItemExp = "CharacterItemExp";
        private const string ContextStartCharacter = "StartCharacter";
        private const string ContextSkinFavorites = "SkinFavorites";

        private CancellationTokenSource _cts;

        public FSState State { get; set; }

        public void OnEnter(string prevState)
        {
            // Both boss ids are reset on every entry to Idle, even when no self info is present.
            GameData.Inst.ClubDayBossID = 0;
            GameData.Inst.ClubWeekBossID = 0;

            // Without self info, nothing is requested and no delayed work is started; OnExit
            // tolerates the null token source.
            if (CacheData.Inst.SelfInfo == null) return;

            CacheData.Inst.EnterRecord = false;
            MonoSingleton<LobbyServiceLocator>.Inst.GetService<CanvasUserInformation>().UpdateUserInformation();
            WalletEvent.Trigger(WalletEventType.WalletUpdate);

            // All of these requests are sent without waiting for replies. The StartCharacter key
            // tags the character, skin, card, icon and emoji responses.
            ClientSend.Inst.GetCollectList(new System.Collections.Generic.List<string> { CollectTypeCharacterItemExp }, "");

            ClientSend.Inst.GetCharacterList(key: ContextStartCharacter);
            ClientSend.Inst.GetCharacterSkin(key: ContextStartCharacter);
            ClientSend.Inst.GetCharacterCard(key: ContextStartCharacter);

            ClientSend.Inst.IconList(key: ContextStartCharacter);
            ClientSend.Inst.EmojiList(key: ContextStartCharacter);
            ClientSend.Inst.AnnouncementList();
            ClientSend.Inst.MissionCollectList();
            ClientSend.Inst.PassticketInfo("RedPoint");
            ThemeSeasonNet.RequestOnLobbyEnter();

            SetPrizesType();

            // Each entry to Idle gets its own token, and OnExit cancels it. Leaving Idle within
            // 500 ms therefore ends WaitToGoAsync at the delay, and none of its follow-up runs.
            _cts = new CancellationTokenSource();
            WaitToGoAsync(_cts.Token).Forget();
        }

        public void OnExit(string nextState)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }

        public void OnUpdate()
        {
        }

        private async UniTaskVoid WaitToGoAsync(CancellationToken cancellationToken)
        {
            await UniTask.Delay(InitializationDelayMs, cancellationToken: cancellationToken);

            ClientSend.Inst.RemarkUserGet(ContextSkinFavorites);

            SocietiesRoom.EnsureEnter();
            MallRoom.EnsureResident();
            ClientSend.Inst.BindingList();
            IapOrphanRecovery.Inst.Wake();

            // Returns from Ranking or FriendList keep their own screen. Every other previous
            // position is routed back to the main lobby view.
            if (CacheData.Inst.GetBeforeGameState() != (int)NowPosition.Ranking &&
                CacheData.Inst.GetBeforeGameState() != (int)NowPosition.FriendList)
            {
                CacheData.Inst.SetNowPosition(NowPosition.Lobby);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            }

            // Any one of the three return flags reopens the societies entry.
            if (CacheData.Inst.ReturnToSocietiesDailyBoss || CacheData.Inst.ReturnToSocietiesWeekBoss || CacheData.Inst.ReturnToSocietiesRaceGroup)
                SocietiesEntry.Open();

            // Self info is checked again because 500 ms have passed. The delete-account tip is
            // queued only when a deletion time is set and it has not yet been checked, and the
            // queue runs it once the lobby is idle.
            if (CacheData.Inst.SelfInfo != null &&
                CacheData.Inst.SelfInfo.AccountDelTimeup != 0 &&
                !CacheData.Inst.isCheckDelete)
            {
                LobbyLoginPopupQueue.RunWhenIdle(DeleteAccountTipQueueKey, () =>
                {
                    LobbyCreate.Inst.CloneDeleteAccountMessage(() =>
                    {
                        LobbyEvent.Trigger(LobbyEventType.DeleteAccountTip);
                    });
                });
            }
        }

        private void SetPrizesType()
        {
            // Prize types are chosen from server time, not the device clock.
            long serverMs = SeasonTime.NowMs();
            var selectedTypes = PrizeTable.Inst.GetSelfPrizeTypes(serverMs);
            ClientSend.Inst.SelfPrizeType(selectedTypes);
        }
    }

    public class UnInstallState : IState
    {
        public FSState State { get; set; }
        public void OnEnter(string prevState)
        {
        }

        public void OnExit(string nextState)
        {
        }
        
        public void OnUpdate()
        {
        }
    }
}
