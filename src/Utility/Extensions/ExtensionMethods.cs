using UnityEngine;

namespace Utility.Extensions
{
    public static class ExtensionMethods
    {
        /// <summary>The T on go, added first when go has none.</summary>
        public static T GetOrAddComponent<T>(this GameObject go) where T : Component
        {
            var component = go.GetComponent<T>();
            return component != null ? component : go.AddComponent<T>();
        }

        public static T GetOrAddComponent<T>(this Component component) where T : Component
        {
            return component.gameObject.GetOrAddComponent<T>();
        }

        /// <summary>
        /// True for null, including a destroyed Unity object; a non-empty message is then logged
        /// as a warning.
        /// </summary>
        public static bool IsNull(this object obj, string message = "")
        {
            bool isNull = obj == null || (obj is UnityEngine.Object unityObject && unityObject == null);
            if (isNull && !string.IsNullOrEmpty(message))
                Debug.LogWarning(message);
            return isNull;
        }
    }
}
