// Stand-in of Unity Localization's Locale: a language the tables are written in; sorts by SortOrder, then code.
using System;

namespace UnityEngine.Localization
{
    public class Locale : ScriptableObject, IComparable<Locale>
    {
        [SerializeField] private LocaleIdentifier m_Identifier;
        [SerializeField] private ushort m_SortOrder = 10000;

        public LocaleIdentifier Identifier { get => m_Identifier; set => m_Identifier = value; }
        public ushort SortOrder { get => m_SortOrder; set => m_SortOrder = value; }
        public string LocaleName { get => name; set => name = value; }

        public static Locale CreateLocale(string code) => CreateLocale(new LocaleIdentifier(code));

        public static Locale CreateLocale(LocaleIdentifier identifier)
        {
            var locale = CreateInstance<Locale>();
            locale.m_Identifier = identifier;
            locale.name = identifier.CultureInfo?.EnglishName ?? identifier.Code;
            return locale;
        }

        public int CompareTo(Locale other)
        {
            if (other is null) return 1;
            int c = SortOrder.CompareTo(other.SortOrder);
            return c != 0 ? c : m_Identifier.CompareTo(other.m_Identifier);
        }

        public override string ToString() => $"{LocaleName} ({Identifier.Code})";
    }
}
