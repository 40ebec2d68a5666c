// Stand-in of Unity's Time: frame clock values, advanced by the engine's frame loop.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();

        public static float timeScale { get; set; } = 1f;
        public static double timeAsDouble { get; internal set; }
        public static float time => (float)timeAsDouble;
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float smoothDeltaTime { get; internal set; }
        /// <summary>
        /// This is a fixed constant here, while Unity exposes maximumDeltaTime as a public settable
        /// property with this default.
        /// </summary>
        const float maximumDeltaTime = 0.3333333f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;

        /// <summary>Starts a new frame: unscaledDelta is the real time since the last frame.</summary>
        internal static void Advance(float unscaledDelta)
        {
            if (unscaledDelta > maximumDeltaTime) unscaledDelta = maximumDeltaTime;
            if (unscaledDelta < 0f) unscaledDelta = 0f;
            frameCount++;
            unscaledDeltaTime = unscaledDelta;
            unscaledTimeAsDouble += unscaledDelta;
            deltaTime = unscaledDelta * timeScale;
            timeAsDouble += deltaTime;
            smoothDeltaTime = smoothDeltaTime == 0f ? deltaTime : smoothDeltaTime * 0.8f + deltaTime * 0.2f;
        }
    }
}
