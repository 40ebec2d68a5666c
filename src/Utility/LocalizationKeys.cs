namespace Utility
{
    /// <summary>Localization table keys shared by several screens, for FallbackText.Get.</summary>
    public static class LocalizationKeys
    {
        // The reconnect prompt body has no table entry; an empty key gives the built-in texts.
        public const string RetryBody = "";
        public const string Retry = "827";
    }
}
