/*
 * Named singleton service locator for the login module, which asks to be moved into the
 * "BaseService" scene.
 */
using Utility.ServiceLocator;

namespace Login
{
    public class LoginServiceLocator : ServiceLocatorBase<LoginServiceLocator>
    {
        protected override string GetSingletonName()
        {
            return nameof(LoginServiceLocator);
        }

        protected override bool IsMoveToTargetScene()
        {
            // SceneName is set as a side effect of this check, before it returns true.
            SceneName = "BaseService";
            return true;
        }
    }
}
