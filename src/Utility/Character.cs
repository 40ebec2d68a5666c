/*
 * Coordinates a set of CharacterModule components as one unit. Initialization builds a status
 * state machine, gathers modules from this GameObject and from the children of each GameObject in
 * AdditionalModuleList, initializes them, registers their events and moves to Normal. Each frame,
 * Update forwards to EarlyProcess, Process and LateProcess on every enabled, initialized module,
 * but the component stays enabled only while some module reports NeedsFrameUpdate. Freeze and
 * UnFreeze switch the state machine and the modules' Permitted flags together. ResetCharacter
 * unregisters events and resets modules so the character can be initialized again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Utility
{
    public class Character : MonoBehaviour
    {
        [Header("Character")]
        public bool AutoInitialize;
        [Header("Modules")]
        public List<GameObject> AdditionalModuleList;
        public enum CharacterStatus
        {
            Null,
            Create,
            Normal,
            Frozen,
        }

        /// <summary>
        /// Created in Initialization. Freeze, UnFreeze and OnDestroy read it, so those need
        /// Initialization to have run first.
        /// </summary>
        protected StateMachine<CharacterStatus> CharacterState;
        /// <summary>
        /// Status that UnFreeze restores; it is written only when Freeze starts from a status that
        /// is not Frozen.
        /// </summary>
        protected CharacterStatus CharacterStateBeforeFreeze;
        /// <summary>
        /// Filled lazily by CacheModulesAtInit: modules on this GameObject first, then those under
        /// AdditionalModuleList entries in list order. FindModule returns the first match in that
        /// order.
        /// </summary>
        protected CharacterModule[] CharacterModules;

        protected bool IsInitialized; // 是否已經完成初始化
        
        public bool Initialized => IsInitialized;
        protected bool ModulesCachedInitialized; // 是否已經初始化Modules快取
        /// <summary>
        /// ResetCharacter sets this to -1.
        /// </summary>
        public int CharacterID { get; protected set; }
        
        
        protected virtual void Awake()
        {

        }

        protected virtual void Start()
        { 
            if (AutoInitialize)
            {
                Initialization();
            }
            else
            {
                // 尚未初始化就不啟用Update
                if (!IsInitialized)
                {
                    // Disabling stops Update; Initialization later re-enables it through
                    // RefreshFrameUpdate only if some module needs per-frame work.
                    enabled = false;
                }
            }
        }

        protected virtual void Update()
        {
            if (IsInitialized)
            {
                EveryFrame();
            }
        }

        protected virtual void OnDestroy()
        {
            // An uninitialized character has no state machine, so there is nothing to tear down.
            if (!IsInitialized) return;
            CharacterState.ChangeState(CharacterStatus.Null);
            UnregisterEvent();
        }

        // 建構
        public virtual void Initialization()
        {
            // Repeated calls are ignored until ResetCharacter clears IsInitialized.
            if (IsInitialized) return;

            CharacterState = new StateMachine<CharacterStatus>(gameObject);
            CharacterState.ChangeState(CharacterStatus.Create);
            // Order matters: modules are cached before they are initialized, and initialized
            // before RegisterEvent, which skips any module whose Initialized flag is false.
            CacheModulesAtInit();
            InitializeModules();
            RegisterEvent();
            CharacterState.ChangeState(CharacterStatus.Normal);
            IsInitialized = true;
            // Runs after IsInitialized is set, so the enabled flag ends up reflecting whether any
            // module needs Update.
            RefreshFrameUpdate();
        }

        public virtual void CacheModules()
        {
            // A re-scan replaces the whole cache, and modules found here are not initialized by
            // this method.
            CharacterModules = gameObject.GetComponents<CharacterModule>();
            if (AdditionalModuleList != null && AdditionalModuleList.Count > 0)
            {
                List<CharacterModule> allModules = new List<CharacterModule>();

                for (int i = 0; i < CharacterModules.Length; i++)
                {
                    allModules.Add(CharacterModules[i]);
                }

                for (int i = 0; i < AdditionalModuleList.Count; i++)
                {
                    // Null list entries are skipped.
                    if (AdditionalModuleList[i] == null) continue;

                    var additionalModules = AdditionalModuleList[i].GetComponentsInChildren<CharacterModule>();
                    foreach (var module in additionalModules)
                    {
                        // The owner is assigned directly because these modules may sit outside
                        // this GameObject's parent chain, where their own GetComponentInParent
                        // lookup would not reach this character.
                        module.SetCharacter(this);
                        allModules.Add(module);
                    }
                }

                CharacterModules = allModules.ToArray();
            }

            ModulesCachedInitialized = true;

            // Before initialization, Initialization itself calls RefreshFrameUpdate.
            if (IsInitialized)
            {
                RefreshFrameUpdate();
            }
        }

        public T FindModule<T>() where T : CharacterModule
        {
            // Lets lookups work before Initialization; the first call fills the cache.
            CacheModulesAtInit();
            
            foreach (var module in CharacterModules)
            {
                if (module is T)
                {
                    return (T)module;
                }
            }

            // With no module of type T this returns null, while FindModules returns an empty array
            // instead.
            return null;
        }

        public T[] FindModules<T>() where T : CharacterModule
        {
            CacheModulesAtInit();
            
            var list = new List<T>();

            foreach (var module in CharacterModules)
            {
                if (module is T)
                {
                    list.Add(module as T);
                }
            }

            return list.ToArray();
        }

        public void SetCharacterID(int characterID)
        {
            CharacterID = characterID;
        }
        
        public virtual void Freeze()
        {
            // Without this guard, a second Freeze would save Frozen as the prior status and
            // UnFreeze could never leave it.
            if (CharacterState.CurrentState == CharacterStatus.Frozen)
            {
                return;
            }

            CharacterStateBeforeFreeze = CharacterState.CurrentState;
            CharacterState.ChangeState(CharacterStatus.Frozen);
            // Re-checked after the change, so modules are blocked only when the status really
            // became Frozen.
            if (CharacterState.CurrentState == CharacterStatus.Frozen)
            {
                foreach (var module in CharacterModules)
                {
                    module.Permitted = false;
                }
            }

        }

        public virtual void UnFreeze()
        {
            if (CharacterState.CurrentState != CharacterStatus.Frozen)
            {
                return;
            }

            // Example: Freeze from Normal saves Normal, so UnFreeze returns to Normal and sets
            // every module's Permitted to true, including modules that had been denied before the
            // freeze.
            CharacterState.ChangeState(CharacterStateBeforeFreeze);
            if (CharacterState.CurrentState != CharacterStatus.Frozen)
            {
                foreach (var module in CharacterModules)
                {
                    module.Permitted = true;
                }
            }
        }

        public virtual void ResetCharacter()
        {
            // Must run while IsInitialized is still true, because UnregisterEventModules returns
            // early otherwise.
            UnregisterEvent();
            foreach (var module in CharacterModules)
            {
                // Disabled modules are skipped. The module cache is kept, so a later
                // Initialization re-initializes the same modules.
                if (module.enabled)
                {
                    module.ResetModule();
                }
            }

            CharacterID = -1;
            IsInitialized = false;
            // Stops Update until Initialization runs again.
            enabled = false;
        }

        protected virtual void RegisterEvent()
        {
            RegisterEventModules();
        }
        
        protected virtual void RegisterEventModules()
        {
            foreach (var module in CharacterModules)
            {
                if (module.enabled && module.Initialized)
                {
                    module.RegisterEvent();
                }
            }
        }

        protected virtual void UnregisterEvent()
        {
            UnregisterEventModules();
        }

        protected virtual void UnregisterEventModules()
        {
            if (!IsInitialized) return;

            foreach (var module in CharacterModules)
            {
                if (module.enabled && module.Initialized)
                {
                    module.UnregisterEvent();
                }
            }
        }

        protected virtual void CacheModulesAtInit()
        {
            if (ModulesCachedInitialized) return;
            CacheModules();
        }

        protected virtual void EveryFrame()
        {
            EarlyProcessModules();
            // While time is paused (timeScale 0) only EarlyProcess runs, so per-frame work that
            // must continue during a pause belongs there.
            if (Time.timeScale != 0)
            {
                ProcessModules();
                LateProcessModules();
            }
        }

        protected virtual void EarlyProcessModules()
        {
            foreach (var module in CharacterModules)
            {
                // In every phase, modules that are disabled or not yet initialized are skipped.
                if (module.enabled && module.Initialized)
                {
                    module.EarlyProcess();
                }
            }
        }

        protected virtual void ProcessModules()
        {
            foreach (var module in CharacterModules)
            {
                if (module.enabled && module.Initialized)
                {
                    module.Process();
                }
            }
        }

        protected virtual void LateProcessModules()
        {
            foreach (var module in CharacterModules)
            {
                if (module.enabled && module.Initialized)
                {
                    module.LateProcess();
                }
            }
        }

        private void RefreshFrameUpdate()
        {
            bool needsFrameUpdate = false;

            if (CharacterModules != null)
            {
                foreach (var module in CharacterModules)
                {
                    if (module != null && module.NeedsFrameUpdate)
                    {
                        needsFrameUpdate = true;
                        break;
                    }
                }
            }

            // The base CharacterModule reports false, so a character whose modules never override
            // NeedsFrameUpdate keeps Update off. The scan stops at the first module that needs it.
            enabled = needsFrameUpdate;
        }

        private void InitializeModules()
        {
            foreach (var module in CharacterModules)
            {
                // Every cached module is initialized, whether enabled or not.
                module.Initialization();
            }
        }
    }
}
