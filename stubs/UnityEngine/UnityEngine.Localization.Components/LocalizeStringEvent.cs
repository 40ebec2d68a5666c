// Stand-in of Unity Localization's LocalizeStringEvent: on enable and on a locale change, raises OnUpdateString with the
// entry's text from its table.
using System;
using UnityEngine.Events;
using UnityEngine.Localization.Settings;

namespace UnityEngine.Localization.Components
{
    public class LocalizeStringEvent : MonoBehaviour
    {
        [Serializable]
        public class StringUnityEvent : UnityEvent<string>
        {
        }

        /// <summary>
        /// The table and entry are plain names in this stub; Unity's component holds them in a
        /// LocalizedString (StringReference).
        /// </summary>
        [SerializeField] private string m_TableReference;
        [SerializeField] private string m_TableEntryReference;
        [SerializeField] private StringUnityEvent m_UpdateString = new StringUnityEvent();

        public StringUnityEvent OnUpdateString { get => m_UpdateString; set => m_UpdateString = value; }

        public void RefreshString()
        {
            if (!isActiveAndEnabled || string.IsNullOrEmpty(m_TableReference) || string.IsNullOrEmpty(m_TableEntryReference)) return;
            m_UpdateString.Invoke(LocalizationSettings.StringDatabase.GetLocalizedString(m_TableReference, m_TableEntryReference));
        }

        private void OnLocaleChanged(Locale locale) => RefreshString();

        protected virtual void OnEnable()
        {
            LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
            RefreshString();
        }

        protected virtual void OnDisable() => LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
    }
}
