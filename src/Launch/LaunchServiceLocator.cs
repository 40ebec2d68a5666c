/*
 * Service locator singleton for the launch flow, named "LaunchServiceLocator"; IsMoveToTargetScene
 * sets SceneName to "Launch" and then returns true.
 */
using Utility.ServiceLocator;

namespace Launch
{
    public class LaunchServiceLocator : ServiceLocatorBase<LaunchServiceLocator>
    {
        protected override string GetSingletonName()
        {
            return "LaunchServiceLocator";
        }
        protected override bool IsMoveToTargetScene()
        {
            SceneName = "Launch";
            return true;
        }
    }
}
