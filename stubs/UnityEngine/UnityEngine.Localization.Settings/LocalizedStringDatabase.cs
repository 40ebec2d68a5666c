// Stand-in of Unity Localization's LocalizedStringDatabase: string tables by name for a locale (default: the selected one).
using System.Collections.Generic;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization.Settings
{
    public class LocalizedStringDatabase
    {
        private readonly Dictionary<(string, string), StringTable> _tables = new Dictionary<(string, string), StringTable>();

        private StringTable GetTable(string tableReference, Locale locale)
        {
            var id = (locale ?? LocalizationSettings.SelectedLocale)?.Identifier ?? default;
            if (!_tables.TryGetValue((tableReference, id.Code), out var table) || table == null)
                _tables[(tableReference, id.Code)] = table = StringTable.Load(tableReference, id);
            return table;
        }

        public AsyncOperationHandle<StringTable> GetTableAsync(string tableReference, Locale locale = null) =>
            AsyncOperationBase<StringTable>.Start("GetStringTable " + tableReference, () => GetTable(tableReference, locale));

        /// <summary>
        /// This stub has no fallback locales or format arguments; a key the table lacks yields the
        /// key itself as the text.
        /// </summary>
        public string GetLocalizedString(string tableReference, string tableEntryReference, Locale locale = null) =>
            GetTable(tableReference, locale).GetEntry(tableEntryReference)?.GetLocalizedString();
    }
}
