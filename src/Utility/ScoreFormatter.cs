using System.Globalization;

namespace Utility
{
    /// <summary>Score texts: grouped digits, as the other score labels show them (12345 → "12,345").</summary>
    public static class ScoreFormatter
    {
        public static string Format(int score)
        {
            return score.ToString("N0", CultureInfo.InvariantCulture);
        }
    }
}
