/*
 * Holds the field names shared by team-vs replies and the error test that all of them use.
 */
using Newtonsoft.Json.Linq;

namespace Utility
{
    // 持有賽回包共用欄位與錯誤判讀
    public static class TeamVsPacket
    {
        public const string FIELD_INFO = "Info";
        private const string FIELD_ERROR_CODE = "e";
        private const string FIELD_ERROR_STRING = "ErrString";

        /// <summary>
        /// A missing e reads as 0 and a missing ErrString as empty, so {"e":5} returns true with an
        /// empty error, while {} returns false.
        /// </summary>
        public static bool TryGetError(JObject data, out string error)
        {
            int code = data.Value<int?>(FIELD_ERROR_CODE).GetValueOrDefault();
            error = data.Value<string>(FIELD_ERROR_STRING) ?? string.Empty;
            return code != 0 || !string.IsNullOrEmpty(error);
        }
    }
}
