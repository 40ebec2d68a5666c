/*
 * Sets up the normal game mode: Awake registers GameNormalSystem as a MonoBehaviour service in
 * GameNormalServiceLocator, and Start then destroys this initializer's GameObject.
 */
using UnityEngine;
using Utility.Singleton;

namespace GameNormal
{
    /// <summary>
    /// 初始化遊戲
    /// </summary>
    public class GameNormalIntializer : MonoBehaviour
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
            MonoSingleton<GameNormalServiceLocator>.Inst.RegisterMono<GameNormalSystem>();
        }
    }
}
