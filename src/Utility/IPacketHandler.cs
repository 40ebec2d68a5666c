using Newtonsoft.Json.Linq;

namespace Utility
{
    /// <summary>
    /// Handles one kind of server packet, registered under its "module|action" key.
    /// </summary>
    public interface IPacketHandler
    {
        void Process(JObject data);
    }
}
