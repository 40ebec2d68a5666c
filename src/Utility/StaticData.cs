/*
 * Holds client-wide settings in one singleton: domain and pipe info, a one-shot domain-ready
 * signal, version strings, environment, platform names, store URLs and screen scale factors.
 * Callers await WaitDomainReady until some code calls SetDomainReady. The version labels are
 * rebuilt on each read from Application.version, HotFixVersion, Environment and the LocalConfig
 * account.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace Utility
{
    public class StaticData : Singleton.Singleton<StaticData>
    {
        public string Domain { set; get; }
        public PipesInfo PipesInfo { get; set; }
        /// <summary>
        /// This completes at most once. Awaiters that start before or after SetDomainReady both
        /// resume once it has completed. TrySetResult ignores later calls instead of throwing.
        /// </summary>
        private readonly UniTaskCompletionSource _domainReadyTcs = new UniTaskCompletionSource();
        public UniTask WaitDomainReady() => _domainReadyTcs.Task;
        public void SetDomainReady() => _domainReadyTcs.TrySetResult();

        // Binary version
        public string Version { get; } = Application.version;
        
        /// <summary>
        /// A leading dash is stripped when the label is built, and an empty value shows as "r0".
        /// </summary>
        public string HotFixVersion { get; set; } = string.Empty;

        public const string DisplayVersion = "1.0.0";

        public string DisplayVersionText
        {
            get
            {
                string hotfix = this.HotFixVersion.TrimStart('-');
                // Example: Version "1.2.35" with HotFixVersion "-7" gives "v1.0.0_000003_b5_r7".
                return $"v{DisplayVersion}_{BuildTagFromVersion(this.Version)}_r{(string.IsNullOrEmpty(hotfix) ? "0" : hotfix)}";
            }
        }

        public string VersionLabelText
        {
            get
            {
                // When LocalConfig has no data, the ?. yields null and the label starts with just
                // "ID:".
                string versionLabel = "ID:" + Singleton.Singleton<LocalConfig>.Inst.GetData()?.Account + "\n" + DisplayVersionText;
                // Only the Other and Testing environments get a suffix, such as "-Testing".
                if (Environment == Environment.Other || Environment == Environment.Testing)
                    versionLabel += string.Format("-{0}", Environment);

                return versionLabel;
            }
        }
        
        /// <summary>
        /// Pads each of the three version parts to 3 digits, joins their first 2 digits
        /// and appends "_b" with the last digit of the third part.
        /// </summary>
        private static string BuildTagFromVersion(string version)
        {
            // A null version splits into one empty part, so the length check returns the null
            // unchanged.
            string[] parts = (version ?? string.Empty).Split('.');
            if (parts.Length != 3)
                return version;

            for (int i = 0; i < parts.Length; i++)
            {
                // PadLeft never shortens a value, so a part longer than three characters fails the
                // length check, and the raw version string is returned.
                parts[i] = parts[i].Trim().PadLeft(3, '0');
                if (parts[i].Length != 3 || !int.TryParse(parts[i], out _))
                    return version;
            }

            // Trace for "1.2.35": the parts pad to "001", "002" and "035", which gives "00" + "00"
            // + "03" + "_b5".
            return $"{parts[0].Substring(0, 2)}{parts[1].Substring(0, 2)}{parts[2].Substring(0, 2)}_b{parts[2][2]}";
        }

        public bool NeedForceUpdate { get; set; }

        public Environment Environment { set; get; }
        public bool IsDemoBuild { get; set; } = false;
        public string HttpsProtocol { get; } = "https://";
        /// <summary>
        /// Any platform other than iPhone and Android, including the editor and desktop, maps to
        /// "Unknown".
        /// </summary>
        public string OsDevice()
        {
            string os;
            switch (Application.platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    os = "iPhone";
                    break;
                case RuntimePlatform.Android:
                    os = "Android";
                    break;
                default:
                    os = "Unknown";
                    break;
            }
            return os;
        }

        public string OsVersion()
        {
            return SystemInfo.operatingSystem;
        }

        public string GooglePlayerURL { get; set; } = string.Empty;
        public string AppleStoreURL { get; set; } = string.Empty;

        #region Adaption
        /// <summary>
        /// These are ratios of the screen size to a 1080x2400 reference. A value of zero means the
        /// ratio has not been computed yet.
        /// </summary>
        public float WidthScale;
        public float HeightScale;
        public bool isTablet { get; set; } = false;
        public int SkillMaxLevel { get; } = 10;


        public float GetWidthScale()
        {
            // The ratio is computed on first use and then reused, so a later resolution change
            // shows up only if the field is set back to 0. Example: a 1440-pixel width gives
            // 1.333.
            if (WidthScale == 0)
            {
                WidthScale = (float)Screen.width / 1080;
            }

            return WidthScale;
        }

        public float GetHeightScale()
        {
            if (HeightScale == 0)
            {
                // Example: a 2400-pixel height gives exactly 1.
                HeightScale = (float)Screen.height / 2400;
            }

            return HeightScale;
        }

        /// <summary>
        /// This returns false whatever the isTablet property holds.
        /// </summary>
        public bool IsTablet()
        {
            return false;
        }

        #endregion

    }
}
