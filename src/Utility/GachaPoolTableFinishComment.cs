/*
 * Reacts to the server notice that the gacha table has rolled over. A successful notice is acted
 * on only while CacheData places the player somewhere in the gacha page scope. It then closes the
 * ether workshop canvas if shown and closes the exchange view. After that it sends the lobby to
 * its main target, records Lobby as the position, ends waiting and shows a localized notice box
 * without awaiting it.
 */
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 轉蛋臺結轉通知
    /// </summary>
    public class GachaPoolTableFinishComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            GachaPoolTableFinishInfo poolTableFinishInfo = JsonUtility.FromJson<GachaPoolTableFinishInfo>(data.ToString());
            if (poolTableFinishInfo.e == 0 && string.IsNullOrEmpty(poolTableFinishInfo.ErrString))
            {
                if (!IsOnGachaPage())
                {
                    return;
                }

                // The workshop is hidden only when the locator exists, the service is registered
                // and its canvas is showing; a missing service is simply skipped.
                Lobby.LobbyServiceLocator lobbyServiceLocator = Utility.Singleton.MonoSingleton<Lobby.LobbyServiceLocator>.Inst;
                if (lobbyServiceLocator != null && lobbyServiceLocator.TryGetService<CanvasEtherWorkshop>(out CanvasEtherWorkshop etherWorkshop) && etherWorkshop.IsCanvasShown)
                {
                    etherWorkshop.HideCanvas();
                }

                GachaEvent.Trigger(GachaEventType.OnCloseExchange);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);

                // Setting Lobby here makes IsOnGachaPage return false, so a repeated notice after
                // this point returns early.
                Utility.Singleton.Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                // Called without await, so the handler returns while the OK box is still open.
                TableFinishMessage();
            }
        }

        /// <summary>
        /// 依 CacheData.NowPosition 判斷玩家是否位於轉蛋頁範疇內。
        /// 範疇涵蓋：Gacha 大頁內所有 Tab、ExchangePop（轉蛋幣兌換）、TableFinishEventPop（結轉公告）。
        /// </summary>
        private static bool IsOnGachaPage()
        {
            // Ten positions count as inside the gacha scope; any other value returns false.
            NowPosition nowPos = Utility.Singleton.Singleton<CacheData>.Inst.GetNowPosition();
            switch (nowPos)
            {
                case NowPosition.Gacha:
                case NowPosition.PersonnelGacha:
                case NowPosition.GachaDetail:
                case NowPosition.GachaResult:
                case NowPosition.GachaResultList:
                case NowPosition.GachaResultAppearance:
                case NowPosition.GachaSkillGacha:
                case NowPosition.GachaSkillResult:
                case NowPosition.ExchangeSkillEtherCurrencyPop:
                case NowPosition.TableFinishEventPop:
                    return true;
                default:
                    return false;
            }
        }

        private async Cysharp.Threading.Tasks.UniTaskVoid TableFinishMessage()
        {
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            string msg = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("37");
            var canvasMessageBox = Utility.Singleton.MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            await canvasMessageBox.ShowOKWindowResult("", msg);
        }
    }

    #region Recv
    [System.Serializable]
    public class GachaPoolTableFinishInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
    }
    #endregion
}
