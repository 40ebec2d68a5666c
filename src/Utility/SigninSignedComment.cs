/*
 * Deserializes the monthly sign-in claim reply into SigninSignedInfo and passes it unchanged to
 * MonthlySignSource.OnSigned, with no error check before the hand-off.
 */
using Lobby;
using Utility;

namespace Utility
{
    /// <summary>
    /// SigninSigned — 月簽到獎勵領取回應；交由 MonthlySignSource.OnSigned 處理
    /// </summary>
    public class SigninSignedComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            SigninSignedInfo info = UnityEngine.JsonUtility.FromJson<SigninSignedInfo>(data.ToString());
            MonthlySignSource.Inst.OnSigned(info);
        }
    }
}
