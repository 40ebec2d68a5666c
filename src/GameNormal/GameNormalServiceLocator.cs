/*
 * Service locator singleton for the normal game mode, named "GameNormalServiceLocator"; its
 * lifecycle overrides only call their base versions.
 */
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.ServiceLocator;
using Utility.Singleton;

namespace GameNormal
{
    /// <summary>
    /// 遊戲為普通的服務定位器
    /// </summary>
    public class GameNormalServiceLocator : ServiceLocatorBase<GameNormalServiceLocator>
    {
        protected override string GetSingletonName()
        {
            return "GameNormalServiceLocator";
        }
        protected override bool IsMoveToTargetScene()
        {
            // This query also sets SceneName to "BaseService" before it returns true.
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
