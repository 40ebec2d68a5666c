/*
 * Formats a power value for display, treating negatives as 0, either in full with thousands
 * separators or shortened with K or M. ApplyFullOrAbbrev writes the full form first and switches
 * to the short form only when that text is wider than its rect.
 */
using System;
using System.Globalization;
using UnityEngine.UI;

namespace Lobby
{
    public static class SocietiesPowerText
    {
        private const long KiloThreshold = 10000;
        private const long MegaThreshold = 1000000;
        public static string Full(long power)
        {
            return Math.Max(0, power).ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Below 10,000 the number is shown in full; below 1,000,000 as whole thousands, truncated;
        /// above that as millions with one truncated decimal. Example: 12,345 gives "12K", and
        /// 2,345,678 gives tenths 23, so "2.3M".
        /// </summary>
        public static string Abbrev(long power)
        {
            if (power < 0) power = 0;
            if (power < KiloThreshold)
                return Full(power);
            if (power < MegaThreshold)
                return $"{power / 1000}K";

            long tenths = power / 100000;
            return $"{tenths / 10}.{tenths % 10}M";
        }

        public static void ApplyFullOrAbbrev(Text text, long power)
        {
            if (text == null)
                return;
            text.text = Full(power);
            var w = text.rectTransform.rect.width;
            // A width of 0 or less keeps the full text.
            if (w > 0 && text.preferredWidth > w)
                text.text = Abbrev(power);
        }
    }
}
