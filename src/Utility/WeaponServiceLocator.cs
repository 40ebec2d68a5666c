/*
 * Declares the singleton service locator for weapons, named "WeaponServiceLocator" and placed in
 * the "WeaponExample" scene; its lifecycle hooks only call the base versions.
 */
using Utility.ServiceLocator;

namespace Utility
{
    public class WeaponServiceLocator : ServiceLocatorBase<WeaponServiceLocator>
    {
        protected override string GetSingletonName()
        {
            return "WeaponServiceLocator";
        }

        protected override bool IsMoveToTargetScene()
        {
            // SceneName is assigned here, as a side effect of this check.
            SceneName = "WeaponExample";
            return true;
        }

        protected override void OnAwake()
        {
            base.OnAwake();
        }

        protected override void OnStart()
        {
            base.OnStart();
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }
    }
}
