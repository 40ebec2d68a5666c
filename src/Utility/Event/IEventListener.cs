namespace Utility.Event
{
    /// <summary>
    /// Receives every T sent through EventMGR.SendNotify while subscribed.
    /// </summary>
    public interface IEventListener<T>
    {
        void OnEventTrigger(T e);
    }
}
