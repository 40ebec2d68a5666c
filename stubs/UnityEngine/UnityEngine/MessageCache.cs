// Engine stand-in internals: finds script messages (Awake, Update, ...) by name through reflection, private ones and base classes' included.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class MessageCache
    {
        static readonly Dictionary<(Type, string, bool), MethodInfo> s_Cache = new Dictionary<(Type, string, bool), MethodInfo>();
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>The nearest method of that name with no parameter (or, when withArg, one parameter).</summary>
        internal static MethodInfo Find(Type type, string name, bool withArg)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue((type, name, withArg), out MethodInfo m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                {
                    foreach (MethodInfo mi in t.GetMethods(Flags))
                        if (mi.Name == name && mi.GetParameters().Length <= (withArg ? 1 : 0) && !mi.IsGenericMethodDefinition) { m = mi; break; }
                    if (m != null) break;
                }
                s_Cache[(type, name, withArg)] = m;
                return m;
            }
        }

                /// <summary>Calls the method; exceptions go to the caller.</summary>
        internal static object Invoke(Object target, string name, object arg)
        {
            MethodInfo m = Find(target.GetType(), name, arg != null);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, m.GetParameters().Length == 1 ? new[] { arg } : null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>Sends a message as the engine does: an exception is logged, an IEnumerator result starts a coroutine.</summary>
        internal static void Call(MonoBehaviour target, string name, object arg)
        {
            try
            {
                object r = Invoke(target, name, arg);
                if (r is IEnumerator e) Coroutines.Start(target, e, name);
            }
            catch (Exception e) { Debug.LogException(e, target); }
        }
    }
}
