/*
 * Addressable keys for lobby canvas prefabs; each string must match an Addressable entry, or
 * instantiation by that key fails.
 */
namespace Utility
{
    public class LobbyCanvasKey
    {
        public const string Background = "Cav_Background.prefab";
        public const string Lobby = "Cav_Lobby.prefab";
        public const string UserWallet = "Cav_UserWallet.prefab";
        public const string UserInformation = "Cav_UserInformation.prefab";
        public const string TutorialPart2View = "Cav_TutorialPart2View.prefab";
    }
}
