/*
 * Registers OpeningSystem with the opening service locator as soon as this component's Awake runs.
 */
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Opening
{
    public class OpeningInitializer : MonoBehaviour
    {
        void Awake()
        {
            RegisterService();
        }

        void RegisterService()
        {
            MonoSingleton<OpeningServiceLocator>.Inst.RegisterMono<OpeningSystem>();
        }
    }
}
