/*
 * Drives the opening sequence as a finite state machine with ten states keyed by OpeningState.
 * Unity's Start, Update and OnDestroy callbacks go straight to the machine, while Initialize
 * builds it in three steps: initialize the machine, register one state object per key, then wire
 * the transitions. The wiring forms a single chain (Installed, Register, Permissions, Pipe,
 * Maintain, Version, Spec, Complate, UnInstall). Every state in that chain up to Complate may also
 * jump to Failed. A state moves on by firing a trigger whose name equals the target state's name.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Utility;
using Utility.FSM;

namespace Opening
{
    public class OpeningSystem : MonoBehaviour, IGameService, IInitializable
    {
        //    Fields
        readonly FiniteStateMachine<OpeningState> _fsm = new FiniteStateMachine<OpeningState>();
        
        //    Unity Methods
        void Start()    => _fsm.OnStart();
        void Update()   => _fsm.OnUpdate();
        void OnDestroy() => _fsm.OnDestroy();

        //    Public Methods
        public void Initialize( InitializeArgs args )
        {
            // SetState refers to states by the keys that Register adds, so these three calls keep
            // this order.
            _fsm.Initialize();
            Register();
            SetState();
        }

        //    Private Methods
        void Register()
        {
            // Each key gets a new state object, created once for every Initialize call.
            _fsm.Register( OpeningState.Installed,   new InstalledState()       );
            _fsm.Register( OpeningState.Register,    new RegisterServiceState() );
            _fsm.Register( OpeningState.Permissions, new PermissionsCheckState() );
            _fsm.Register( OpeningState.Pipe,        new PipeCheckState()       );
            _fsm.Register( OpeningState.Maintain,    new MaintainCheckState()   );
            _fsm.Register( OpeningState.Version,     new VersionCheckState()    );
            _fsm.Register( OpeningState.Spec,        new SpecCheckState()       );
            _fsm.Register( OpeningState.Complate,    new ComplateState()        );
            _fsm.Register( OpeningState.Failed,      new FailedState()          );
            _fsm.Register( OpeningState.UnInstall,   new UnInstallState()       );
        }
        void SetState()
        {
            // Each On(trigger).Enter(target) pair uses the target's own name as the trigger
            // string. A state therefore advances with State.Trigger(OpeningState.X.ToString()), as
            // VersionCheckState and SpecCheckState do.
            _fsm.State( OpeningState.Installed   ).On( OpeningState.Register.ToString()    ).Enter( OpeningState.Register.ToString()    ).On( OpeningState.Failed.ToString() ).Enter( OpeningState.Failed.ToString() );
            _fsm.State( OpeningState.Register    ).On( OpeningState.Permissions.ToString() ).Enter( OpeningState.Permissions.ToString() ).On( OpeningState.Failed.ToString() ).Enter( OpeningState.Failed.ToString() );
            _fsm.State( OpeningState.Permissions ).On( OpeningState.Pipe.ToString()        ).Enter( OpeningState.Pipe.ToString()        ).On( OpeningState.Failed.ToString() ).Enter( OpeningState.Failed.ToString() );
            _fsm.State( OpeningState.Pipe        ).On( OpeningState.Maintain.ToString()    ).Enter( OpeningState.Maintain.ToString()    ).On( OpeningState.Failed.ToString() ).Enter( OpeningState.Failed.ToString() );
            _fsm.State( OpeningState.Maintain    ).On( OpeningState.Version.ToString()     ).Enter( OpeningState.Version.ToString()     ).On( OpeningState.Failed.ToString() ).Enter( OpeningState.Failed.ToString() );
            _fsm.State( OpeningState.Version     ).On( OpeningState.Spec.ToString()        ).Enter( OpeningState.Spec.ToString()        ).On( OpeningState.Failed.ToString() ).Enter( OpeningState.Failed.ToString() );
            _fsm.State( OpeningState.Spec        ).On( OpeningState.Complate.ToString()    ).Enter( OpeningState.Complate.ToString()    ).On( OpeningState.Failed.ToString() ).Enter( OpeningState.Failed.ToString() );
            // Failed and UnInstall get no outgoing transitions here, so each ends the chain.
            _fsm.State( OpeningState.Complate    ).On( OpeningState.UnInstall.ToString()   ).Enter( OpeningState.UnInstall.ToString()   ).On( OpeningState.Failed.ToString() ).Enter( OpeningState.Failed.ToString() );
        }
    }
}
