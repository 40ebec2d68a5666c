/*
 * IsEnabled checks StaticData's environment before reading PlayerPrefs, so the stored value never
 * matters in Product; SetEnabled writes the flag and flushes it.
 */
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 戰鬥測試工具開關：存於 PlayerPrefs。
    /// Product 環境一律關閉；Version 環境預設關閉，其它環境預設開啟。
    /// </summary>
    public static class QA_BattleTestTool
    {
        private const string PREFS_ENABLED = "QA_BattleTestToolEnabled";

        public static bool IsEnabled
        {
            get
            {
                var environment = StaticData.Inst.Environment;
                if (environment == Environment.Product)
                {
                    return false;
                }

                // The default applies only when the key has never been written: 0 (off) for
                // Version, 1 for other environments. Any stored value other than 1 reads as off.
                var defaultValue = environment == Environment.Version ? 0 : 1;
                return PlayerPrefs.GetInt(PREFS_ENABLED, defaultValue) == 1;
            }
        }

        public static void SetEnabled(bool enabled)
        {
            PlayerPrefs.SetInt(PREFS_ENABLED, enabled ? 1 : 0);
            // Save writes the preferences to disk immediately rather than waiting for a normal
            // quit.
            PlayerPrefs.Save();
        }
    }
}
