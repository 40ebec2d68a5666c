/*
 * Routes sound events to the shared SoundMGR. It handles background music chosen per scene, a
 * separate store track layered over that music, sound effects and UI sounds looked up by id in
 * Addressable SoundListSO assets, and mute and volume changes. InitializeAddressable loads only
 * the default system UI list. LoadAddressable applies the saved lobby settings and starts the
 * other seven loads, each filling one field on completion. Until a list arrives, lookups against
 * it find nothing. The scene BGM source and the store BGM source are kept across calls so store
 * music can play over muted scene music.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using static Utility.SoundEventType;
using static Utility.SoundStateType;
using Utility.Event;
using Utility.Extensions;

namespace Utility
{
    // 사운드 관련 컨트롤러
    public class CanvasSound : BaseUIController, IEventListener<SoundEvent>
    {

        // (씬, 타입) 리스트
        private SoundListSO _soundListBGM;
        private SoundListSO _soundListSystemSfx;
        private SoundListSO _soundListLobbySfx;
        private SoundListSO _soundListGameSfx;
        private SoundListSO _soundListLobbyUI;
        private SoundListSO _soundListGameUI;
        private SoundListSO _soundListSystemUI;
        /// <summary>
        /// Holds the list loaded by InitializeAddressable; SetUI reads six fixed System ids from
        /// it, so those sounds can play before LoadAddressable has run.
        /// </summary>
        private SoundListSO _defualListSystemUI;
        // 현재 배경음
        private AudioSource _currentAudioSourceBGM;
        /// <summary>
        /// Store music source played on top of the scene BGM, or null when no store music is
        /// active; SetStore sets and clears it and SyncBgmMuteWithStore reads it.
        /// </summary>
        private AudioSource _currentStoreBGM;
        /// <summary>
        /// Last list chosen by SetSFX; a scene type without its own case leaves the value from the
        /// previous call in place.
        /// </summary>
        private SoundListSO _currentSoundListSFX;
        private SoundListSO _currentSoundListUI;
        /// <summary>
        /// Every handle started by LoadSoundList, kept so OnDestroy can release them; each
        /// LoadAddressable call adds seven more entries.
        /// </summary>
        private readonly List<AsyncOperationHandle<SoundListSO>> _addressableHandles =
            new List<AsyncOperationHandle<SoundListSO>>();

        // 이벤트 - 음향
        public void OnEventTrigger(SoundEvent events)
        {
            // Both switches run for every event, so a single event can play a sound and also
            // change mute or volume; a Type outside these cases does nothing here.
            switch (events.Type)
            {
                case SoundEventType.LoadAddressable:
                    LoadAddressable();
                    break;
                case PlayStore:
                    SetStore(events.SceneType, events.IsStoreToLobby);
                    break;
                case SoundEventType.BGM:
                    SetMusic(events.SceneType, events.IsStoreToLobby, events.ClipInfo);
                    break;
                // Plain SFX carries ClipInfo for the MiniGamble and RankingMatch scenes, which
                // play that clip directly, and NewAudioSource for one-shot playback.
                case SoundEventType.SFX:
                    SetSFX(events.SceneType, events.StateType, events.ID, events.Loop, null, events.ClipInfo, events.NewAudioSource);
                    break;
                // SFXData passes the event's own list, but SetSFX uses it only when the event's
                // SceneType is SceneType.SFXData; any other scene selects its usual list.
                case SFXData:
                    SetSFX(events.SceneType, events.StateType, events.ID, events.Loop, events.CurrentSoundList);
                    break;
                case SoundEventType.UI:
                    SetUI(events.SceneType, events.StateType, events.ID, events.Loop, events.NewAudioSource);
                    break;
            }

            // 이펙트 관련 이벤트 타입
            switch (events.StateType)
            {
                // For the two mute cases, the event's volume is the level restored on unmute; a
                // false state mutes.
                case EffectMute:
                    SetMuteEffect(events.EffectState, events.EffectVolume);
                    break;
                case MusicMute:
                    SetMuteMusic(events.MusicState, events.MusicVolume);
                    break;
                case EffectVolume:
                    SetEffectVolume(events.EffectVolume);
                    break;
                case MusicVolume:
                    SetMusicVolume(events.MusicVolume);
                    break;
                default:
                    break;
            }
        }
        // 볼륨 설정
        private void SetMusicVolume(float volume)
        {
            SoundMGR.Inst.SetVolumeMusic(volume);
        }
        private void SetEffectVolume(float volume)
        {
            // One effect volume drives both the UI and the SFX track, matching SetMuteEffect,
            // which mutes and unmutes the two together.
            SoundMGR.Inst.SetVolumeUI(volume);
            SoundMGR.Inst.SetVolumeSfx(volume);
        }
        // 기본 시스템 UI 사운드 로딩
        public void InitializeAddressable()
        {
            // Only the small default list is loaded here, so the common System button sounds can
            // play before the full lists arrive.
            LoadSoundList("SoundListDefualSystemUI", OnSoundListDefualtSystemUICompleted);
        }
        // 데이터 로딩
        public void LoadAddressable()
        {
            // Saved lobby mute flags and volumes are applied first, so they are in place before
            // the BGM list completes and music can start.
            var localConfigInfo = LocalConfig.Inst.GetData();
            SetMuteEffect(localConfigInfo.LobbyEffect, localConfigInfo.LobbyEffectVolume);
            SetMuteMusic(localConfigInfo.LobbyMusic, localConfigInfo.LobbyMusicVolume);

            // The seven loads run concurrently and may complete in any order; only the BGM
            // callback raises LoadBGMFinish.
            LoadSoundList("SoundListBGM", OnSoundListBGMCompleted);
            LoadSoundList("SoundListGameSFX", OnSoundListGameSFXCompleted);
            LoadSoundList("SoundListGameUI", OnSoundListGameUICompleted);
            LoadSoundList("SoundListLobbySFX", OnSoundListLobbySFXCompleted);
            LoadSoundList("SoundListLobbyUI", OnSoundListLobbyUICompleted);
            LoadSoundList("SoundListSystemSFX", OnSoundListSystemSFXCompleted);
            LoadSoundList("SoundListSystemUI", OnSoundListSystemUICompleted);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SoundEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SoundEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _currentAudioSourceBGM = null;
            ReleaseAddressableHandles();
        }

        private void LoadSoundList(string key, Action<AsyncOperationHandle<SoundListSO>> onCompleted)
        {
            var handle = Addressables.LoadAssetAsync<SoundListSO>(key);
            // The handle is recorded before the callback is attached, so it is released on destroy
            // even when the load fails.
            _addressableHandles.Add(handle);
            // If the load has already finished, Addressables invokes the callback immediately on
            // subscription.
            handle.Completed += onCompleted;
        }

        private void ReleaseAddressableHandles()
        {
            foreach (var handle in _addressableHandles)
            {
                // IsValid skips handles already released, and the Clear below stops a later call
                // from releasing the same handles again.
                if (handle.IsValid())
                {
                    Addressables.Release(handle);
                }
            }

            _addressableHandles.Clear();
        }

        /// <summary>
        /// 이펙트 음향 음소거
        /// </summary>
        /// <param name="state"> true = 음소거 해제 false = 음소거 </param>
        private void SetMuteEffect(bool state = true, float volume = 0f)
        {
            // The SFX and UI tracks follow one flag; on unmute both take the given volume, which
            // is 0 when the caller omits it.
            if (!state)
            {
                SoundMGR.Inst.MuteSfx();
                SoundMGR.Inst.MuteUI();
            }
            else
            {
                SoundMGR.Inst.UnmuteSfx(volume);
                SoundMGR.Inst.UnmuteUI(volume);
            }
        }

        /// <summary>
        /// 배경 음향 음소거
        /// </summary>
        /// <param name="state"> true = 음소거 해제 false = 음소거 </param>
        private void SetMuteMusic(bool state = true, float volume = 0f)
        {
            // Acts on the music track only; an omitted volume unmutes at 0.
            if (!state)
            {
                SoundMGR.Inst.MuteMusic();
            }
            else
            {
                SoundMGR.Inst.UnmuteMusic(volume);
            }
        }
        /// <summary>
        /// Turns store music on or off without changing the scene BGM clip. For non-Store scenes
        /// the clip lookup only decides whether anything happens. Scenes with no case here, such as
        /// SetNickname, leave the store state as it is.
        /// </summary>
        private void SetStore(SceneType sceneType, bool isStoreToLobby)
        {
            // Returns until the BGM list has loaded.
            if (_soundListBGM == null)
                return;

            ClipInfo clickInfoTemp = null;

            switch (sceneType)
            {
                case SceneType.Lobby:
                    clickInfoTemp = _soundListBGM.ReadData("Lobby");
                    break;
                case SceneType.Gacha:
                    clickInfoTemp = _soundListBGM.ReadData("GachaBGM");
                    break;
                case SceneType.Login:
                    clickInfoTemp = _soundListBGM.ReadData("Login");
                    break;
                case SceneType.StageBattle:
                    clickInfoTemp = _soundListBGM.ReadData("Game");
                    break;
                case SceneType.SceneTransition:
                    clickInfoTemp = _soundListBGM.ReadData("Transition");
                    break;
                case SceneType.ResultData:
                    clickInfoTemp = _soundListBGM.ReadData("Result");
                    break;
                case SceneType.Loading:
                    clickInfoTemp = _soundListBGM.ReadData("Loading");
                    break;
                case SceneType.Store:
                    clickInfoTemp = _soundListBGM.ReadData("store_BGM");
                    break;
                case SceneType.SpecialDungeonStage:
                    clickInfoTemp = _soundListBGM.ReadData("RankingMatch");
                    break;
            }

            if (!clickInfoTemp.IsNull())
            {
                // Leaving the store, the scene BGM is unmuted, and the store source is unmuted and
                // disabled before its reference is dropped.
                if (sceneType != SceneType.Store)
                {
                    SoundMGR.Inst.UnmuteSound(_currentAudioSourceBGM);

                    if (_currentStoreBGM != null)
                    {
                        UnmuteAndDisable(_currentStoreBGM);
                    }

                    _currentStoreBGM = null;
                }
                else
                {
                    // Entering the store, the scene BGM keeps playing but muted, so it carries on
                    // in place when the store closes.
                    SoundMGR.Inst.MuteSound(_currentAudioSourceBGM);
                    // A store source that has stopped, been disabled or holds another clip is
                    // abandoned. One still playing the same clip is kept, so entering the store
                    // twice does not restart the track.
                    if (_currentStoreBGM != null && !IsPlayingClip(_currentStoreBGM, clickInfoTemp.Clip))
                    {
                        _currentStoreBGM = null;
                    }

                    if (_currentStoreBGM == null)
                    {
                        var options = SoundMGRPlayOptions.DefaultMusic;
                        options.ID = clickInfoTemp.ID;
                        options.Persistent = true;
                        options.Loop = true;

                        // Store music is persistent and looping, the same as scene BGM.
                        _currentStoreBGM = SoundMGR.Inst.PlaySound(clickInfoTemp.Clip, options);
                    }

                    // Unmutes the store source whether it was reused or just started.
                    SoundMGR.Inst.UnmuteSound(_currentStoreBGM);
                }
            }
        }

        private static bool IsPlayingClip(AudioSource source, AudioClip clip)
        {
            // All four checks must hold, so a disabled, paused or swapped source counts as not
            // playing.
            return source != null && source.isActiveAndEnabled && source.clip == clip && source.isPlaying;
        }

        /// <summary>
        /// Called after a new scene BGM starts. If store music is actively playing, the new BGM is
        /// muted beneath it; otherwise it is unmuted. For example, SetMusic(Lobby) while the store
        /// track plays starts Lobby muted.
        /// </summary>
        private void SyncBgmMuteWithStore()
        {
            // Nothing to sync when no scene BGM is held.
            if (_currentAudioSourceBGM == null)
            {
                return;
            }

            if (_currentStoreBGM != null && _currentStoreBGM.isActiveAndEnabled && _currentStoreBGM.isPlaying)
            {
                SoundMGR.Inst.MuteSound(_currentAudioSourceBGM);
            }
            else
            {
                SoundMGR.Inst.UnmuteSound(_currentAudioSourceBGM);
            }
        }

        /// <summary>
        /// Unmutes before disabling, so a source that the store path muted is not left muted when
        /// it is disabled.
        /// </summary>
        private static void UnmuteAndDisable(AudioSource source)
        {
            SoundMGR.Inst.UnmuteSound(source);
            SoundMGR.Inst.DisableSound(source);
        }

        private void SetGameBGM(ClipInfo click)
        {
            if (!click.IsNull())
            {
                if (_currentAudioSourceBGM != null)
                {
                    UnmuteAndDisable(_currentAudioSourceBGM);
                    _currentAudioSourceBGM = null;
                }
                var option = SoundMGRPlayOptions.DefaultMusic;
                option.ID = click.ID;
                option.Persistent = true;
                option.Loop = true;

                if (_currentAudioSourceBGM == null)
                {
                    _currentAudioSourceBGM = SoundMGR.Inst.PlaySound(click.Clip, option);
                }

                SyncBgmMuteWithStore();
            }
        }

        /// <summary>
        /// 씬에 맞는 BGM 설정-01
        /// </summary>
        /// <param name="sceneType">현재 씬</param>
        /// <param name="isStoreToLobby">상점에서 로비로 돌아가는 타이밍인지 체크</param>
        private void SetMusic(SceneType sceneType, bool isStoreToLobby = false, ClipInfo clipInfo = null)
        {
            // Returns until the BGM list has loaded, even for CustomMusic, which does not read the
            // list.
            if (_soundListBGM == null)
                return;

            ClipInfo clickInfoTemp = null;

            switch (sceneType)
            {
                case SceneType.Lobby:
                    clickInfoTemp = _soundListBGM.ReadData("Lobby");
                    break;
                case SceneType.Gacha:
                    clickInfoTemp = _soundListBGM.ReadData("GachaBGM");
                    break;
                case SceneType.Login:
                    clickInfoTemp = _soundListBGM.ReadData("Login");
                    break;
                case SceneType.StageBattle:
                    clickInfoTemp = _soundListBGM.ReadData("Game");
                    break;
                case SceneType.SceneTransition:
                    clickInfoTemp = _soundListBGM.ReadData("Transition");
                    break;
                case SceneType.ResultData:
                    clickInfoTemp = _soundListBGM.ReadData("Result");
                    break;
                case SceneType.Loading:
                    clickInfoTemp = _soundListBGM.ReadData("Loading");
                    break;
                case SceneType.SetNickname:
                    clickInfoTemp = _soundListBGM.ReadData("SetNickname");
                    break;
                case SceneType.NewTutorial:
                    clickInfoTemp = _soundListBGM.ReadData("NewTutorial");
                    break;
                case SceneType.SpecialDungeonStage:
                    clickInfoTemp = _soundListBGM.ReadData("RankingMatch");
                    break;
                case SceneType.GetCharacter:
                    clickInfoTemp = _soundListBGM.ReadData("GetCharacter");
                    break;
                case SceneType.Story:
                    clickInfoTemp = _soundListBGM.ReadData("story_BGM");
                    break;
                case SceneType.StoryCharacter:
                    clickInfoTemp = _soundListBGM.ReadData("character_story_BGM");
                    break;
                    case SceneType.Club:
                    clickInfoTemp = _soundListBGM.ReadData("Club_BGM");
                    break;
                // CustomMusic plays the caller's ClipInfo instead of a list entry; other scenes
                // ignore that argument.
                case SceneType.CustomMusic:
                    clickInfoTemp = clipInfo;
                    break;
            }

            // When the lookup yields no clip, the current BGM keeps playing untouched.
            if (!clickInfoTemp.IsNull())
            {
                // 현재 bgm이 실행중이면 끔
                if (_currentAudioSourceBGM != null)
                {
                    // The previous BGM is always unmuted and disabled before a new source is
                    // requested, even when the scene's clip is the same one.
                    UnmuteAndDisable(_currentAudioSourceBGM);
                    _currentAudioSourceBGM = null;
                }

                // 현재 클립을 실행
                SoundMGRPlayOptions option = SoundMGRPlayOptions.DefaultMusic;

                option.ID = clickInfoTemp.ID;
                option.Persistent = true;
                // GetCharacter music plays once; every other scene loops.
                if (sceneType == SceneType.GetCharacter)
                {
                    option.Loop = false;
                }
                else
                {
                    option.Loop = true;
                }

                if (_currentAudioSourceBGM == null)
                {
                    _currentAudioSourceBGM = SoundMGR.Inst.PlaySound(clickInfoTemp.Clip, option);
                }

                // Keeps the new BGM muted if store music is still playing.
                SyncBgmMuteWithStore();
            }
        }

        /// <summary>
        /// UI 아닌 나머지 사운드 이벤트 시 공통으로 처리
        /// </summary>
        /// <param name="sceneType">씬</param>
        /// <param name="stateType">사운드 state 타입</param>
        /// <param name="id">사운드 데이터 ID</param>
        /// <param name="loop">사운드 loop 여부</param>
        /// <param name="soundListSO">사용할 SoundListSO</param>
        private void SetSFX(SceneType sceneType = SceneType.Lobby, SoundStateType stateType = SoundStateType.MusicPlayHold, string id = "", bool loop = false, SoundListSO soundListSO = null, ClipInfo clipInfo = null, bool newAudioSource = false)
        {
            // 씬 타입 분석하고 _currentList에 저장
            switch (sceneType)
            {
                // Selects the list for the id lookup below; scene types that set nothing here keep
                // the list from the previous call.
                case SceneType.Lobby:
                    _currentSoundListSFX = _soundListLobbySfx;
                    break;
                case SceneType.StageBattle:
                    _currentSoundListSFX = _soundListGameSfx;
                    break;
                case SceneType.System:
                    _currentSoundListSFX = _soundListSystemSfx;
                    break;
                case SceneType.SFXData:
                    _currentSoundListSFX = soundListSO;
                    break;
                case SceneType.MiniGamble:
                    // MiniGamble and RankingMatch play the event's ClipInfo directly and need it
                    // to be non-null. Execution still continues to the lookup below, using
                    // whatever list an earlier call chose.
                    var minigambleoption = SoundMGRPlayOptions.DefaultSfx;
                    minigambleoption.ID = clipInfo.ID;
                    minigambleoption.Loop = loop;
                    SoundMGR.Inst.PlaySound(clipInfo.Clip, minigambleoption);
                    break;
                case SceneType.RankingMatch:
                    var rankingMatchoption = SoundMGRPlayOptions.DefaultSfx;
                    rankingMatchoption.ID = clipInfo.ID;
                    rankingMatchoption.Loop = loop;
                    SoundMGR.Inst.PlaySound(clipInfo.Clip, rankingMatchoption);
                    break;
            }

            if (!_currentSoundListSFX.IsNull())
            {
                ClipInfo click = null;

                click = _currentSoundListSFX.ReadData(id);

                if (!click.IsNull())
                {
                    // A one-shot on the SFX track returns before options are built, so loop is
                    // ignored on this path; only the Play state takes it.
                    if(newAudioSource && stateType == SoundStateType.Play)
                    {
                        SoundMGR.Inst.PlayOneShotSfx(click.Clip, SoundMGR.SoundManagerTracks.SFX);
                        return;
                    }

                    SoundMGRPlayOptions sfxPlayOptions = SoundMGRPlayOptions.DefaultSfx;
                    sfxPlayOptions.ID = click.ID;
                    sfxPlayOptions.Loop = loop;
                    // Only these two ids ask SoundMGR for a separate source; all other SFX use the
                    // default source handling.
                    sfxPlayOptions.NewAudioSource = id == "line_up" || id == "line_up02";
                    // Each non-Play state first obtains a source from PlaySound with the same
                    // options, then applies its action to it; MusicPlayHold disables the source
                    // rather than stopping it.
                    switch (stateType)
                    {
                        case SoundStateType.Play:
                            SoundMGR.Inst.PlaySound(click.Clip, sfxPlayOptions);
                            break;

                        case SoundStateType.Stop:
                            var audioSourceStop = SoundMGR.Inst.PlaySound(click.Clip, sfxPlayOptions);
                            SoundMGR.Inst.StopSound(audioSourceStop);
                            break;

                        case Pause:
                            var audioSourcePause = SoundMGR.Inst.PlaySound(click.Clip, sfxPlayOptions);
                            SoundMGR.Inst.PauseSound(audioSourcePause);
                            break;

                        case Resume:
                            var audioSourceResume = SoundMGR.Inst.PlaySound(click.Clip, sfxPlayOptions);
                            SoundMGR.Inst.ResumeSound(audioSourceResume);
                            break;

                        case MusicPlayHold:
                            var audioSourcePlay = SoundMGR.Inst.PlaySound(click.Clip, sfxPlayOptions);
                            SoundMGR.Inst.DisableSound(audioSourcePlay);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// UI 음향만 별도 처리
        /// </summary>
        /// <param name="sceneType">씬</param>
        /// <param name="stateType">사운드 state 타입</param>
        /// <param name="id">사운드 데이터 ID</param>
        /// <param name="loop">사운드 loop 여부</param>
        private void SetUI(SceneType sceneType, SoundStateType stateType, string id, bool loop, bool newAudioSource = false)
        {
            // Scene types without a case keep _currentSoundListUI as the previous SetUI call left
            // it.
            switch (sceneType)
            {
                case SceneType.System:
                    // These six System ids come from the default list; any other System id uses
                    // the full system UI list, which exists only after LoadAddressable.
                    if (id == "ButtonClick" || id == "Cancel" || id == "SwithClick" || id == "ErrorPopup" || id == "ClickBoard" || id == "Confirm")
                    {
                        _currentSoundListUI = _defualListSystemUI;
                    }
                    else
                    {
                        _currentSoundListUI = _soundListSystemUI;
                    }
                    break;
                case SceneType.Lobby:
                    _currentSoundListUI = _soundListLobbyUI;
                    break;
                case SceneType.StageBattle:
                    _currentSoundListUI = _soundListGameUI;
                    break;
            }

            if (!_currentSoundListUI.IsNull())
            {
                ClipInfo click = null;

                click = _currentSoundListUI.ReadData(id);

                // 해당 사운드 데이터 있으면 출력
                if (!click.IsNull())
                {
                    // Play with newAudioSource plays a one-shot on the UI track and returns,
                    // ignoring loop.
                    if (newAudioSource && stateType == SoundStateType.Play)
                    {
                        SoundMGR.Inst.PlayOneShotSfx(click.Clip, SoundMGR.SoundManagerTracks.UI);
                        return;
                    }
                    // UI sounds start from the DefaultUI options and never request a separate
                    // source; the state handling below matches SetSFX.
                    SoundMGRPlayOptions sfxPlayOptions = SoundMGRPlayOptions.DefaultUI;
                    sfxPlayOptions.ID = click.ID;
                    sfxPlayOptions.Loop = loop;
                    switch (stateType)
                    {
                        case SoundStateType.Play:
                            SoundMGR.Inst.PlaySound(click.Clip, sfxPlayOptions);
                            break;

                        case SoundStateType.Stop:
                            var audioSourceStop = SoundMGR.Inst.PlaySound(click.Clip, sfxPlayOptions);
                            SoundMGR.Inst.StopSound(audioSourceStop);
                            break;

                        case Pause:
                            var audioSourcePause = SoundMGR.Inst.PlaySound(click.Clip, sfxPlayOptions);
                            SoundMGR.Inst.PauseSound(audioSourcePause);
                            break;

                        case Resume:
                            var audioSourceResume = SoundMGR.Inst.PlaySound(click.Clip, sfxPlayOptions);
                            SoundMGR.Inst.ResumeSound(audioSourceResume);
                            break;

                        case MusicPlayHold:
                            var audioSourcePlay = SoundMGR.Inst.PlaySound(click.Clip, sfxPlayOptions);
                            SoundMGR.Inst.DisableSound(audioSourcePlay);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Only a successful load fills the field and raises LoadBGMFinish. After a failure,
        /// SetMusic and SetStore keep returning early.
        /// </summary>
        private void OnSoundListBGMCompleted(AsyncOperationHandle<SoundListSO> handle)
        {
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                _soundListBGM = handle.Result;
                LaunchEvent.Trigger(LaunchEventType.LoadBGMFinish);
            }
        }

        /// <summary>
        /// The remaining callbacks follow one pattern: success stores the result, and failure
        /// leaves the field as it was, with no event.
        /// </summary>
        private void OnSoundListGameSFXCompleted(AsyncOperationHandle<SoundListSO> handle)
        {
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                _soundListGameSfx = handle.Result;
            }
        }

        private void OnSoundListGameUICompleted(AsyncOperationHandle<SoundListSO> handle)
        {
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                _soundListGameUI = handle.Result;
            }
        }

        private void OnSoundListSystemSFXCompleted(AsyncOperationHandle<SoundListSO> handle)
        {
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                _soundListSystemSfx = handle.Result;
            }
        }

        private void OnSoundListLobbySFXCompleted(AsyncOperationHandle<SoundListSO> handle)
        {
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                _soundListLobbySfx = handle.Result;
            }
        }

        private void OnSoundListLobbyUICompleted(AsyncOperationHandle<SoundListSO> handle)
        {
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                _soundListLobbyUI = handle.Result;
            }
        }

        private void OnSoundListSystemUICompleted(AsyncOperationHandle<SoundListSO> handle)
        {
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                _soundListSystemUI = handle.Result;
            }
        }
        /// <summary>
        /// Filled through InitializeAddressable rather than LoadAddressable.
        /// </summary>
        private void OnSoundListDefualtSystemUICompleted(AsyncOperationHandle<SoundListSO> handle)
        {
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                _defualListSystemUI = handle.Result;
            }
        }
    }
}
