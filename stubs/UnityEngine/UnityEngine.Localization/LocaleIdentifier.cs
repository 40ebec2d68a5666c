// Stand-in of Unity Localization's LocaleIdentifier: a locale code (e.g. "zh-TW") and its CultureInfo.
using System;
using System.Globalization;

namespace UnityEngine.Localization
{
    [Serializable]
    public struct LocaleIdentifier : IEquatable<LocaleIdentifier>, IComparable<LocaleIdentifier>
    {
        [SerializeField] private string m_Code;

        public LocaleIdentifier(string code)
        {
            m_Code = code;
        }

        /// <summary>
        /// A null culture gives a null code in this stub, unlike Unity, which throws
        /// ArgumentNullException.
        /// </summary>
        public LocaleIdentifier(CultureInfo culture) : this(culture?.Name) { }

        public string Code => m_Code;

        public CultureInfo CultureInfo
        {
            get
            {
                if (string.IsNullOrEmpty(m_Code)) return null;
                try { return CultureInfo.GetCultureInfo(m_Code); }
                catch (CultureNotFoundException) { return null; }
            }
        }

        public static implicit operator LocaleIdentifier(string code) => new LocaleIdentifier(code);
        public static implicit operator LocaleIdentifier(CultureInfo culture) => new LocaleIdentifier(culture);
        public static bool operator ==(LocaleIdentifier l1, LocaleIdentifier l2) => l1.Equals(l2);
        public static bool operator !=(LocaleIdentifier l1, LocaleIdentifier l2) => !l1.Equals(l2);

        public bool Equals(LocaleIdentifier other) => string.Equals(m_Code ?? "", other.m_Code ?? "", StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is LocaleIdentifier other && Equals(other);
        public override int GetHashCode() => (m_Code ?? "").GetHashCode();
        public int CompareTo(LocaleIdentifier other) => string.CompareOrdinal(m_Code, other.m_Code);
        public override string ToString() => m_Code ?? "";
    }
}
