/*
 * MonoBehaviour host for the launch state machine. Initialize starts the boot tracker, registers
 * six state instances and wires the allowed transitions, while Unity's Start, Update and OnDestroy
 * forward to the machine. States advance themselves by calling Trigger with a state name.
 */
using UnityEngine;
using Utility.FSM;
using Utility.Singleton;

namespace Launch
{
    public class LaunchSystem : MonoBehaviour, IGameService
    {
        private FiniteStateMachine<LaunchState> _fsm = new();

        void Start()
        {
            _fsm.OnStart();
        }

        void Update()
        {
            _fsm.OnUpdate();
        }

        void OnDestroy()
        {

            _fsm.OnDestroy();
        }
        
        /// <summary>
        /// Registration precedes SetState so the transition tables are built over states that are
        /// already registered.
        /// </summary>
        public void Initialize(InitializeArgs args)
        {
            Utility.AnalyticsLoadingTracker.Start("boot");
            _fsm.Initialize();

            Register();
            SetState();
        }
        
        private void Register()
        {
            _fsm.Register(LaunchState.Installed, new InstalledState());
            _fsm.Register(LaunchState.Register, new RegisterServiceState());
            _fsm.Register(LaunchState.Language, new LanguageCheckState());
            _fsm.Register(LaunchState.Complate, new ComplateState());
            _fsm.Register(LaunchState.Failed, new FailedState());
            _fsm.Register(LaunchState.UnInstall, new UnInstallState());

        }

        private void SetState()
        {
            // Trigger names and target names are both the enum's ToString text, the same strings
            // the states pass to State.Trigger; Failed and UnInstall get no outgoing transitions
            // here.
            _fsm.State(LaunchState.Installed)
                .On(LaunchState.Register.ToString()).Enter(LaunchState.Register.ToString())
                .On(LaunchState.Failed.ToString()).Enter(LaunchState.Failed.ToString());


            _fsm.State(LaunchState.Register)
                .On(LaunchState.Language.ToString()).Enter(LaunchState.Language.ToString())
                .On(LaunchState.Complate.ToString()).Enter(LaunchState.Complate.ToString())
                .On(LaunchState.Failed.ToString()).Enter(LaunchState.Failed.ToString());


            _fsm.State(LaunchState.Language)
                .On(LaunchState.Complate.ToString()).Enter(LaunchState.Complate.ToString())
                .On(LaunchState.Failed.ToString()).Enter(LaunchState.Failed.ToString());

            _fsm.State(LaunchState.Complate)
                .On(LaunchState.UnInstall.ToString()).Enter(LaunchState.UnInstall.ToString())
                .On(LaunchState.Failed.ToString()).Enter(LaunchState.Failed.ToString());
        }

    }
}
