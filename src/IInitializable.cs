/// <summary>
/// Something a service locator initializes right after registering it.
/// </summary>
public interface IInitializable
{
    void Initialize(InitializeArgs args);
}
