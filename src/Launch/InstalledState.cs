/*
 * First launch state: it turns the Unity logger on or off by environment, then immediately
 * triggers Register.
 */
using UnityEngine;
using Utility.FSM;
using Utility.Singleton;

namespace Launch
{
    public class InstalledState : IState
    {
        public FSState State { get; set; }

        public void OnEnter(string prevState)
        {
            ConfigureLogging();
            
            
            State.Trigger(LaunchState.Register.ToString());
            
        }

        public void OnExit(string nextState)
        {
        }

        public void OnUpdate()
        {
        }

        private void ConfigureLogging()
        {
            var environment = Singleton<Utility.StaticData>.Inst.Environment;

            // Development and Staging enable logging and Production disables it; any other value
            // leaves the logger's current setting unchanged, because there is no default case.
            switch (environment)
            {
                case Utility.Environment.Development:
                case Utility.Environment.Staging:
                    Debug.unityLogger.logEnabled = true;
                    break;
                case Utility.Environment.Production:
                    Debug.unityLogger.logEnabled = false;
                    break;
            }
        }
    }
}
