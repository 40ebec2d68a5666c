/*
 * A state-machine state that only logs, under the "[BigFSM]" tag and its own class name, when it
 * is entered and when it is left; its per-frame update does nothing.
 */
using Utility;
using Utility.FSM;
using Utility.Singleton;

namespace BaseService
{
    public class FailedState : IState
    {
        public FSState State { get; set; }

        public FailedState()
        {
            Register();
        }

        public void OnEnter(string prevState)
        {
            // GetType().Name gives the runtime class, so a subclass logs its own name.
            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} [onEnter]");
        }

        public void OnExit(string nextState)
        {
            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} [onExit]");
        }

        public void OnUpdate()
        {
        }

        private void Register()
        {
        }
    }
}
