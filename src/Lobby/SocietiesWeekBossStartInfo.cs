/*
 * Holds the weekly boss start response: room and battle IDs, entry level and HP left, how the run
 * was paid for, and a ticket object.
 */
using System;

namespace Lobby
{

    /// <summary>每週 BOSS 開打回應資料</summary>
    [Serializable]
    public class SocietiesWeekBossStartInfo
    {
        public int e;
        public long CharacterID;
        public int PayType;
        public long RoomID;
        public long ZoneID;
        public long TableID;
        public long ListenLauchID;
        public long BattleID;
        public int EnterLevel;
        public long EnterHpLeft;
        public int UsedType;
        public long UsedDiamond;
        public string ErrString = "";
        public string s = "";
        /// <summary>
        /// Initialized so a fresh instance always has a ticket object.
        /// </summary>
        public SocietiesBossTicket Ticket = new SocietiesBossTicket();
    }
}
