using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Sends built packets to the game server over the WebSocket.
    /// </summary>
    public class PacketHandler : Singleton<PacketHandler>
    {
        /// <summary>
        /// Returns false, and sends nothing, while the socket is not open.
        /// </summary>
        public bool C2S_Server(JObject packet, bool showLog = true)
        {
            var socket = MonoSingleton<WebSocketService>.Inst;
            if (packet == null || socket == null || !socket.IsOpen)
            {
                Singleton<EditLog>.Inst.Log($"[C2S] not sent, socket closed: {packet?.ToString(Formatting.None)}");
                return false;
            }
            var text = packet.ToString(Formatting.None);
            if (showLog)
                Singleton<EditLog>.Inst.Log($"[C2S] {text}");
            socket.SendText(text);
            return true;
        }
    }
}
