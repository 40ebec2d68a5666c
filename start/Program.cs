// Does the engine's part of starting the game: makes the objects of the first scene ("BaseService"), tells the
// stand-in engine what each Addressables scene holds, and runs the frame loop until Application.Quit.
// A scene object with canvas nodes is built from its view, Assets/Views/Scenes/<scene>/<name>.json.
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Start
{
    public static class Program
    {
        public static void Main()
        {
            Addressables.RegisterScene("Opening", () =>
            {
                Make<Opening.OpeningInitializer>("OpeningInitializer");
                Make<Utility.MessageTable>("LocalizationUpdate");
            });
            Addressables.RegisterScene("Launch", () =>
            {
                Make<Launch.LaunchInitializer>("LaunchInitializer");
                View("Launch", "CanvasSetDefaultLanguage");
            });
            Addressables.RegisterScene("Login", () =>
            {
                Make<Login.LoginInitializer>("LoginInitializer");
                View("Login", "CanvasLogo");
                View("Login", "CanvasTouchToStart");
                View("Login", "CanvasLogin");
                View("Login", "CanvasGuestLogin");
                View("Login", "CanvasPrivacyPolicy");
                View("Login", "CanvasLoginTermsOfService");
                // The email login canvases, registered in the environments that offer that login (LoginInitializer).
                foreach (string name in new[] { "CanvasLoginSelect", "CanvasAccountLogin", "CanvasRegister", "CanvasForgotPassword" })
                    View("Login", name);
            });
            Addressables.RegisterScene("Lobby", () => Make<Lobby.LobbyInitializer>("LobbyInitializer"));
            Addressables.RegisterScene("GameNormal", () => Make<GameNormal.GameNormalIntializer>("GameNormalIntializer"));

            Engine.Run(() =>
            {
                // Opening and Login load in Single mode: everything here but the initializer is kept.
                Keep(Make<Utility.AddressablesService>("AddressablesService"));
                Keep(Make<Utility.HotFixService>("HotFixService"));
                Keep(Make<Utility.LoadAndInstantiateService>("LoadAndInstantiateService"));
                foreach (string name in new[]
                {
                    "BaseMGR", "LoginMGR", "LobbyMGR", "GameNormalMGR",
                    "CanvasTip", "CanvasMessageBox", "CanvasSound", "CanvasLoading", "CanvasLaunchLoading",
                    "CanvasAuthLoading", "CanvasNetworkReachabilityMGR", "CanvasWatting", "CanvasBlock",
                    "CanvasTutorialSimulation", "CanvasLoopLoading"
                })
                    Keep(View("BaseService", name));
                Make<BaseService.BaseServiceInitializer>("BaseServiceInitializer");
            }, "BaseService");
        }

        private static GameObject Make<T>(string name) where T : Component => new GameObject(name, typeof(T));

        private static GameObject View(string scene, string name)
        {
            var go = UnityEngine.Object.Instantiate(ViewLoader.Template($"Scenes/{scene}/{name}"));
            go.name = name;
            return go;
        }

        private static void Keep(GameObject go) => UnityEngine.Object.DontDestroyOnLoad(go);
    }
}
