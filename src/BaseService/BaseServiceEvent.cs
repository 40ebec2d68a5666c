/*
 * Broadcasts base-service events by filling one shared static event value and sending it through
 * EventMGR, and runs the logout teardown when the event type is TriggerLogOut. For logout,
 * IsLoggingOut is raised, listeners are notified first, then TriggerLogOut resets session, match,
 * cache, network and purchase state in a fixed sequence. The teardown ends by triggering a
 * ShowLoading event, which reuses and overwrites the same shared value while the logout flag is
 * still set.
 */
using Lobby;
using QUAMEDOR;
using Utility;
using Utility.Event;
using Utility.Singleton;

namespace BaseService
{
    public struct BaseServiceEvent
    {
        public BaseServiceEventType Type;
        public string SceneName;
        public string Target;
        public string Layer;
        public bool isPlayingAudio;
        public bool isHideLoading;
        /// <summary>
        /// Shared by every Trigger call, so each call overwrites all six public fields before
        /// sending; a nested Trigger replaces whatever the outer call had set.
        /// </summary>
        private static BaseServiceEvent s_event;

        public static void Trigger(BaseServiceEventType type, string sceneName = null, string target = null,
            string layer = null, bool isPlayingAudio = false, bool isHideLoading = false, bool clearToken = false)
        {
            s_event.Type = type;
            s_event.SceneName = sceneName;
            s_event.Target = target;
            s_event.Layer = layer;
            s_event.isPlayingAudio = isPlayingAudio;
            s_event.isHideLoading = isHideLoading;
            // Only logout wraps the send in the IsLoggingOut flag; every other type just fills the
            // fields and sends.
            if (type == BaseServiceEventType.TriggerLogOut)
            {
                IsLoggingOut = true;
                try
                {
                    EventMGR.SendNotify(s_event);
                    TriggerLogOut(clearToken);
                }
                finally
                {
                    // The finally block clears the flag even if a listener or the teardown throws,
                    // so it is true only while this call is running.
                    IsLoggingOut = false;
                }
            }
            else
            {
                EventMGR.SendNotify(s_event);
            }
        }
        /// <summary>
        /// Stays true through the nested ShowLoading trigger at the end of TriggerLogOut, so
        /// listeners of that event can tell it comes from a logout.
        /// </summary>
        public static bool IsLoggingOut { get; private set; }
        
        public static void TriggerLogOut(bool clearToken = false)
        {
            PingEvent.Trigger(PingEventType.Stop);
            Singleton<UserEditorHandler>.Inst.ResetData();
            Singleton<CharacterRemarkTool>.Inst.Reset();
            FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.CloseFightMatchCharacter);
            FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.HideLoading);
            GameEvent.Trigger(GameEventType.QuitRoom);
            MatchRetry.Cancel();
            Singleton<GameData>.Inst.QuitGameReset();
            Singleton<TutorialData>.Inst.Reset();
            Singleton<CharacterUserStatus>.Inst.Initialize();
            Singleton<CharacterEnemyStatus>.Inst.Initialize();
            CharacterSkillEvent.Trigger(CharacterSkillEventType.ClearAll);

            Singleton<CacheData>.Inst.LoginAttemptSerial++;
            Singleton<CacheData>.Inst.ResetSessionData();
            MainStorySaveData.Inst.Reset();
            Singleton<RelayCache>.Inst.Clear();
            Singleton<TeamVsCache>.Inst.Clear();
            Singleton<DiceMapCache>.Inst.Clear();
            DiceMapFakeServer.Clear();
            // The stored login token is dropped only when the caller asks for it; a plain logout
            // keeps it.
            if (clearToken)
                Singleton<LocalConfig>.Inst.LogOut();
            Singleton<CacheData>.Inst.SuppressAutoQuickly = true;
            MonoSingleton<global::WebSocketService>.Inst.CloseWebsocket();
            Singleton<IapManager>.Inst.Unregister();
            Singleton<IapOrphanRecovery>.Inst.Disable();
            // ShowLoading is not the logout type, so this goes through the plain send branch of
            // Trigger.
            Trigger(BaseServiceEventType.ShowLoading, isPlayingAudio: true);
        }
    }
}
