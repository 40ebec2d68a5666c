/// <summary>
/// A service a ServiceLocatorBase holds, keyed by its type.
/// </summary>
public interface IGameService : IInitializable
{
}
