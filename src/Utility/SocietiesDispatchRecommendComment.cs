/*
 * Parses the recommend reply and stops on error after the modal. Otherwise it reads Direction
 * through ReadDirection, keeping the parsed Direction when the raw token cannot be read, and fires
 * RecommendChanged with it.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    // 推薦方向。只回 Direction（中文或數字都吃），重排按鈕用；錯誤走 Modal（字串在 ErrString）。
    public class SocietiesDispatchRecommendComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesDispatchRecommendInfo>(data.ToString());
            if (info == null) return;
            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString)) return;  // e == 0 才拿得到推薦方向

            var direction = SocietiesDispatchInfoComment.ReadDirection(data["Direction"], info.Direction);
            SocietiesDispatchEvent.Trigger(SocietiesDispatchEventType.RecommendChanged, direction: direction);
        }
    }
}
