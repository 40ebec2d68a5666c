/*
 * Sets up the launch flow: Awake registers LaunchSystem as a MonoBehaviour service in
 * LaunchServiceLocator, and Start then destroys this initializer's GameObject.
 */
using UnityEngine;
using Utility.Singleton;

namespace Launch
{
    /// <summary>
    /// 啟動系統初始化(註冊系統)
    /// </summary>
    public class LaunchInitializer : MonoBehaviour
    {
        private void Awake()
        {
            RegisterService();
        }
        private void Start()
        {
            Destroy(gameObject);
        }
        private void RegisterService()
        {
             MonoSingleton<LaunchServiceLocator>.Inst.RegisterMono<LaunchSystem>();
        }
    }
}
