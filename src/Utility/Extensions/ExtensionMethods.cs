using System;
using DescriptionAttribute = System.ComponentModel.DescriptionAttribute;
using System.Reflection;
using DG.Tweening;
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

        /// <summary>Tweens the scale while keeping the rect's center in place (CenterScaleTween).</summary>
        public static Tweener DOScaleAroundCenter(this RectTransform rect, Vector3 endValue, float duration)
        {
            Vector3 from = rect.localScale;
            float progress = 0f;
            return DOTween.To(() => progress, t =>
            {
                progress = t;
                rect.SetScaleAroundCenter(from + (endValue - from) * t);
            }, 1f, duration);
        }

        public static Tweener DOScaleAroundCenter(this RectTransform rect, float endValue, float duration)
        {
            return rect.DOScaleAroundCenter(new Vector3(endValue, endValue, endValue), duration);
        }

        /// <summary>The value's [Description] text, or its name when it has none.</summary>
        public static string GetDescription(this Enum value)
        {
            string name = value.ToString();
            var attribute = value.GetType().GetField(name)?.GetCustomAttribute<DescriptionAttribute>();
            return attribute != null ? attribute.Description : name;
        }
    }
}
