/*
 * Declares GameStateType, whose Launch to Game follow LuaLauncher, and ActionType, whose thirteen
 * members match LaunchEventType's first thirteen in name and value.
 */
using UnityEngine;

namespace Utility {
    public enum GameStateType { LuaLauncher, Launch, Login, Lobby, Game }

    /// <summary>
    /// UI事件類型列表
    /// </summary>
    public enum ActionType {
        //Launch
        StartSetLanguage, SetLanguageFinish, LaunchFinish
        , StartLoadBaseAddressable, StartLoadLoginAddressable, StartLoadLobbyAddressable, StartLoadGameAddressable
        , LoadAddressableFinish, LoadBGMFinish, LaunchFailed

        //Lobby
        , AddressablesService, HotFixService, LoadAndInstantiate
    }
}
