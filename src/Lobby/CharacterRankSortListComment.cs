/*
 * Handles the character rank sort list answer. On failure it logs, ends waiting and starts a
 * message box with the localized text for key 7009 without awaiting it. On success the whole
 * answer goes to the overall ranking screen as character ranking data.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 角色積分排行回應（CharacterID 0 為整體積分排行）：交給綜合排行榜。
    /// </summary>
    public class CharacterRankSortListComment : IPacketHandler
    {
        private const string LangSortListFail = "7009";

        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<CharacterRankSortListInfo>(data.ToString());
            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogError($"[CharacterRank] characterRank|sortList e:{info.e} ErrString:{info.ErrString}");
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                FailMessage().Forget();
                return;
            }
            OverallRankingEvent.Trigger(OverallRankingEventType.SetCharacterRankingData, null, info);
        }

        /// <summary>
        /// UniTaskVoid lets Process fire this and return at once; the box shows with an empty
        /// title.
        /// </summary>
        private static async UniTaskVoid FailMessage()
        {
            string str = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LangSortListFail);
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", str);
        }
    }
}
