// Engine stand-in internals: the engine's work in the player loop besides script messages.
namespace UnityEngine
{
    internal static class FrameSteps
    {
        internal static void InputPump()
        {
            EngineRuntime.RunPendingStarts();
            Engine.RaiseOnFrame();
        }

        internal static void RunDelayed()
        {
            Invokes.Run();
            Coroutines.Run(false);
        }

        internal static void RunPostedTasks() => Engine.Context.Exec();

        internal static void EndOfFrame()
        {
            Coroutines.Run(true);
            EngineRuntime.RunPendingDestroys();
        }
    }
}
