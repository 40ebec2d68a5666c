namespace Utility
{
    /// <summary>Ping display requests: start measuring, show the result, stop.</summary>
    public enum PingEventType
    {
        PingStart,
        PingResult,
        PingEnd,
        // Other names the callers use for the same requests.
        SendPing = PingStart,
        GetPing = PingResult,
        EndPing = PingEnd,
        Stop = PingEnd
    }
}
