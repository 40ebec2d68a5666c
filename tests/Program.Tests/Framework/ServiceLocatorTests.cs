/*
 * Tests ServiceLocatorBase through a private TestLocator. Plain services are created and
 * initialized once on Register and released on Unregister. MonoBehaviour services are taken from
 * the loaded scene when one exists there, and otherwise created under the locator. The constructor
 * registers three scenes with the Engine, where FwPanels builds a Cav_Panel object holding a
 * PanelService, and then empties the locator so each test starts clean. Engine.Tick is called
 * before checks that depend on an object having been destroyed.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Utility.ServiceLocator;
using Xunit;

namespace Program.Tests.Framework
{
    [Collection("Engine")]
    public class ServiceLocatorTests
    {
        private class TestLocator : ServiceLocatorBase<TestLocator>
        {
            protected override bool IsMoveToTargetScene()
            {
                SceneName = "BaseService";
                return true;
            }
        }

        /// <summary>
        /// Counts Initialize calls and flags OnDestroyEvent, so tests can see that Register and
        /// Unregister reached it.
        /// </summary>
        private class ApiService : IGameService, IDestroyable
        {
            public int Initialized;
            public bool Destroyed;

            public void Initialize(InitializeArgs args) => Initialized++;

            public void OnDestroyEvent() => Destroyed = true;
        }

        private class PanelService : MonoBehaviour, IGameService
        {
            public int Initialized;

            public void Initialize(InitializeArgs args) => Initialized++;
        }

        public ServiceLocatorTests()
        {
            Engine.RegisterScene("FwSceneA", () => { });
            Engine.RegisterScene("FwSceneB", () => { });
            Engine.RegisterScene("FwPanels", () => new GameObject("Cav_Panel").AddComponent<PanelService>());
            // TestLocator.Inst outlives each test, so services left by an earlier test are cleared
            // here.
            TestLocator.Inst.UnregisterAll();
        }

        [Fact]
        public void Register_initializes_once_and_Unregister_releases()
        {
            var locator = TestLocator.Inst;
            Assert.False(locator.TryGetService<ApiService>(out _));

            locator.Register<ApiService>();
            var api = locator.GetService<ApiService>();
            locator.Register<ApiService>();                        // a repeat keeps the first

            Assert.Same(api, locator.GetService<ApiService>());
            Assert.Equal(1, api.Initialized);
            // The dictionary returned by GetServiceDic holds the same instance, keyed by the
            // service type.
            Assert.Same(api, locator.GetServiceDic()[typeof(ApiService)]);

            locator.Unregister<ApiService>();
            locator.UnregisterSafe(typeof(ApiService));            // already gone: nothing happens

            Assert.True(api.Destroyed);
            Assert.Null(locator.GetService<ApiService>());
        }

        [Fact]
        public void RegisterMono_takes_the_scene_object_and_leaves_it_to_its_scene()
        {
            Engine.LoadScene("FwPanels", LoadSceneMode.Single);
            // This is the PanelService that the FwPanels scene builder created.
            var scenePanel = Object.FindObjectOfType<PanelService>();

            TestLocator.Inst.RegisterMono<PanelService>();
            // A repeated RegisterMono keeps the first service and must not initialize it again, so
            // Initialized stays at 1.
            TestLocator.Inst.RegisterMono<PanelService>();
            Assert.Same(scenePanel, TestLocator.Inst.GetService<PanelService>());
            Assert.Equal(1, scenePanel.Initialized);

            TestLocator.Inst.Unregister<PanelService>();
            Engine.Tick();
            // Unity's overloaded comparison reports a destroyed object as null. The panel the
            // scene owns survives Unregister and only goes away when another scene is loaded in
            // Single mode.
            Assert.True(scenePanel != null);

            Engine.LoadScene("FwSceneA", LoadSceneMode.Single);
            Assert.True(scenePanel == null);
        }

        [Fact]
        public void RegisterMono_makes_a_missing_service_that_lives_until_unregistered()
        {
            // FwSceneA holds no PanelService, so RegisterMono has to create one.
            Engine.LoadScene("FwSceneA", LoadSceneMode.Single);
            var locator = TestLocator.Inst;

            locator.RegisterMono<PanelService>();
            var made = locator.GetService<PanelService>();
            Engine.LoadScene("FwSceneB", LoadSceneMode.Single);

            Assert.True(locator != null && made != null);
            // The created service sits under the locator's transform and survives the Single load
            // of FwSceneB together with it.
            Assert.Same(locator.transform, made.transform.parent);
            Assert.Equal(1, made.Initialized);

            locator.Unregister<PanelService>();
            Engine.Tick();
            // Unlike the panel taken from a scene, a created service is destroyed by Unregister.
            Assert.True(made == null);
        }
    }
}
