namespace Utility
{
    /// <summary>Garbage collection requests.</summary>
    public enum GarbageCollectionEventType
    {
        MemoryCleanup
    }
}
