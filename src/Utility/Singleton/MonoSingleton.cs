using UnityEngine;

namespace Utility.Singleton
{
    /// <summary>
    /// Single MonoBehaviour of type T. Inst takes the one the loaded scenes hold, or makes a new
    /// GameObject named by GetSingletonName with T on it; a destroyed one is replaced on the next
    /// read. Unless IsDestroyOnLoad says otherwise, the object is kept across scene loads.
    /// </summary>
    public class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T _inst;

        public static T Inst
        {
            get
            {
                if (_inst != null)
                    return _inst;

                var found = FindObjectOfType<T>(true);
                if (found != null)
                {
                    _inst = found;
                    return _inst;
                }

                // Awake runs inside AddComponent, before the object is named and kept.
                _inst = new GameObject(typeof(T).Name).AddComponent<T>();
                if (_inst is MonoSingleton<T> singleton)
                {
                    _inst.gameObject.name = singleton.GetSingletonName();
                    if (!singleton.IsDestroyOnLoad())
                        DontDestroyOnLoad(_inst.gameObject);
                }
                return _inst;
            }
        }

        protected virtual string GetSingletonName()
        {
            return typeof(T).Name;
        }

        /// <summary>
        /// False keeps a singleton made by Inst alive across LoadSceneMode.Single loads.
        /// </summary>
        protected virtual bool IsDestroyOnLoad()
        {
            return false;
        }
    }
}
