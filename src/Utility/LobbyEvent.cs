/*
 * Raises lobby events through EventMGR by filling one static LobbyEvent and sending it. When a
 * target page is given, Trigger first handles leaving the current page. It may play a login sound
 * when leaving Gacha, calls MallRoom.OnLeavePage when moving from a mall page to a non-mall page,
 * and shifts the current target into BeforeLobbyTarget. JumpPage holds page name strings.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.Event;


namespace Utility
{
    public struct LobbyEvent
    {
        public LobbyEventType Type;
        public LobbyTarget LobbyTarget;
        public StoreTarget StoreTarget;
        public CardGameListInfo CardGameListInfo;
        public GachaInformationInfo GachaInformationInfo;
        public GachaUserRecordInfo GachaUserRecordInfo;
        public List<DefaultsVersionList> DefaultsVersion;
        public int CharacterID;
        public float HideTime;
        public bool AllUpdate;
        public bool PlayAudio;

        /// <summary>
        /// Shared instance; Trigger assigns every field on each call, so no value carries over from
        /// an earlier call.
        /// </summary>
        static LobbyEvent _event;
        public static void Trigger(LobbyEventType type, LobbyTarget lobbyTarget = LobbyTarget.None, StoreTarget storeTarget = StoreTarget.None
            , CardGameListInfo cardGameListInfo = null, GachaInformationInfo gachaInformationInfo = null, GachaUserRecordInfo gachaUserRecordInfo = null
            , int characterID = 0, float hideTime = 0, List<DefaultsVersionList> defaultsVersion = null, bool allUpdate = true, bool playAudio = false)
        {
            // ---------------------------------------------------------------
            // 有指定 lobbyTarget 時才切換頁面
            // ---------------------------------------------------------------
            if (lobbyTarget != LobbyTarget.None)
            {
                // Logs the current and the requested target.
                Debug.LogError($"現在位置[{CacheData.Inst.NowLobbyTarget}]  >>>>>  " +
                    $"前往位置[{lobbyTarget}]");

                // (離開【抽卡】且不是前往 League)
                if (CacheData.Inst.NowLobbyTarget == LobbyTarget.Gacha && lobbyTarget != LobbyTarget.League)
                {
                    if (CacheData.Inst.GetCardGameType() == 5)
                    {
                        SoundEvent.Trigger(SoundEventType.PlayUI, SceneType.GachaUi, SoundStateType.Login, null);
                    }
                    // 前往 MainStory、Plot 以外的頁面
                    else if (lobbyTarget != LobbyTarget.MainStory && lobbyTarget != LobbyTarget.Plot)
                    {
                        SoundEvent.Trigger(SoundEventType.PlayUI, SceneType.MainMenu, SoundStateType.Login, null);
                    }
                }

                // 離開商城相關頁面時呼叫 MallRoom.OnLeavePage
                if (MallRoom.IsMallTarget(CacheData.Inst.NowLobbyTarget) && !MallRoom.IsMallTarget(lobbyTarget))
                {
                    MallRoom.OnLeavePage();
                }

                // Recorded even when the target equals the current page, in which case both fields
                // end up holding the same value.
                CacheData.Inst.BeforeLobbyTarget = CacheData.Inst.NowLobbyTarget;
                CacheData.Inst.NowLobbyTarget = lobbyTarget;
            }

            _event.Type = type;
            _event.LobbyTarget = lobbyTarget;
            _event.StoreTarget = storeTarget;
            _event.CardGameListInfo = cardGameListInfo;
            _event.GachaInformationInfo = gachaInformationInfo;
            _event.GachaUserRecordInfo = gachaUserRecordInfo;
            _event.CharacterID = characterID;
            _event.HideTime = hideTime;
            _event.DefaultsVersion = defaultsVersion;
            _event.AllUpdate = allUpdate;
            _event.PlayAudio = playAudio;
            EventMGR.SendNotify(_event);
        }
    }

    /// <summary>
    /// 玩家可以跳轉的頁面统一管理。
    /// </summary>
    public class JumpPage
    {
        /// <summary>
        /// Display names of the pages a player can jump to.
        /// </summary>
        public const string MatchingInterface = "匹配介面";
        public const string FriendsInterface = "好友介面";
        public const string ShopInterface = "商城介面";
        public const string StudentInterface = "學員手冊";
        public const string RankingInterface = "排行榜介面";
        public const string GachaInterface = "抽卡介面";
        public const string MainStoryInterface = "主線故事介面";
    }
}
