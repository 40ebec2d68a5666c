/*
 * Registers CanvasLoading with the service locator in Awake, then destroys its own GameObject in
 * Start, leaving only that registration behind.
 */
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class LoadingInitializer : MonoBehaviour
    {
        void Awake()
        {
            RegisterService();
        }

        void Start()
        {
            Destroy(gameObject);
        }

        void RegisterService()
        {
            MonoSingleton<BaseServiceLocator>.Inst.RegisterMono<CanvasLoading>();
        }
    }
}
