/*
 * On the store table finish notice, the character or pass screen is sent back to the lobby by
 * setting the position and firing GoTo Lobby. Any other screen is left as it is.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;

namespace Utility
{
    public class StoreTablefinishComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            NowPosition now = CacheData.Inst.GetNowPosition();
            if (now == NowPosition.Character || now == NowPosition.Pass)
            {
                CacheData.Inst.SetNowPosition(NowPosition.Lobby);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby, StoreTarget.None, null, null, null, 0, 0f, null, true);
            }
        }
    }
}
