/*
 * Ties one audio channel, chosen by _audioSoundStateType, to an on/off switch and a volume slider
 * backed by LocalConfig. Initialize wires the buttons, the slider and the SettingDragItem
 * callbacks, then shows the stored flag and volume. Moving the slider updates only the fill and
 * the percent text. A tap or the end of a drag saves the volume, then SyncStateByUserAdjust
 * switches the channel off at 0% and on above it. SetState writes the flag into the LocalConfig
 * data, plays the switch sound, pushes a DynamicAudioVolume event for the lobby channels and saves
 * the config.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Singleton;
using System; // 为了使用 Action
using Cysharp.Threading.Tasks;

namespace Utility
{
    /// <summary>
    /// Audio toggle and volume slider state actor.
    /// 音频开关与音量滑条状态表现。
    /// </summary>
    public class SoundStateActor : MonoBehaviour
    {
        // 关闭音效延迟 / Switch-off SE delay ms.
        private const int SWITCH_OFF_SOUND_DELAY_MS = 200;

        /// <summary>
        /// 开关按钮 / Toggle button.
        /// </summary>
        [FormerlySerializedAs("btn_Click")] [SerializeField]
        private Button _btnClick;

        /// <summary>
        /// 开启状态对象 / Enabled state object.
        /// </summary>
        [FormerlySerializedAs("on")] [SerializeField]
        private GameObject _goOn;

        /// <summary>
        /// 关闭状态对象 / Disabled state object.
        /// </summary>
        [FormerlySerializedAs("off")] [SerializeField]
        private GameObject _goOff;

        /// <summary>
        /// 滑块节点开关按钮（打开）/ Slider-node enable button.
        /// </summary>
        [SerializeField]
        private Button _btnOn;

        /// <summary>
        /// 滑块节点开关按钮（关闭）/ Slider-node disable button.
        /// </summary>
        [SerializeField]
        private Button _btnOff;

        /// <summary>
        /// 音量滑块 / Volume slider.
        /// </summary>
        [FormerlySerializedAs("slider")] [SerializeField]
        private Slider _slider;

        /// <summary>
        /// 滑块填充图 / Slider fill image.
        /// </summary>
        [FormerlySerializedAs("img_slider")] [SerializeField]
        private Image _imgSlider;

        /// <summary>
        /// 音频类型 / Audio sound state type.
        /// </summary>
        [FormerlySerializedAs("audioSoundStateType")] [SerializeField]
        private AudioSoundStateType _audioSoundStateType;

        /// <summary>
        /// 拖拽组件 / Drag handler.
        /// </summary>
        [FormerlySerializedAs("settingDragItem")] [SerializeField]
        private SettingDragItem _settingDragItem;

        /// <summary>
        /// 百分比文本 / Volume percent text.
        /// </summary>
        [FormerlySerializedAs("txt_Value")] [SerializeField]
        private Text _txtValue;

        /// <summary>
        /// 音效开关切换版本号 / Effect switch timing version.
        /// </summary>
        private int _effectSwitchVersion;

        /// <summary>
        /// 初始化开关与音量 / Initialize switch and volume.
        /// </summary>
        public void Initialize()
        {
            // This listener only refreshes the visuals. The volume is saved only on pointer
            // release or drag end.
            _slider.onValueChanged.AddListener(OnValueChanged);
            _btnClick.onClick.AddListener(OnClick);
            if (_btnOn != null)
            {
                // This button toggles only when the channel is off, so tapping it again while on
                // does not switch the channel back off.
                _btnOn.onClick.AddListener(() =>
                {
                    if (!GetState())
                    {
                        OnClick();
                    }
                });
            }
            if (_btnOff != null)
            {
                // This is the mirror of the on button: it toggles only while the channel is on.
                _btnOff.onClick.AddListener(() =>
                {
                    if (GetState())
                    {
                        OnClick();
                    }
                });
            }
            if (_settingDragItem != null)
            {
                // The callbacks are assigned, not added, so any earlier subscriber on the drag
                // item is replaced.
                _settingDragItem.pointEndCallback = DragPointEnd; // 订阅回调
                _settingDragItem.dragEndCallback =
                    DragEnd; // 订阅回调
            }

            // If _audioSoundStateType matches none of the cases, these defaults stay, and the
            // switch shows off with an empty slider.
            bool state = false;
            float vol = 0f;

            switch (_audioSoundStateType)
            {
                case AudioSoundStateType.GameMusic:
                    state = Singleton<LocalConfig>.Inst.GetData().GameMusic;
                    vol = Singleton<LocalConfig>.Inst.GetData().GameMusicVolume;
                    break;

                case AudioSoundStateType.GameEffect:
                    state = Singleton<LocalConfig>.Inst.GetData().GameEffect;
                    vol = Singleton<LocalConfig>.Inst.GetData().GameEffectVolume;
                    break;

                case AudioSoundStateType.LobbyMusic:
                    state = Singleton<LocalConfig>.Inst.GetData().LobbyMusic;
                    vol = Singleton<LocalConfig>.Inst.GetData().LobbyMusicVolume;
                    break;

                case AudioSoundStateType.LobbyEffect:
                    state = Singleton<LocalConfig>.Inst.GetData().LobbyEffect;
                    vol = Singleton<LocalConfig>.Inst.GetData().LobbyEffectVolume;
                    break;
            }

            _goOn.SetActive(state);
            _goOff.SetActive(!state);
            // The Slider setter notifies listeners only when the value actually changes, so the
            // fill and the text are set directly as well. For example, 0.456 shows as 45.
            _slider.value = vol;
            _imgSlider.fillAmount = vol;
            _txtValue.text = $"{Math.Floor(_slider.value * 100)}";
        }

        /// <summary>
        /// Does the same save and state sync as DragEnd, for callers outside this class.
        /// </summary>
        public void PointUp()
        {
            SaveVolumeConfig(_slider.value);
            SyncStateByUserAdjust();
        }

        /// <summary>
        /// Persist the currently edited audio volume.
        /// 保存当前编辑中的音量设置。
        /// </summary>
        private void SaveVolumeConfig(float volume)
        {
            // The game channels only store the volume. The two lobby channels also send a
            // DynamicAudioVolume event so the change is heard at once, and they put the volume in
            // different argument positions, matching the SetState calls for the same channels.
            switch (_audioSoundStateType)
            {
                case AudioSoundStateType.GameMusic:
                    Singleton<LocalConfig>.Inst.SetAudioSettings(
                        gameMusicVolume: volume);
                    break;
                case AudioSoundStateType.GameEffect:
                    Singleton<LocalConfig>.Inst.SetAudioSettings(
                        gameEffectVolume: volume);
                    break;
                case AudioSoundStateType.LobbyMusic:
                    Singleton<LocalConfig>.Inst.SetAudioSettings(
                        lobbyMusicVolume: volume);
                    SoundEvent.Trigger(SoundEventType.DynamicAudioVolume, SceneType.Lobby, SoundStateType.LobbyMusicVolume,
                        null, false, false, 0f, volume);
                    break;
                case AudioSoundStateType.LobbyEffect:
                    Singleton<LocalConfig>.Inst.SetAudioSettings(
                        lobbyEffectVolume: volume);
                    SoundEvent.Trigger(SoundEventType.DynamicAudioVolume, SceneType.Lobby, SoundStateType.LobbyEffectVolume,
                        null, false, false, volume);
                    break;
            }
        }

        /// <summary>
        /// 按下抬起位置换算音量 / Convert pointer-up position to volume.
        /// </summary>
        private void DragPointEnd(Vector2 vector2)
        {
            // The range from -width/2 to width/2 of the fill image is treated as the track, and
            // InverseLerp clamps to 0..1. With a width of 400, x = -200 gives 0, x = 100 gives
            // 0.75 and x = 300 gives 1.
            float width = _imgSlider.GetComponent<RectTransform>().rect.width;
            float percentile = Mathf.InverseLerp(-width / 2, width / 2, vector2.x);
            // Setting the value fires OnValueChanged, which refreshes the fill and the percent
            // text before the save.
            _slider.value = percentile;

            SaveVolumeConfig(_slider.value);
            SyncStateByUserAdjust();
        }

        /// <summary>
        /// Saves whatever value the slider holds when the drag ends.
        /// </summary>
        private void DragEnd()
        {
            SaveVolumeConfig(_slider.value);
            SyncStateByUserAdjust();
        }

        /// <summary>
        /// Update fill and percent text when the slider value changes.
        /// 滑块数值变化时，更新填充与百分比文本。
        /// </summary>
        private void OnValueChanged(float value)
        {
            _imgSlider.fillAmount = value;
            _txtValue.text = $"{Math.Floor(_slider.value * 100)}";
        }

        /// <summary>
        /// Play switch sound, then run the callback (delayed when switching off).
        /// 播放开关提示音，然后执行回调（关闭时延迟执行）。
        /// </summary>
        private async UniTaskVoid OnPlaySwitchEffect(bool state, Action cb = null)
        {
            // The switch sound always plays. This method is called without awaiting, so the caller
            // continues before any delay ends.
            SoundEvent.Trigger(
                SoundEventType.PlayEffect,
                SceneType.Lobby,
                SoundStateType.Lobby,
                state ? "SwithOn" : "SwithOff"
            );

            if (cb != null)
            {
                // When switching off, the callback runs 200 ms after the switch-off sound is
                // triggered. When switching on, it runs at once.
                if (!state)
                {
                    await UniTask.Delay(SWITCH_OFF_SOUND_DELAY_MS);
                }

                cb.Invoke();
            }
        }

        /// <summary>
        /// 切换开关状态 / Toggle state.
        /// </summary>
        private void OnClick()
        {
            // Reads the stored flag, not the visuals, to decide the new state.
            bool nextState = !GetState();

            // 开启时若音量为 0，同步调整音量条到最大
            if (nextState && IsMuted)
            {
                // Turning a channel on while it shows 0% would leave it silent, so the slider
                // jumps to 1 and that volume is saved first. For example, 0.004 floors to 0,
                // counts as muted and becomes 1.
                _slider.value = 1;
                SaveVolumeConfig(_slider.value);
            }

            SetState(nextState, _slider.value);
        }

        private void SyncStateByUserAdjust()
        {
            // The switch follows the slider. Dropping to 0% turns the channel off, and raising it
            // turns the channel on. If nothing changes, the early return avoids replaying the
            // switch sound and saving again.
            bool nextState = !IsMuted;
            if (GetState() == nextState)
            {
                return;
            }

            SetState(nextState, _slider.value);
        }

        /// <summary>
        /// Muted when slider percent is zero.
        /// 当滑块百分比为 0 时视为静音。
        /// </summary>
        private bool IsMuted => Math.Floor(_slider.value * 100) <= 0;

        /// <summary>
        /// 获取当前开启状态 / Get current state.
        /// </summary>
        private bool GetState()
        {
            // Reads LocalConfig on each call, so it sees what SetState wrote. An unmatched type
            // reports off.
            switch (_audioSoundStateType)
            {
                case AudioSoundStateType.GameMusic:
                    return Singleton<LocalConfig>.Inst.GetData().GameMusic;
                case AudioSoundStateType.GameEffect:
                    return Singleton<LocalConfig>.Inst.GetData().GameEffect;
                case AudioSoundStateType.LobbyMusic:
                    return Singleton<LocalConfig>.Inst.GetData().LobbyMusic;
                case AudioSoundStateType.LobbyEffect:
                    return Singleton<LocalConfig>.Inst.GetData().LobbyEffect;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 设置开启状态并同步音频 / Set state and sync audio.
        /// </summary>
        private void SetState(bool state, float volume)
        {
            // Writes the flag into the object returned by GetData(). SaveConfig at the end
            // persists it. The game channels only store the flag and play the sound.
            switch (_audioSoundStateType)
            {
                case AudioSoundStateType.GameMusic:
                    Singleton<LocalConfig>.Inst.GetData().GameMusic = state;
                    OnPlaySwitchEffect(state);
                    break;
                case AudioSoundStateType.GameEffect:
                    Singleton<LocalConfig>.Inst.GetData().GameEffect = state;
                    OnPlaySwitchEffect(state);
                    break;
                case AudioSoundStateType.LobbyMusic:
                    Singleton<LocalConfig>.Inst.GetData().LobbyMusic = state;
                    OnPlaySwitchEffect(state);
                    // Lobby music is updated at once, with the new state and the volume passed in.
                    SoundEvent.Trigger(SoundEventType.DynamicAudioVolume,
                        SceneType.Lobby, SoundStateType.LobbyMusic,
                        null, false, state, 0f, volume);
                    break;
                case AudioSoundStateType.LobbyEffect:
                    Singleton<LocalConfig>.Inst.GetData().LobbyEffect = state;
                    // Each lobby-effect toggle increments the version, and the delayed callback
                    // compares it with the value it captured. For example, off at 0 ms captures v1
                    // and waits 200 ms. On at 50 ms captures v2 and applies at once. At 200 ms, v1
                    // sees 2 and returns, so effects stay on.
                    int version = ++_effectSwitchVersion;
                    OnPlaySwitchEffect(state, () =>
                    {
                        if (version != _effectSwitchVersion)
                        {
                            return;
                        }

                        SoundEvent.Trigger(SoundEventType.DynamicAudioVolume,
                            SceneType.Lobby, SoundStateType.LobbyEffect,
                            null, state, false, volume);
                    });
                    break;
            }

            // The visuals update right away, even when the lobby-effect audio change is still
            // waiting on its delay.
            _goOn.SetActive(state);
            _goOff.SetActive(!state);
            Singleton<LocalConfig>.Inst.SaveConfig();
        }
    }
}
