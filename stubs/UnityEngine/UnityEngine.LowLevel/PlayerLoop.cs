// Stand-in of Unity's PlayerLoop: the tree of update steps the engine runs each frame; scripts (UniTask) may replace it.
using System;
using UnityEngine.PlayerLoop;

namespace UnityEngine.LowLevel
{
    public static class PlayerLoop
    {
        static PlayerLoopSystem s_Current = GetDefaultPlayerLoop();

        static PlayerLoopSystem Step(Type type, PlayerLoopSystem.UpdateFunction update = null) =>
            new PlayerLoopSystem { type = type, updateDelegate = update };

        static PlayerLoopSystem Phase(Type type, params PlayerLoopSystem[] steps) =>
            new PlayerLoopSystem { type = type, subSystemList = steps };

        /// <summary>The engine's own loop: each phase holds marker steps; the engine's work hangs on a few of them.</summary>
        public static PlayerLoopSystem GetDefaultPlayerLoop() => new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                Phase(typeof(TimeUpdate), Step(typeof(TimeUpdate.WaitForLastPresentationAndUpdateTime))),
                Phase(typeof(Initialization), Step(typeof(Initialization.PlayerUpdateTime)), Step(typeof(Initialization.SynchronizeInputs))),
                Phase(typeof(EarlyUpdate), Step(typeof(EarlyUpdate.UpdatePreloading)), Step(typeof(EarlyUpdate.ExecuteMainThreadJobs), FrameSteps.InputPump)),
                Phase(typeof(FixedUpdate), Step(typeof(FixedUpdate.ScriptRunBehaviourFixedUpdate), EngineRuntime.RunFixedUpdate)),
                Phase(typeof(PreUpdate), Step(typeof(PreUpdate.CheckTexFieldInput))),
                Phase(typeof(Update),
                    Step(typeof(Update.ScriptRunBehaviourUpdate), EngineRuntime.RunStartAndUpdate),
                    Step(typeof(Update.ScriptRunDelayedDynamicFrameRate), FrameSteps.RunDelayed),
                    Step(typeof(Update.ScriptRunDelayedTasks), FrameSteps.RunPostedTasks)),
                Phase(typeof(PreLateUpdate),
                    Step(typeof(PreLateUpdate.ScriptRunBehaviourLateUpdate), EngineRuntime.RunLateUpdate)),
                Phase(typeof(PostLateUpdate),
                    Step(typeof(PostLateUpdate.PlayerSendFrameComplete), FrameSteps.EndOfFrame)),
            }
        };

        /// <summary>
        /// Gives a deep copy, so edits change nothing until SetPlayerLoop; each phase here holds
        /// only a few steps, unlike Unity's much longer default loop.
        /// </summary>
        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(s_Current);

        public static void SetPlayerLoop(PlayerLoopSystem loop) { s_Current = Copy(loop); }

        static PlayerLoopSystem Copy(PlayerLoopSystem s)
        {
            if (s.subSystemList != null)
            {
                var list = new PlayerLoopSystem[s.subSystemList.Length];
                for (int i = 0; i < list.Length; i++) list[i] = Copy(s.subSystemList[i]);
                s.subSystemList = list;
            }
            return s;
        }

        /// <summary>Runs one pass of the current loop: every update delegate, depth first, in order.</summary>
        internal static void RunOnce() => Run(s_Current);

        /// <summary>
        /// In this stub an exception from one delegate is logged and the pass goes on to the
        /// remaining steps.
        /// </summary>
        static void Run(PlayerLoopSystem s)
        {
            if (s.updateDelegate != null)
            {
                try { s.updateDelegate(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (s.subSystemList != null)
                foreach (PlayerLoopSystem sub in s.subSystemList) Run(sub);
        }
    }
}
