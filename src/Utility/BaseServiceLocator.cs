/*
 * Configures the base-service locator. Its singleton object is named "BaseServiceInitializer". The
 * scene-move check sets SceneName to "BaseService" before returning true, so the target scene is
 * set whenever the base class asks. The lifecycle overrides only call the base class.
 */
using QUAMEDOR;
using Utility.ServiceLocator;
using UnityEngine;

namespace Utility
{
    public class BaseServiceLocator : ServiceLocatorBase<BaseServiceLocator> {
        protected override string GetSingletonName() {
            return "BaseServiceInitializer";
        }
        protected override bool IsMoveToTargetScene() {
            SceneName = "BaseService";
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
