// Stand-in of Unity's Diagnostics.Utils: ForceCrash ends the process at once, as a crash would.
using System;

namespace UnityEngine.Diagnostics
{
    public static class Utils
    {
        public static void ForceCrash(ForcedCrashCategory crashCategory)
        {
            Environment.FailFast("Forced crash: " + crashCategory);
        }
    }
}
