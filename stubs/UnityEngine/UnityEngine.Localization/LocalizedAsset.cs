// Stand-in of Unity Localization's LocalizedAsset<TObject>: a table and entry naming a localized asset.
using System;
using UnityEngine.Localization.Settings;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization
{
    [Serializable]
    public class LocalizedAsset<TObject> where TObject : Object
    {
        [SerializeField] private string m_TableReference;
        [SerializeField] private string m_TableEntryReference;

        public bool IsEmpty => string.IsNullOrEmpty(m_TableReference) || string.IsNullOrEmpty(m_TableEntryReference);

        /// <summary>
        /// Loads again on each call, and this stub raises no AssetChanged event as Unity's
        /// LocalizedAsset does.
        /// </summary>
        public AsyncOperationHandle<TObject> LoadAssetAsync() =>
            LocalizationSettings.AssetDatabase.GetLocalizedAssetAsync<TObject>(m_TableReference, m_TableEntryReference);
    }
}
