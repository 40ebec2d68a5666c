// Stand-in glue (no Unity counterpart): hooks the UI into the engine stand-in's frame loop when the engine starts —
// ConsoleInput reads standard input and is pumped early in each frame; the canvases update (willRenderCanvases, layout
// and graphic rebuilds) after LateUpdate, as Unity does before rendering.
using System;
using UnityEngine.EventSystems;
using UnityEngine.LowLevel;

namespace UnityEngine.UI
{
    internal static class UIPlayerLoop
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Install()
        {
            Engine.OnFrame += ConsoleInput.Pump;
            ConsoleInput.StartReading();

            var loop = UnityEngine.LowLevel.PlayerLoop.GetCurrentPlayerLoop();
            var phases = loop.subSystemList;
            for (int i = 0; i < phases.Length; i++)
            {
                if (phases[i].type != typeof(UnityEngine.PlayerLoop.PostLateUpdate)) continue;
                var steps = phases[i].subSystemList ?? Array.Empty<PlayerLoopSystem>();
                if (Array.Exists(steps, s => s.type == typeof(CanvasUpdateRegistry))) return;
                var list = new PlayerLoopSystem[steps.Length + 1];
                list[0] = new PlayerLoopSystem { type = typeof(CanvasUpdateRegistry), updateDelegate = Canvas.ForceUpdateCanvases };
                Array.Copy(steps, 0, list, 1, steps.Length);
                phases[i].subSystemList = list;
            }
            loop.subSystemList = phases;
            UnityEngine.LowLevel.PlayerLoop.SetPlayerLoop(loop);
        }
    }
}
