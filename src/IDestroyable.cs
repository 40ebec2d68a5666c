/// <summary>
/// A service that releases its subscriptions when its locator unregisters it.
/// </summary>
public interface IDestroyable
{
    void OnDestroyEvent();
}
