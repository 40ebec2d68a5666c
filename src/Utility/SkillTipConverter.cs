/*
 * Fills placeholders in a skill tooltip template using the caller's stats and localized text.
 * Convert replaces the fixed tokens one after another, then the percentage tokens with regular
 * expressions, then the energy tokens. Last it turns escaped and underscore line breaks into real
 * newlines. FormatTimedPrefix builds the localized time phrases for the cast and channel tokens,
 * and every number is written with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Utility.Localization;
using Utility.Singleton;
namespace Utility {
    internal static class SkillTipConverter
    {
        /// <summary>
        /// Localization keys passed to LocalizationMGR.GetLocalizedString.
        /// </summary>
        private const string LocKeyInstant = "94";

        private const string LocKeyCastPrefix = "324";
        private const string LocKeyChannelPrefix = "323";
        private const string LocKeySeconds = "92"; // CJK only; Latin uses literal "s" to keep "3s"

        private const string LatinSecondsSuffix = "s";

        /// <summary>
        /// CJK locales join the prefix, number and localized seconds word without spaces. Other
        /// locales trim the prefix and give "&lt;prefix&gt; 1.5s", or just "1.5s" when the prefix
        /// is null or empty.
        /// </summary>
        public static string FormatTimedPrefix(string prefixKey, float seconds)
        {
            var mgr = MonoSingleton<LocalizationMGR>.Inst;
            var prefix = mgr.GetLocalizedString(prefixKey);
            var numberText = seconds.ToString(CultureInfo.InvariantCulture);

            if (LocalizationMGR.IsCjkLocale)
            {
                return prefix + numberText + mgr.GetLocalizedString(LocKeySeconds);
            }

            prefix = prefix?.TrimEnd();
            return string.IsNullOrEmpty(prefix) ? $"{numberText}{LatinSecondsSuffix}" : $"{prefix} {numberText}{LatinSecondsSuffix}";
        }

        public static string Convert(
            string tip,
            float baseValue,
            float atk,
            float hp,
            float castTime,
            float channelingSkill,
            float flightTime,
            int channelingCount,
            List<int> enemyEnergy,
            List<int> selfEnergy)
        {
            if (string.IsNullOrEmpty(tip))
            {
                return string.Empty;
            }

            // A cast time of exactly 0 shows the localized instant text instead of a timed phrase.
            if (tip.Contains("{#T}"))
            {
                var timeText = castTime == 0
                    ? MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyInstant)
                    : FormatTimedPrefix(LocKeyCastPrefix, castTime);
                tip = tip.Replace("{#T}", timeText);
            }

            if (tip.Contains("{#CT}"))
            {
                tip = tip.Replace("{#CT}", FormatTimedPrefix(LocKeyChannelPrefix, channelingSkill));
            }

            if (tip.Contains("{#F}"))
            {
                tip = tip.Replace("{#F}", flightTime.ToString(CultureInfo.InvariantCulture));
            }

            if (tip.Contains("{#A}"))
            {
                // Floors attack times the base value: atk 123 and baseValue 1.5 give 184.5,
                // written as 184.
                tip = tip.Replace("{#A}", string.Format("{0}", Math.Floor(atk * baseValue)));
            }

            if (tip.Contains("{#H}"))
            {
                tip = tip.Replace("{#H}", string.Format("{0}", Math.Floor(hp * baseValue)));
            }

            if (tip.Contains("{#ACHA}"))
            {
                // Floors the per-hit value before multiplying: 184 × 3 channels gives 552, not
                // floor(553.5) = 553.
                tip = tip.Replace("{#ACHA}", string.Format("{0}", Math.Floor(Math.Floor(atk * baseValue) * channelingCount)));
            }

            if (tip.Contains("{#HCHA}"))
            {
                tip = tip.Replace("{#HCHA}", string.Format("{0}", Math.Floor(Math.Floor(hp * baseValue) * channelingCount)));
            }

            // Group 1 captures the percentage; {#HP_12.5%} with hp 800 becomes 100.
            tip = ReplacePercentPattern(tip, "{#HP_(\\d+(?:\\.\\d+)?)%}", v => Math.Floor(hp * v / 100.0));
            tip = ReplacePercentPattern(tip, "{#HEAL_(\\d+(?:\\.\\d+)?)%}", v => Math.Floor(hp * (v / 100.0)));
            tip = ReplacePercentPattern(tip, "{#ATK_(\\d+(?:\\.\\d+)?)%}", v => Math.Floor(atk * v / 100.0));

            // Only the first entry is used, and the token stays in the text when the list is
            // empty; both lists are dereferenced, so they must not be null.
            if (enemyEnergy.Count > 0)
            {
                tip = tip.Replace("{#EP}", FormatEnergy(enemyEnergy[0]));
            }

            if (selfEnergy.Count > 0)
            {
                tip = tip.Replace("{#SP}", FormatEnergy(selfEnergy[0]));
            }

            // Runs last because the percentage tokens contain underscores; every underscore still
            // left in the text also becomes a newline.
            return tip.Replace("\\n", "\n").Replace("_", "\n");
        }

        private static string ReplacePercentPattern(string tip, string pattern, Func<double, double> compute)
        {
            return Regex.Replace(tip, pattern, match =>
            {
                // Parsing with the invariant culture matches the dot that the pattern allows.
                var value = double.Parse(
                    match.Groups[1].Value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture);
                return compute(value).ToString(CultureInfo.InvariantCulture);
            });
        }

        /// <summary>
        /// Returns raw / 100 as an integer when it is whole, otherwise with
        /// one decimal place.
        /// </summary>
        private static string FormatEnergy(int raw)
        {
            // For example, 300 gives "3", 250 gives "2.5", and 1234 gives 12.34, written as
            // "12.3".
            double value = raw / 100.0;
            return value % 1.0 == 0.0
                ? $"{(int)value}"
                : value.ToString("F1", CultureInfo.InvariantCulture);
        }
    }
}
