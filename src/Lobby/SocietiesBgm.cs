/*
 * Switches music to the castle scene on entry and back to the lobby or kart music on exit.
 * SoundEvent.LastMusicScene serves as the state, so repeated calls do nothing.
 */
using Utility;
using Utility.Singleton;

namespace Lobby
{

    /// <summary>迷宮城 BGM：進入與離開時的背景音樂切換</summary>
    public static class SocietiesBgm
    {
        // 已在播迷宮城 BGM 時不重播
        public static void Play()
        {
            // Returns early when the castle music is already the last music played.
            if (SoundEvent.LastMusicScene == SceneType.SocietiesCastle) return;

            SoundEvent.Trigger(SoundEventType.PlayMusic, SceneType.SocietiesCastle);
        }

        // 離開迷宮城時依目前遊戲類型切回對應 BGM
        public static void RestoreLobby()
        {
            if (SoundEvent.LastMusicScene != SceneType.SocietiesCastle) return;

            // Game type 5 gets the Kart music; every other type gets the Lobby music.
            if (Singleton<CacheData>.Inst.GetCardGameType() == 5)
                SoundEvent.Trigger(SoundEventType.PlayMusic, SceneType.Kart);
            else
                SoundEvent.Trigger(SoundEventType.PlayMusic, SceneType.Lobby);
        }
    }
}
