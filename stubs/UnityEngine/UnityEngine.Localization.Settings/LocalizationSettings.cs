// Stand-in of Unity Localization's LocalizationSettings: the available and selected locales and the two databases.
// The locales are the codes of the table files in Assets/Resources/Localization (<table>.<code>.json), else
// zh-TW, zh-Hans and en; zh-TW is selected first when available. Initialization completes at the next frame.
using System;
using System.IO;
using System.Linq;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization.Settings
{
    public class LocalizationSettings : ScriptableObject
    {
        private static LocalizationSettings s_Instance;
        private static AsyncOperationHandle<LocalizationSettings> s_Initialization;
        private static LocalesProvider s_Locales;
        private static Locale s_Selected;

        private static readonly LocalizedStringDatabase s_StringDatabase = new LocalizedStringDatabase();
        private static readonly LocalizedAssetDatabase s_AssetDatabase = new LocalizedAssetDatabase();

        public static event Action<Locale> SelectedLocaleChanged;

        /// <summary>
        /// Creates a new, empty instance on first use; Unity returns the project's settings asset
        /// instead.
        /// </summary>
        public static LocalizationSettings Instance => s_Instance ??= CreateInstance<LocalizationSettings>();

        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation
        {
            get
            {
                if (!s_Initialization.IsValid())
                    s_Initialization = AsyncOperationBase<LocalizationSettings>.Start("LocalizationSettings.Initialize", () =>
                    {
                        _ = SelectedLocale;
                        return Instance;
                    });
                return s_Initialization;
            }
        }

        public static LocalesProvider AvailableLocales
        {
            get
            {
                if (s_Locales != null) return s_Locales;
                s_Locales = new LocalesProvider();
                string dir = Path.GetDirectoryName(StringTable.FileOf("x", "y"));
                var codes = Directory.Exists(dir)
                    ? Directory.GetFiles(dir, "*.json").Select(f => Path.GetFileNameWithoutExtension(f))
                        .Where(n => n.Contains('.')).Select(n => n.Substring(n.IndexOf('.') + 1)).Distinct().ToList()
                    : null;
                // Codes are taken from the table file names ("Menu.zh-TW.json" gives "zh-TW"),
                // else from this fixed list; Unity loads Locale assets instead.
                if (codes == null || codes.Count == 0) codes = new[] { "zh-TW", "zh-Hans", "en" }.ToList();
                foreach (var code in codes) s_Locales.AddLocale(Locale.CreateLocale(code));
                return s_Locales;
            }
        }

        public static Locale SelectedLocale
        {
            get
            {
                if (s_Selected == null)
                {
                    var locales = AvailableLocales.Locales;
                    // zh-TW, else the first locale, takes the place of Unity's startup locale
                    // selectors.
                    s_Selected = locales.FirstOrDefault(l => l.Identifier.Code == "zh-TW") ?? locales.FirstOrDefault();
                }
                return s_Selected;
            }
            set
            {
                if (value == s_Selected) return;
                s_Selected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        public static LocalizedStringDatabase StringDatabase => s_StringDatabase;
        public static LocalizedAssetDatabase AssetDatabase => s_AssetDatabase;

        public static void SetSelectedLocale(Locale locale) => SelectedLocale = locale;
    }
}
