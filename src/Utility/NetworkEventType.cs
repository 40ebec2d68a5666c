namespace Utility
{
    /// <summary>Socket state changes: connected, or forced off by the server.</summary>
    public enum NetworkEventType
    {
        Connect,
        ForceDisconnect
    }
}
