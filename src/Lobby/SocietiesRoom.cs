using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 社團房（room|obs ClubRoomID）駐留：大廳中有社團就待在社團房，進對戰前離開，
    /// 回大廳時先以 self|info（ClubBattleRecheck）確認仍在社團再進房。
    /// </summary>
    public static class SocietiesRoom
    {
        /// <summary>A late ack of a forced re-entry within this many seconds is dropped.</summary>
        private const float LateAckWindowSeconds = 10f;

        private static bool _leftForBattle;
        private static bool _recheckPending;
        private static bool _atTable;

        private static long ClubID
        {
            get
            {
                var cache = Singleton<CacheData>.Inst;
                if (cache.MyClubID > 0) return cache.MyClubID;
                return cache.SelfInfo?.ClubID ?? 0L;
            }
        }

        /// <summary>Enters the club room if the player has a club and is not in or entering it.</summary>
        public static void EnsureEnter()
        {
            var cache = Singleton<CacheData>.Inst;
            if (cache.InClubRoom || cache.PendingClubEnter) return;
            if (_leftForBattle)
            {
                // Back from a battle: the membership may have changed meanwhile.
                if (_recheckPending) return;
                _recheckPending = true;
                Singleton<ClientSend>.Inst.SelfInfo(SocietiesDefine.SelfInfoBattleRecheckKey);
                return;
            }
            long clubID = ClubID;
            if (clubID <= 0) return;
            Singleton<ClientSend>.Inst.ClubRoomObs(clubID);
        }

        /// <summary>The entry got no answer: forget it and enter again; a late ack of the old one is dropped.</summary>
        public static void ForceEnter()
        {
            // Left for a battle: the lobby's return rechecks the club and enters again.
            if (_leftForBattle) return;
            var cache = Singleton<CacheData>.Inst;
            cache.PendingClubEnter = false;
            cache.ClubObsTableID = 0L;
            cache.ClubObsLateAckDeadline = Time.realtimeSinceStartup + LateAckWindowSeconds;
            long clubID = ClubID;
            if (clubID <= 0) return;
            Singleton<ClientSend>.Inst.ClubRoomObs(clubID);
        }

        public static void OnEnterAck()
        {
            _atTable = true;
            _leftForBattle = false;
            RefreshLobbyRedDot();
        }

        /// <summary>ClubQuit has cleared the room flags: the table is left.</summary>
        public static void MarkLeftTable()
        {
            _atTable = false;
        }

        public static void OnQuitReceived()
        {
            _atTable = false;
        }

        /// <summary>A battle room was entered: leave the club room until the lobby comes back.</summary>
        public static void LeaveForBattle()
        {
            var cache = Singleton<CacheData>.Inst;
            if (!cache.InClubRoom && !cache.PendingClubEnter && !_atTable) return;
            _leftForBattle = true;
            Singleton<ClientSend>.Inst.ClubQuit();
        }

        /// <summary>The match never started: go back into the club room.</summary>
        public static void ResumeAfterMatchAbort()
        {
            _leftForBattle = false;
            EnsureEnter();
        }

        /// <summary>
        /// Answer of the ClubBattleRecheck self|info: on success the room is entered again with the
        /// club the server names (none if it is 0); on failure the next EnsureEnter asks again.
        /// </summary>
        public static void OnBattleRecheckDone(bool success, long clubID)
        {
            _recheckPending = false;
            if (!success) return;
            _leftForBattle = false;
            var cache = Singleton<CacheData>.Inst;
            cache.MyClubID = clubID > 0 ? clubID : 0;
            if (clubID > 0) EnsureEnter();
            RefreshLobbyRedDot();
        }

        /// <summary>The socket was reconnected: the server holds no room of the old connection.</summary>
        public static void OnReconnected()
        {
            var cache = Singleton<CacheData>.Inst;
            cache.InClubRoom = false;
            cache.PendingClubEnter = false;
            cache.ClubObsTableID = 0L;
            _atTable = false;
            _recheckPending = false;
            if (!_leftForBattle) EnsureEnter();
        }

        public static void ResetForLogout()
        {
            _leftForBattle = false;
            _recheckPending = false;
            _atTable = false;
        }

        /// <summary>Lobby club button: a dot while the club has unread chat or exchange news.</summary>
        public static void RefreshLobbyRedDot()
        {
            bool hasDot = ClubID > 0 && (SocietiesChatRedDot.HasUnread || SocietiesExchangeRedDot.HasUnread || SocietiesReportRedDot.HasNew);
            RedPointEvent.Trigger(RedPointEventType.Club_RedPoint, hasDot);
        }
    }
}
