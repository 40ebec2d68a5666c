using Utility.ServiceLocator;

/// <summary>
/// Locator for services every scene uses (analytics, server time); it lives as long as the game.
/// </summary>
public class GeneralServiceLocator : ServiceLocatorBase<GeneralServiceLocator>
{
    protected override string GetSingletonName()
    {
        return nameof(GeneralServiceLocator);
    }

    protected override bool IsMoveToTargetScene()
    {
        SceneName = "BaseService";
        return true;
    }
}
