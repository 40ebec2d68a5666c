// Stand-in of Unity Localization's StringTable: a table's strings in one locale, read from
// Assets/Resources/Localization/<table>.<locale code>.json ({"key": "text", ...}). A key the table lacks gives an
// entry whose text is the key itself.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine.Localization.Tables
{
    public class StringTable : ScriptableObject
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public string TableCollectionName { get; set; }
        public LocaleIdentifier LocaleIdentifier { get; set; }
        public int Count => _values.Count;

        internal static string FileOf(string table, string code) =>
            Path.Combine(UnityEngine.AddressableAssets.ViewLoader.AssetsRoot, "Resources", "Localization", $"{table}.{code}.json");

        internal static StringTable Load(string table, LocaleIdentifier locale)
        {
            var result = CreateInstance<StringTable>();
            result.name = $"{table}_{locale.Code}";
            result.TableCollectionName = table;
            result.LocaleIdentifier = locale;
            string file = FileOf(table, locale.Code);
            if (File.Exists(file))
            {
                var values = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file));
                if (values != null)
                    foreach (var kv in values) result._values[kv.Key] = kv.Value;
            }
            return result;
        }

        public StringTableEntry GetEntry(string key)
        {
            if (key == null) return null;
            // A missing key gives an entry holding the key, where Unity returns null; each call
            // builds a new entry, so setting its Value leaves the table unchanged.
            return new StringTableEntry(this, key, _values.TryGetValue(key, out var value) ? value : key);
        }

        public StringTableEntry AddEntry(string key, string localized)
        {
            _values[key] = localized;
            return new StringTableEntry(this, key, localized);
        }

        public bool ContainsKey(string key) => key != null && _values.ContainsKey(key);
    }
}
