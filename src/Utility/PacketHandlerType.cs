namespace Utility
{
    public enum PacketHandlerType
    {
        /// <summary>A packet received from the game server.</summary>
        Server,
        /// <summary>A packet made up locally by the tutorial simulation.</summary>
        Simulation,
    }
}
