using System;

namespace Lobby
{
    /// <summary>Answer to entering the society daily boss room: whether it opened, and the battle scene.</summary>
    [Serializable]
    public class SocietiesDayBossRoomInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
        public string State;
        public bool IsOk;
        public long SceneID;
    }
}
