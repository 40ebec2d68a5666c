/*
 * Handles the give-up reply, which succeeds only when e is 0, ErrString is empty and IsOK is true;
 * success just raises UserGiveup. Any other reply is logged as a warning, raises UserGiveupFailed
 * and shows a fading tip with the localized failure text.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;
using Utility.Localization;

namespace QUAMEDOR
{
    /// <summary>
    /// 認輸 UserGiveup 回包。e=0 且 IsOK=true 才視為成功；其餘顯示失敗提示。
    /// </summary>
    public class UserGiveupComment : IPacketHandler
    {
        /// <summary>
        /// Localization key, looked up only when a failure tip is shown.
        /// </summary>
        private const string LocKeyFailed = "33056"; // 認輸失敗

        public void Process(JObject data)
        {
            UserGiveup ug = data.ToObject<UserGiveup>();

            if (ug.e == 0 && ug.ErrString == "" && ug.IsOK)
            {
                GameEvent.Trigger(GameEventType.UserGiveup);
                return;
            }

            Debug.LogWarning($"[UserGiveupComment] e:{ug.e} ErrString:{ug.ErrString}");
            GameEvent.Trigger(GameEventType.UserGiveupFailed);
            TipEvent.Trigger(TipEventType.Fade,
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyFailed));
        }
    }

    [Serializable]
    public class UserGiveup
    {
        public int e;
        public bool IsOK;
        public string s = "";
        public string ErrString = "";
    }
}
