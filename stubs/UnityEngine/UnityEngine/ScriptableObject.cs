// Stand-in of Unity's ScriptableObject: a plain data object; Awake/OnEnable are sent on creation.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            // An abstract or non-ScriptableObject type throws here, while Unity returns null.
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            MessageCache.Invoke(so, "Awake", null);
            MessageCache.Invoke(so, "OnEnable", null);
            return so;
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        internal override void OnDestroyInternal()
        {
            base.OnDestroyInternal();
            MessageCache.Invoke(this, "OnDisable", null);
            MessageCache.Invoke(this, "OnDestroy", null);
        }
    }
}
