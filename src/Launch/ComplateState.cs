/*
 * Final success state: on entry it closes the boot tracker as succeeded, raises LaunchFinish and
 * at once triggers UnInstall, doing no per-frame work.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility.FSM;
using Utility.Localization;
using Utility.Singleton;

namespace Launch
{
    public class ComplateState : IState
    {
        public FSState State { get; set; }

        public void OnEnter(string prevState)
        {
            Utility.AnalyticsLoadingTracker.Complete("boot", true);
            Utility.LaunchEvent.Trigger(Utility.LaunchEventType.LaunchFinish);
            State.Trigger(LaunchState.UnInstall.ToString());
        }

        public void OnExit(string nextState)
        {
        }

        public void OnUpdate()
        {
        }
    }
}
