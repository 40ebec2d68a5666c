/*
 * Base component for the parts a Character drives. Character calls Initialization, the event hooks
 * and, every frame, EarlyProcess, Process and LateProcess, which are all empty here for subclasses
 * to fill. Initialization runs once and finds the owning Character up the parent chain unless
 * SetCharacter already assigned one. ResetModule clears the flag so it can run again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Utility
{
    public class CharacterModule : MonoBehaviour
    {
        [SerializeField] protected int ModuleID;
        /// <summary>
        /// Character.Freeze clears this and UnFreeze restores it. Authorized reads it, and
        /// subclasses can add conditions by overriding Authorized.
        /// </summary>
        public bool Permitted = true;
        public bool Initialized => IsInitialized;
        public virtual bool Authorized => Permitted;
        public int CharacterModuleID => ModuleID;
        protected bool IsInitialized; // 是否已經初始化
        protected Dictionary<string, GameObject> NodeCache = new Dictionary<string, GameObject>();
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
        protected Character Character;

        /// <summary>
        /// Character keeps its Update enabled only if at least one module overrides this to return
        /// true.
        /// </summary>
        public virtual bool NeedsFrameUpdate => false;


        protected virtual void Awake()
        {
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }


        protected virtual void OnDestroy()
        {
        }

        // 建構
        public virtual void Initialization()
        {
            if (IsInitialized)
            {
                return;
            }

            if (Character == null)
            {
                Character = GetComponentInParent<Character>();
            }

            IsInitialized = true;
        }


        public virtual void SetModuleID(int moduleID)
        {
            ModuleID = moduleID;
        }

        public virtual void SetCharacter(Character character)
        {
            Character = character;
        }

        public virtual void EarlyProcess()
        {
        }

        public virtual void Process()
        {
        }

        public virtual void LateProcess()
        {
        }
        
        public virtual void SetModulePermitted(bool modulePermitted)
        {
            Permitted = modulePermitted;
        }

        public virtual void ResetModule()
        {
            IsInitialized = false;
        }

        public virtual void RegisterEvent()
        {
        }

        public virtual void UnregisterEvent()
        {
        }
    }
}
