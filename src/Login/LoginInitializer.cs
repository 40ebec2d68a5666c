/*
 * Registers the login scene's MonoBehaviour services with the LoginServiceLocator singleton during
 * Awake, adding four account-flow canvases only in two environments, then destroys its own
 * GameObject in Start.
 */
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Login
{
    public class LoginInitializer : MonoBehaviour
    {
        private void Awake()
        {
            RegisterService();
        }

        private void Start()
        { 
            // Start runs after this object's Awake, so registration is complete before the object
            // removes itself; nothing here is needed afterwards.
            Destroy(gameObject);
        }

        private void RegisterService()
        {
            // Each call registers one component type with the locator; the seven before the
            // environment check are registered in every environment.
            MonoSingleton<LoginServiceLocator>.Inst.RegisterMono<LoginSystem>();
            MonoSingleton<LoginServiceLocator>.Inst.RegisterMono<CanvasTouchToStart>();
            MonoSingleton<LoginServiceLocator>.Inst.RegisterMono<CanvasLogin>();
            MonoSingleton<LoginServiceLocator>.Inst.RegisterMono<CanvasLogo>();
            MonoSingleton<LoginServiceLocator>.Inst.RegisterMono<CanvasGuestLogin>();
            MonoSingleton<LoginServiceLocator>.Inst.RegisterMono<CanvasPrivacyPolicy>();
            MonoSingleton<LoginServiceLocator>.Inst.RegisterMono<CanvasLoginTermsOfService>();
            
            // These canvases are registered only in the environments whose login screen wires the
            // account login button (CanvasLogin): Master01 and Save01.
            if (StaticData.Inst.Environment == Environment.Master01 ||
                StaticData.Inst.Environment == Environment.Save01)
            {
                MonoSingleton<LoginServiceLocator>.Inst.RegisterMono<CanvasLoginSelect>();
                MonoSingleton<LoginServiceLocator>.Inst.RegisterMono<CanvasAccountLogin>();
                MonoSingleton<LoginServiceLocator>.Inst.RegisterMono<CanvasRegister>();
                MonoSingleton<LoginServiceLocator>.Inst.RegisterMono<CanvasForgotPassword>();
            }
        }
    }
}
