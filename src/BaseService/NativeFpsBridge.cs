namespace BaseService
{
    /// <summary>
    /// Process memory and thermal state for the FPS overlay. The thermal state is not readable
    /// here, which the overlay shows as N/A (-1).
    /// </summary>
    public static class NativeFpsBridge
    {
        public static long GetMemoryFootprintBytes()
        {
            return System.Diagnostics.Process.GetCurrentProcess().WorkingSet64;
        }

        public static int GetThermalState()
        {
            return -1;
        }
    }
}
