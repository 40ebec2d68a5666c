using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 固定 fallback 文字 helper。
    /// Lookup 順序：LocalizationMGR key > LocalConfig.Language > hard default(TW)。
    /// </summary>
    public static class FallbackText
    {
        /// <summary>
        /// 取當前語系之 fallback 字。
        /// key 為在地化表之 Key。空字串或未取得字串時 fall through 到 LocalConfig 語系切換。
        /// </summary>
        public static string Get(string key, string tw, string cn, string en)
        {
            // 1. 在地化 key 優先
            if (!string.IsNullOrEmpty(key) && LocalizationMGR.Inst != null)
            {
                // Localization wins only when it yields a non-empty string. An empty lookup result
                // counts as missing, so the language switch below still supplies text.
                string translated = LocalizationMGR.Inst.GetLocalizedString(key);
                if (!string.IsNullOrEmpty(translated))
                    return translated;
            }

            // 2. hard default by LocalConfig.Language（0=TW / 1=CN / 2=EN）
            int lang = LocalConfig.Inst.GetData()?.Language ?? 0;
            // Any value other than 1 or 2 gets the TW text. This includes the -1 first-install
            // marker and the 0 used when no config is loaded.
            switch (lang)
            {
                case 1: return cn;
                case 2: return en;
                default: return tw;
            }
        }
    }
}
