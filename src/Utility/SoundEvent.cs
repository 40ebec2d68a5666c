/*
 * Carries a sound request to its listeners. Trigger fills one shared static instance field by
 * field and sends it through EventMGR. For BGM requests it first records the scene in
 * LastMusicScene.
 */
using Utility.Event;

namespace Utility
{
    /// <summary>
    /// Sound request, answered by CanvasSound (play, mute, volume) and by the objects that follow the sound settings.
    /// </summary>
    public struct SoundEvent
    {
        /// <summary>
        /// Reused by every Trigger call; each field is overwritten on each call, so nothing from an
        /// earlier request carries over.
        /// </summary>
        private static SoundEvent _event;

        /// <summary>Scene of the last music request; SocietiesBgm reads it to avoid restarting a track.</summary>
        public static SceneType LastMusicScene;

        public SoundEventType Type;
        public SceneType SceneType;
        public SoundStateType StateType;
        public string ID;
        public bool EffectState;
        public bool MusicState;
        public float EffectVolume;
        public float MusicVolume;
        public bool Loop;
        /// <summary>
        /// Optional payload fields; Trigger's defaults leave them null, false or zero when a
        /// request does not use them.
        /// </summary>
        public SoundListSO CurrentSoundList;
        public bool IsStoreToLobby;
        public ClipInfo ClipInfo;
        public bool NewAudioSource;

        public static void Trigger(SoundEventType type, SceneType sceneType = SceneType.None, SoundStateType stateType = SoundStateType.None,
            string id = null, bool effectState = false, bool musicState = false, float effectVolume = 0f, float musicVolume = 0f,
            bool loop = false, SoundListSO currentSoundList = null, bool isStoreToLobby = false, ClipInfo clipInfo = null,
            bool newAudioSource = false)
        {
            _event.Type = type;
            _event.SceneType = sceneType;
            _event.StateType = stateType;
            _event.ID = id;
            _event.EffectState = effectState;
            _event.MusicState = musicState;
            _event.EffectVolume = effectVolume;
            _event.MusicVolume = musicVolume;
            _event.Loop = loop;
            _event.CurrentSoundList = currentSoundList;
            _event.IsStoreToLobby = isStoreToLobby;
            _event.ClipInfo = clipInfo;
            _event.NewAudioSource = newAudioSource;
            // Set before the notify so listeners handling this request already read the new scene;
            // non-BGM requests leave it unchanged.
            if (type == SoundEventType.BGM)
                LastMusicScene = sceneType;
            EventMGR.SendNotify(_event);
        }
    }
}
