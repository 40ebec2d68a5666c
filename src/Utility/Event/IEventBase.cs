namespace Utility.Event
{
    /// <summary>
    /// Marker for classes that take part in the event bus.
    /// </summary>
    public interface IEventBase
    {
    }
}
