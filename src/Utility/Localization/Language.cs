namespace Utility.Localization
{
    /// <summary>
    /// Language indexes for LocalizationMGR.SetLanguage, the same numbering LocalConfig.Language
    /// stores (0 = Traditional Chinese, 1 = Simplified Chinese, 2 = English).
    /// </summary>
    public static class Language
    {
        public const int Chinese = 0;
        public const int English = 2;
    }
}
