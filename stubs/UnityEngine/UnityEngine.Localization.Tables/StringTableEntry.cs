// Stand-in of Unity Localization's StringTableEntry: one key's string in a StringTable.
namespace UnityEngine.Localization.Tables
{
    public class StringTableEntry
    {
        internal StringTableEntry(StringTable table, string key, string value)
        {
            Table = table;
            Key = key;
            Value = value;
        }

        public StringTable Table { get; }
        public string Key { get; }
        public string Value { get; set; }

        public string GetLocalizedString() => Value;

        /// <summary>
        /// Uses string.Format with the locale's culture; Unity may use Smart Format here instead.
        /// </summary>
        public string GetLocalizedString(params object[] args) =>
            args == null || args.Length == 0 ? Value : string.Format(Table?.LocaleIdentifier.CultureInfo, Value ?? "", args);

        public override string ToString() => $"{Key}: {Value}";
    }
}
