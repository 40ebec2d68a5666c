using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Utility.Singleton;

namespace Utility.ServiceLocator
{
    /// <summary>
    /// Holds one service per type. Register makes a plain service; RegisterMono takes the one the
    /// loaded scenes or a just-instantiated view hold, or makes a new object under this locator
    /// when none exists. Either way the service is initialized right after it is registered.
    /// Unregistering calls OnDestroyEvent on an IDestroyable and destroys an object the locator
    /// made itself; objects that scenes or views hold stay with their owner.
    /// A locator whose target scene is "BaseService" lives as long as the game (through
    /// LoadSceneMode.Single loads), and so do the objects it made; one with another target scene
    /// moves there and goes when that scene is unloaded.
    /// </summary>
    public class ServiceLocatorBase<T> : MonoSingleton<T> where T : MonoBehaviour
    {
        private const string PersistentSceneName = "BaseService";

        private readonly Dictionary<Type, IGameService> _services = new Dictionary<Type, IGameService>();
        private readonly HashSet<IGameService> _madeHere = new HashSet<IGameService>();

        /// <summary>Target scene; IsMoveToTargetScene sets it before returning true.</summary>
        protected string SceneName;

        #region Unity messages

        private void Awake()
        {
            OnAwake();
        }

        private void Start()
        {
            OnStart();
        }

        private void Update()
        {
            OnUpdate();
        }

        #endregion

        #region Hooks

        protected virtual void OnAwake()
        {
            if (!IsMoveToTargetScene() || string.IsNullOrEmpty(SceneName))
                return;

            if (SceneName == PersistentSceneName)
            {
                DontDestroyOnLoad(gameObject);
                return;
            }

            var scene = SceneManager.GetSceneByName(SceneName);
            if (scene.IsValid())
                SceneManager.MoveGameObjectToScene(gameObject, scene);
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnUpdate()
        {
        }

        /// <summary>A destroyed locator releases what it still holds.</summary>
        protected virtual void OnDestroy()
        {
            UnregisterAll();
        }

        /// <summary>False leaves the locator in the scene that was active when it was made.</summary>
        protected virtual bool IsMoveToTargetScene()
        {
            return false;
        }

        /// <summary>Where a locator lives is decided by IsMoveToTargetScene in OnAwake.</summary>
        protected override bool IsDestroyOnLoad()
        {
            return true;
        }

        #endregion

        #region Register

        /// <summary>
        /// A second call for a registered type keeps the first service unless replace is true, in
        /// which case the first is unregistered and a new one takes its place.
        /// </summary>
        public void Register<TS>(InitializeArgs args = null, bool replace = false) where TS : class, IGameService, new()
        {
            if (_services.TryGetValue(typeof(TS), out var held))
            {
                if (!replace)
                {
                    Debug.LogWarning($"[{GetType().Name}] {typeof(TS).Name} is already registered");
                    return;
                }

                _services.Remove(typeof(TS));
                Release(held);
            }

            var service = new TS();
            _services[typeof(TS)] = service;
            service.Initialize(args);
        }

        /// <summary>
        /// A second call while the registered TS still exists does nothing. skipAwakeRegister is
        /// accepted for callers that register a view here rather than from its Awake; no service
        /// registers itself. makePersistent keeps dontDestroyOnLoadTarget (or the service's root
        /// object) through LoadSceneMode.Single loads.
        /// </summary>
        public void RegisterMono<TS>(InitializeArgs initArgs = null, bool skipAwakeRegister = false,
            GameObject dontDestroyOnLoadTarget = null, bool makePersistent = false) where TS : MonoBehaviour, IGameService
        {
            if (_services.TryGetValue(typeof(TS), out var held) && (TS)held != null)
                return;

            var service = FindObjectOfType<TS>(true);
            if (service == null)
            {
                var go = new GameObject(typeof(TS).Name);
                go.transform.SetParent(transform, false);
                service = go.AddComponent<TS>();
                _madeHere.Add(service);
            }

            if (makePersistent)
                DontDestroyOnLoad(dontDestroyOnLoadTarget != null ? dontDestroyOnLoadTarget : service.transform.root.gameObject);

            _services[typeof(TS)] = service;
            service.Initialize(initArgs);
        }

        #endregion

        #region Look-up

        /// <summary>Null when no TS is registered.</summary>
        public TS GetService<TS>() where TS : class
        {
            return _services.TryGetValue(typeof(TS), out var service) ? service as TS : null;
        }

        public bool TryGetService<TS>(out TS service) where TS : class
        {
            service = GetService<TS>();
            return service != null;
        }

        public Dictionary<Type, IGameService> GetServiceDic()
        {
            return _services;
        }

        #endregion

        #region Unregister

        /// <summary>Warns when no TS is registered.</summary>
        public void Unregister<TS>() where TS : class
        {
            if (!_services.ContainsKey(typeof(TS)))
            {
                Debug.LogWarning($"[{GetType().Name}] {typeof(TS).Name} is not registered");
                return;
            }

            UnregisterSafe(typeof(TS));
        }

        /// <summary>Does nothing when the type is not registered.</summary>
        public void UnregisterSafe(Type type)
        {
            if (type == null || !_services.TryGetValue(type, out var service))
                return;

            _services.Remove(type);
            Release(service);
        }

        public void UnregisterAll()
        {
            var services = new List<IGameService>(_services.Values);
            _services.Clear();
            foreach (var service in services)
                Release(service);
        }

        private void Release(IGameService service)
        {
            if (service is IDestroyable destroyable)
                destroyable.OnDestroyEvent();

            if (_madeHere.Remove(service) && service is MonoBehaviour mono && mono != null)
                Destroy(mono.gameObject);
        }

        #endregion
    }
}
