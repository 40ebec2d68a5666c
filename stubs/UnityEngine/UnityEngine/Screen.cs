// Stand-in of Unity's Screen: a fixed portrait phone screen of the game's design size 1080x2400 (UNITY_SCREEN_WIDTH/HEIGHT override it).
using System;

namespace UnityEngine
{
    public static class Screen
    {
        static int Env(string name, int fallback) => int.TryParse(Environment.GetEnvironmentVariable(name), out int v) ? v : fallback;

        public static int width { get; } = Env("UNITY_SCREEN_WIDTH", 1080);
        public static int height { get; } = Env("UNITY_SCREEN_HEIGHT", 2400);
        public static float dpi => 440f;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }
}
