// Stand-in of Unity Localization's LocalizedAssetDatabase: asset tables by name for a locale (default: the selected one).
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization.Settings
{
    public class LocalizedAssetDatabase
    {
        /// <summary>
        /// Builds a new, empty table on each call with no cache; Unity caches tables and reads
        /// their entries from table data.
        /// </summary>
        private static AssetTable MakeTable(string tableReference, Locale locale)
        {
            var table = ScriptableObject.CreateInstance<AssetTable>();
            var id = (locale ?? LocalizationSettings.SelectedLocale)?.Identifier ?? default;
            table.name = $"{tableReference}_{id.Code}";
            table.TableCollectionName = tableReference;
            table.LocaleIdentifier = id;
            return table;
        }

        public AsyncOperationHandle<AssetTable> GetTableAsync(string tableReference, Locale locale = null) =>
            AsyncOperationBase<AssetTable>.Start("GetAssetTable " + tableReference, () => MakeTable(tableReference, locale));

        public AsyncOperationHandle<TObject> GetLocalizedAssetAsync<TObject>(string tableReference, string tableEntryReference, Locale locale = null)
            where TObject : Object =>
            MakeTable(tableReference, locale).GetAssetAsync<TObject>(tableEntryReference);
    }
}
