/*
 * Hosts the login finite-state machine as a Unity component and forwards Start, Update and
 * OnDestroy to it. Initialize registers one state object per LoginState value and then declares,
 * for each state, which trigger strings lead where; every trigger name equals the target state's
 * enum name. The flow runs Installed, Register, Addressable, Complate and Idle in sequence, each
 * entry triggering the next, then waits in Idle for a chosen login path. Each login path ends in
 * WebSocketConnect or Failed, and both of those can return to Idle.
 */
using UnityEngine;
using Utility.FSM;

namespace Login
{
    public class LoginSystem : MonoBehaviour, IGameService, IInitializable
    {
        /// <summary>
        /// Start and Update only drive this machine; the states and transitions it runs are
        /// supplied by Initialize.
        /// </summary>
        private FiniteStateMachine<LoginState> _fsm = new FiniteStateMachine<LoginState>();

        #region == MonoBehaviour ==
        void Start()
        {
            this._fsm.OnStart();
        }

        void Update()
        {
            this._fsm.OnUpdate();
        }

        /// <summary>
        /// The current state's OnExit is called with Uninstall as the next state before the machine
        /// is destroyed, so states that subscribe to events on entry unsubscribe, and the Discord
        /// state also cancels its auth link.
        /// </summary>
        private void OnDestroy()
        {
            this._fsm.CurrentState?.StateObject.OnExit(LoginState.Uninstall.ToString());
            this._fsm.OnDestroy();
        }
        #endregion

        #region == IInitializable ==
        /// <summary>
        /// The machine is initialized, then states are registered, then transitions are declared;
        /// SetState refers to states by the same enum values Register used.
        /// </summary>
        public void Initialize(InitializeArgs args)
        {
            this._fsm.Initialize();
            this.Register();
            this.SetState();
        }
        #endregion

        #region == Private Method ==
        /// <summary>
        /// Each state is a single instance created here and reused on every entry, so per-instance
        /// fields such as DiscordLoginState's session counter persist across visits.
        /// </summary>
        private void Register()
        {
            this._fsm.Register(LoginState.Installed, new InstalledState());                //安裝狀態
            this._fsm.Register(LoginState.Register, new RegisterServiceState());           //註冊狀態
            this._fsm.Register(LoginState.Addressable, new AddressableState());            //Addressable狀態
            this._fsm.Register(LoginState.Complate, new ComplateState());                        //完成狀態
            this._fsm.Register(LoginState.Idle, new IdleState());                          //閒置狀態     
            this._fsm.Register(LoginState.Divice, new DiviceLoginState());                 //遊客登入狀態
            this._fsm.Register(LoginState.Google, new GoogleLoginState());                 //Google登入狀態
            this._fsm.Register(LoginState.Apple, new AppleLoginState());                  //Apple登入狀態
            this._fsm.Register(LoginState.FB, new FBLoginState());                          //FB登入狀態
            this._fsm.Register(LoginState.Email, new EmailLoginState());                  //Email登入狀態
            this._fsm.Register(LoginState.Quickly, new QuicklyLoginState());              //快速登入狀態
            this._fsm.Register(LoginState.Cbt, new CbtLoginState());                      //序號登入狀態
            this._fsm.Register(LoginState.Discord, new DiscordLoginState());              //Discord登入狀態
            this._fsm.Register(LoginState.WebSocketConnect, new WebSocketConnectState()); //WebSocket狀態
            this._fsm.Register(LoginState.Failed, new FailedState());                      //登入失敗狀態
            this._fsm.Register(LoginState.Uninstall, new UnInstallState());                //EXIT控制狀態
        }

        /// <summary>
        /// Each On(trigger).Enter(target) pair declares one outgoing transition of the state; the
        /// trigger names match the strings the state classes pass to Trigger, such as the Complate
        /// trigger fired by AddressableState.
        /// </summary>
        private void SetState()
        {
            this._fsm.State(LoginState.Installed)
                .On(LoginState.Register.ToString()).Enter(LoginState.Register.ToString())
                .On(LoginState.Failed.ToString()).Enter(LoginState.Failed.ToString());
            
            this._fsm.State(LoginState.Register)
                .On(LoginState.Addressable.ToString()).Enter(LoginState.Addressable.ToString())
                .On(LoginState.Failed.ToString()).Enter(LoginState.Failed.ToString());

            this._fsm.State(LoginState.Addressable)
                .On(LoginState.Complate.ToString()).Enter(LoginState.Complate.ToString())
                .On(LoginState.Failed.ToString()).Enter(LoginState.Failed.ToString());
            
            this._fsm.State(LoginState.Complate)
                .On(LoginState.Idle.ToString()).Enter(LoginState.Idle.ToString())
                .On(LoginState.Failed.ToString()).Enter(LoginState.Failed.ToString());

            // Idle → 依選擇走哪條 path
            this._fsm.State(LoginState.Idle)
                .On(LoginState.Divice.ToString()).Enter(LoginState.Divice.ToString())
                .On(LoginState.Google.ToString()).Enter(LoginState.Google.ToString())
                .On(LoginState.FB.ToString()).Enter(LoginState.FB.ToString())
                .On(LoginState.Apple.ToString()).Enter(LoginState.Apple.ToString())
                .On(LoginState.Quickly.ToString()).Enter(LoginState.Quickly.ToString())
                .On(LoginState.Email.ToString()).Enter(LoginState.Email.ToString())
                .On(LoginState.Cbt.ToString()).Enter(LoginState.Cbt.ToString())
                .On(LoginState.Discord.ToString()).Enter(LoginState.Discord.ToString())
                .On(LoginState.Failed.ToString()).Enter(LoginState.Failed.ToString());

            // Discord, like the other login states, lists WebSocketConnect and Failed, the two
            // triggers its handlers fire, plus Uninstall.
            this._fsm.State(LoginState.Discord)
                .On(LoginState.WebSocketConnect.ToString()).Enter(LoginState.WebSocketConnect.ToString())
                .On(LoginState.Failed.ToString()).Enter(LoginState.Failed.ToString())
                .On(LoginState.Uninstall.ToString()).Enter(LoginState.Uninstall.ToString());

            // Cbt also allows Idle, which CbtLoginState triggers after a successful verify-only
            // activation.
            this._fsm.State(LoginState.Cbt)
                .On(LoginState.Idle.ToString()).Enter(LoginState.Idle.ToString())
                .On(LoginState.WebSocketConnect.ToString()).Enter(LoginState.WebSocketConnect.ToString())
                .On(LoginState.Failed.ToString()).Enter(LoginState.Failed.ToString())
                .On(LoginState.Uninstall.ToString()).Enter(LoginState.Uninstall.ToString());

            // The device, Google, Apple and FB paths declare the same three exits.
            this._fsm.State(LoginState.Divice)
                .On(LoginState.WebSocketConnect.ToString()).Enter(LoginState.WebSocketConnect.ToString())
                .On(LoginState.Failed.ToString()).Enter(LoginState.Failed.ToString())
                .On(LoginState.Uninstall.ToString()).Enter(LoginState.Uninstall.ToString());

            this._fsm.State(LoginState.Google)
                .On(LoginState.WebSocketConnect.ToString()).Enter(LoginState.WebSocketConnect.ToString())
                .On(LoginState.Failed.ToString()).Enter(LoginState.Failed.ToString())
                .On(LoginState.Uninstall.ToString()).Enter(LoginState.Uninstall.ToString());

            this._fsm.State(LoginState.Apple)
                .On(LoginState.WebSocketConnect.ToString()).Enter(LoginState.WebSocketConnect.ToString())
                .On(LoginState.Failed.ToString()).Enter(LoginState.Failed.ToString())
                .On(LoginState.Uninstall.ToString()).Enter(LoginState.Uninstall.ToString());

            this._fsm.State(LoginState.FB)
                .On(LoginState.WebSocketConnect.ToString()).Enter(LoginState.WebSocketConnect.ToString())
                .On(LoginState.Failed.ToString()).Enter(LoginState.Failed.ToString())
                .On(LoginState.Uninstall.ToString()).Enter(LoginState.Uninstall.ToString());

            // Email additionally allows a return to Idle.
            this._fsm.State(LoginState.Email)
                .On(LoginState.WebSocketConnect.ToString()).Enter(LoginState.WebSocketConnect.ToString())
                .On(LoginState.Failed.ToString()).Enter(LoginState.Failed.ToString())
                .On(LoginState.Idle.ToString()).Enter(LoginState.Idle.ToString())
                .On(LoginState.Uninstall.ToString()).Enter(LoginState.Uninstall.ToString());

            // Failures coming from this state or from WebSocketConnect are the only ones
            // FailedState may treat as network errors that keep the stored token.
            this._fsm.State(LoginState.Quickly)
                .On(LoginState.WebSocketConnect.ToString()).Enter(LoginState.WebSocketConnect.ToString())
                .On(LoginState.Failed.ToString()).Enter(LoginState.Failed.ToString())
                .On(LoginState.Uninstall.ToString()).Enter(LoginState.Uninstall.ToString());

            this._fsm.State(LoginState.WebSocketConnect)
                .On(LoginState.Failed.ToString()).Enter(LoginState.Failed.ToString())
                .On(LoginState.Idle.ToString()).Enter(LoginState.Idle.ToString())
                .On(LoginState.Uninstall.ToString()).Enter(LoginState.Uninstall.ToString());

            // Failed leads only to Idle or Uninstall; FailedState triggers Idle on both of its
            // paths.
            this._fsm.State(LoginState.Failed)
                .On(LoginState.Idle.ToString()).Enter(LoginState.Idle.ToString())
                .On(LoginState.Uninstall.ToString()).Enter(LoginState.Uninstall.ToString());
        }
        #endregion
    }
}
