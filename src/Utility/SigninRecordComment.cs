/*
 * Deserializes the sign-in record reply into SigninRecordInfo and passes it unchanged to
 * MonthlySignSource.OnRecord, with no error check before the hand-off.
 */
using Lobby;
using Utility;

namespace Utility
{
    /// <summary>
    /// SigninRecord — 取得簽到紀錄；交由 MonthlySignSource.OnRecord 處理
    /// </summary>
    public class SigninRecordComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            SigninRecordInfo info = UnityEngine.JsonUtility.FromJson<SigninRecordInfo>(data.ToString());
            MonthlySignSource.Inst.OnRecord(info);
        }
    }
}
