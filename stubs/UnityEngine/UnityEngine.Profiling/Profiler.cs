// Stand-in of Unity's Profiler memory counters, read from the .NET runtime.
using System;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => Math.Max(GC.GetGCMemoryInfo().TotalCommittedBytes, GC.GetTotalMemory(false));
        public static long GetTotalUnusedReservedMemoryLong() => Math.Max(0L, GetTotalReservedMemoryLong() - GC.GetTotalMemory(false));
        public static long GetAllocatedMemoryForGraphicsDriver() => 0L;

        // A texture counts its RGBA pixels; other objects have no native memory here.
        public static long GetRuntimeMemorySizeLong(Object o)
        {
            if (o is Texture t) return 4L * t.width * t.height;
            return 0L;
        }
    }
}
