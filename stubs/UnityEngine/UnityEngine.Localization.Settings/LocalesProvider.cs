// Stand-in of Unity Localization's LocalesProvider: the available locales.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Localization.Settings
{
    public class LocalesProvider
    {
        /// <summary>
        /// Starts empty and is filled by LocalizationSettings.AvailableLocales; Unity loads Locale
        /// assets through Addressables.
        /// </summary>
        public List<Locale> Locales { get; } = new List<Locale>();

        public Locale GetLocale(LocaleIdentifier id) => Locales.FirstOrDefault(l => l.Identifier == id);

        public void AddLocale(Locale locale)
        {
            if (locale != null && !Locales.Contains(locale)) Locales.Add(locale);
        }

        public bool RemoveLocale(Locale locale) => Locales.Remove(locale);
    }
}
