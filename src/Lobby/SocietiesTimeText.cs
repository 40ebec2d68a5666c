namespace Lobby
{
    /// <summary>
    /// Time text and remain formatting.
    /// Local time; non-positive timestamps yield an empty string.
    /// </summary>
    public static class SocietiesTimeText
    {
        /// <summary>HH:MM:SS countdown.</summary>
        public static string FormatCountdown(long remainMs)
        {
            if (remainMs < 0) remainMs = 0;
            // Sub-second remainders are dropped, so 1,999 ms shows as 00:00:01.
            long sec = remainMs / 1000;
            // Hours do not wrap at 24: 90,061,000 ms gives 25:01:01.
            long h = sec / 3600;
            long m = (sec % 3600) / 60;
            long s = sec % 60;
            return string.Format("{0:00}:{1:00}:{2:00}", h, m, s);
        }

        public static string ToDateTimeText(long milliseconds)
        {
            if (milliseconds <= 0) return string.Empty;
            var time = System.DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
            time = time.ToLocalTime();
            // The device time zone applies. In this format, "/" and ":" take the current culture's
            // separators.
            return time.ToString("MM/dd HH:mm");
        }
    }
}
