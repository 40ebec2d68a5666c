/*
 * Defines one request configuration per server endpoint, each a WebRequestConfig subclass whose
 * constructor fills in the fields that the base class holds. Most set APIType to BasePath.api and
 * APIPathName to a fixed relative path kept in a nested Path class. HotFixPipeConfig differs: its
 * constructor sets nothing, InitPath stores an environment and then sets the path to a Check.json
 * location built from that environment's description and the app version, and it also carries a
 * host list that callers replace and read back.
 */
using System.Collections.Generic;
using Utility.Extensions;

namespace Utility
{
    public class DeviceLoginConfig : WebRequestConfig
    {
        public DeviceLoginConfig()
        {
            APIType = BasePath.api;
            APIPathName = Path.PathName;
        }

        protected class Path
        {
            public const string PathName = "/device/login";
        }
    }

    /// <summary>
    /// Hot Fix 확인용 Check.json 경로를 환경과 앱 버전별로 구성하는 요청 설정。
    /// </summary>
    public class HotFixPipeConfig : WebRequestConfig
    {
        /// <summary>
        /// Static, so it is shared by every HotFixPipeConfig instance, and InitPath on any instance
        /// overwrites it.
        /// </summary>
        private static Environment environment;

        public int RequestLimit => 5;

        /// <summary>
        /// UpdateValue replaces this list with the caller's own list, not a copy, so later changes
        /// the caller makes show through GetValue.
        /// </summary>
        private List<string> host = new List<string>();

        public HotFixPipeConfig()
        {
        }

        /// <summary>
        /// Unlike the other configs, APIType is never assigned here or in the constructor.
        /// </summary>
        public void InitPath(Environment environment)
        {
            // The class name is needed because the parameter has the same name as the static
            // field.
            HotFixPipeConfig.environment = environment;
            APIPathName = Path.PathName;
        }

        public void UpdateValue(List<string> list)
        {
            host = list;
        }

        public List<string> GetValue()
        {
            return host;
        }

        protected class Path
        {
            /// <summary>
            /// Computed once for the Path type, not per call, from the stored environment and
            /// UnityEngine.Application.version.
            /// </summary>
            private static string pathName = $"/HotFix/{environment.GetDescription()}/{UnityEngine.Application.version}/Check.json";

            public static string PathName => pathName;
        }
    }

    /// <summary>
    /// Like HotFixPipeConfig, exposes a fixed RequestLimit alongside its path.
    /// </summary>
    public class GameVersionConfig : WebRequestConfig
    {
        public int RequestLimit => 5;

        public GameVersionConfig()
        {
            APIType = BasePath.api;
            APIPathName = Path.PathName;
        }

        protected class Path
        {
            public const string PathName = "/app/version";
        }
    }

    public class EmailCreateConfig : WebRequestConfig
    {
        public EmailCreateConfig()
        {
            APIType = BasePath.api;
            APIPathName = Path.PathName;
        }

        protected class Path
        {
            public const string PathName = "/email/create";
        }
    }

    public class EmailForgotPasswordConfig : WebRequestConfig
    {
        public EmailForgotPasswordConfig()
        {
            APIType = BasePath.api;
            APIPathName = Path.PathName;
        }

        protected class Path
        {
            public const string PathName = "/email/forgotpassword";
        }
    }

    public class EmailForgotPasswordVerifyConfig : WebRequestConfig
    {
        public EmailForgotPasswordVerifyConfig()
        {
            APIType = BasePath.api;
            APIPathName = Path.PathName;
        }

        protected class Path
        {
            public const string PathName = "/email/forgotpasswordverify";
        }
    }

    public class EmailLoginConfig : WebRequestConfig
    {
        public EmailLoginConfig()
        {
            APIType = BasePath.api;
            APIPathName = Path.PathName;
        }

        protected class Path
        {
            public const string PathName = "/email/login";
        }
    }

    public class EmailVerifyConfig : WebRequestConfig
    {
        public EmailVerifyConfig()
        {
            APIType = BasePath.api;
            APIPathName = Path.PathName;
        }

        protected class Path
        {
            public const string PathName = "/email/verify";
        }
    }

    public class GoogleLoginConfig : WebRequestConfig
    {
        public GoogleLoginConfig()
        {
            APIType = BasePath.api;
            APIPathName = Path.PathName;
        }

        protected class Path
        {
            public const string PathName = "/gmail/login";
        }
    }

    public class FBLoginConfig : WebRequestConfig
    {
        public FBLoginConfig()
        {
            APIType = BasePath.api;
            APIPathName = Path.PathName;
        }

        protected class Path
        {
            public const string PathName = "/fb/login";
        }
    }

    public class AppleLoginConfig : WebRequestConfig
    {
        public AppleLoginConfig()
        {
            APIType = BasePath.api;
            APIPathName = Path.PathName;
        }

        protected class Path
        {
            public const string PathName = "/apple/login";
        }
    }

    public class CbtLoginConfig : WebRequestConfig
    {
        public CbtLoginConfig()
        {
            APIType = BasePath.api;
            APIPathName = Path.PathName;
        }

        protected class Path
        {
            public const string PathName = "/cbt/login";
        }
    }

    public class DiscordLoginConfig : WebRequestConfig
    {
        public DiscordLoginConfig()
        {
            APIType = BasePath.api;
            APIPathName = Path.PathName;
        }

        protected class Path
        {
            public const string PathName = "/discord/login";
        }
    }

    public class DiscordStateConfig : WebRequestConfig
    {
        public DiscordStateConfig()
        {
            APIType = BasePath.api;
            APIPathName = Path.PathName;
        }

        protected class Path
        {
            public const string PathName = "/discord/state";
        }
    }

    public class QuicklyLoginConfig : WebRequestConfig
    {
        public QuicklyLoginConfig()
        {
            APIType = BasePath.api;
            APIPathName = Path.PathName;
        }

        protected class Path
        {
            public const string PathName = "/quickly/login";
        }
    }

    public class LogConfig : WebRequestConfig
    {
        public LogConfig()
        {
            APIType = BasePath.api;
            APIPathName = Path.PathName;
        }

        protected class Path
        {
            public const string PathName = "/clientlog";
        }
    }

    public class SystemInfoConfig : WebRequestConfig
    {
        public SystemInfoConfig()
        {
            APIType = BasePath.api;
            APIPathName = Path.PathName;
        }

        protected class Path
        {
            public const string PathName = "/system/info";
        }
    }

    /// <summary>
    /// Every remaining config repeats the same pattern: the API base type plus one constant path.
    /// </summary>
    public class SpecListConfig : WebRequestConfig
    {
        public SpecListConfig()
        {
            APIType = BasePath.api;
            APIPathName = Path.PathName;
        }

        protected class Path
        {
            public const string PathName = "/spec";
        }
    }
}
