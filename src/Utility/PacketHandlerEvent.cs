/*
 * Broadcasts each received packet through EventMGR, filling one shared static event with its
 * source type, its TM key and its body.
 */
using Newtonsoft.Json.Linq;
using Utility.Event;

namespace Utility
{
    /// <summary>
    /// Raised for every packet received, keyed by TM = "module|action".
    /// </summary>
    public struct PacketHandlerEvent
    {
        public PacketHandlerType Type;
        public string TM;
        public JObject Data;
        public JObject Json;

        private static PacketHandlerEvent _event;

        public static void Trigger(PacketHandlerType type, JObject data, string tm)
        {
            _event.Type = type;
            _event.Data = data;
            // Data and Json hold the same object, so listeners may read either field.
            _event.Json = data;
            _event.TM = tm;
            EventMGR.SendNotify(_event);
        }
    }
}
