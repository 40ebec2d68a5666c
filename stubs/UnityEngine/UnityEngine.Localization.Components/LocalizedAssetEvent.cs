// Stand-in of Unity Localization's LocalizedAssetEvent: on enable and on a locale change, loads its localized asset and
// raises OnUpdateAsset with it.
using UnityEngine.Events;
using UnityEngine.Localization.Settings;

namespace UnityEngine.Localization.Components
{
    public class LocalizedAssetEvent<TObject, TReference, TEvent> : MonoBehaviour
        where TObject : Object
        where TReference : LocalizedAsset<TObject>, new()
        where TEvent : UnityEvent<TObject>, new()
    {
        /// <summary>
        /// This stub has no AssetReference property for this field, unlike Unity's component.
        /// </summary>
        [SerializeField] private TReference m_LocalizedAssetReference = new TReference();
        [SerializeField] private TEvent m_UpdateAsset = new TEvent();

        public TEvent OnUpdateAsset { get => m_UpdateAsset; set => m_UpdateAsset = value; }

        protected virtual void UpdateAsset(TObject localizedAsset) => m_UpdateAsset.Invoke(localizedAsset);

        private void Refresh()
        {
            if (!isActiveAndEnabled || m_LocalizedAssetReference == null || m_LocalizedAssetReference.IsEmpty) return;
            m_LocalizedAssetReference.LoadAssetAsync().Completed += h =>
            {
                if (this != null && h.Status == ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded) UpdateAsset(h.Result);
            };
        }

        private void OnLocaleChanged(Locale locale) => Refresh();

        protected virtual void OnEnable()
        {
            LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
            Refresh();
        }

        protected virtual void OnDisable() => LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
    }
}
