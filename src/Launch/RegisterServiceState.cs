/*
 * Registers the default-language canvas with the launch locator, then waits for addressable
 * loading to finish. It moves to Complate either right away, when CacheData already reports
 * loading finished, or later on a LoadAddressableFinish event.
 */
using Cysharp.Threading.Tasks;
using Utility.Event;
using Utility.FSM;
using Utility.Singleton;

namespace Launch
{
    public class RegisterServiceState : IState, IEventListener<Utility.LaunchEvent>
    {
        public FSState State { get; set; }

        public void OnEventTrigger(Utility.LaunchEvent events)
        {
            if (events.Type == Utility.LaunchEventType.LoadAddressableFinish)
            {
                State.Trigger(LaunchState.Complate.ToString());
            }
        }

        public void OnEnter(string prevState)
        {

            EventMGR.Subscribe(this);
            MonoSingleton<LaunchServiceLocator>.Inst.RegisterMono<Utility.CanvasSetDefaultLanguage>();


            // Needed because a finish that happened before entry raises no event this state could
            // still receive.
            if (Singleton<Utility.CacheData>.Inst.IsLoadAddressableFinish)
            {
                State.Trigger(LaunchState.Complate.ToString());
            }

        }

        public void OnExit(string nextState)
        {
            EventMGR.UnSubscribe(this);
        }

        public void OnUpdate()
        {
        }
    }
}
