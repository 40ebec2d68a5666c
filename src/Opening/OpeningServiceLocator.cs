/*
 * Service locator for the opening flow; its scene-move query also sets "Opening" as the target
 * scene and answers yes.
 */
using Utility.ServiceLocator;

namespace Opening
{
    public class OpeningServiceLocator : ServiceLocatorBase<OpeningServiceLocator>
    {
        override protected string GetSingletonName()
        {
            return "OpeningServiceLocator";
        }

        override protected bool IsMoveToTargetScene()
        {
            SceneName = "Opening";
            return true;
        }
    }
}
