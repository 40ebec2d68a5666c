/*
 * Handles the gacha spin-record reply. A successful reply is passed whole to the lobby through a
 * SpinRecord event; a failed one shows a fading tip with localized text "390" instead. Waiting
 * ends after either branch, so the loading state is always released.
 */
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 取得轉蛋紀錄
    /// </summary>
    public class GachaUserRecordComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            GachaUserRecordInfo gachaUserRecordInfo = JsonUtility.FromJson<GachaUserRecordInfo>(data.ToString());

            if (gachaUserRecordInfo.e == 0 && string.IsNullOrEmpty(gachaUserRecordInfo.ErrString))
            {
                // The record is passed by named argument, so every optional parameter between
                // StoreTarget and gachaUserRecordInfo keeps its default.
                LobbyEvent.Trigger(LobbyEventType.SpinRecord, LobbyTarget.None, StoreTarget.None, gachaUserRecordInfo:gachaUserRecordInfo);
            }
            else
            {
                TipEvent.Trigger(TipEventType.Fade,MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("390"));
            }
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
        }


    }

    #region data
    [Serializable]
    public class GachaUserRecordInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
        public System.Collections.Generic.List<GachaUserRecordList> SpinRecord;
    }

    [Serializable]
    public class GachaUserRecordList
    {
        public int ID;
        public string PrizeType;
        public int TargetID;
        public int Count;
        public long Time;
    }
    #endregion
}
