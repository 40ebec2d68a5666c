using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Switch action for lifecycle notifications.
    /// 生命周期通知开关表现。
    /// </summary>
    public class NotificationSwitchActor : MonoBehaviour
    {
        /// <summary>
        /// 切换按钮 / Toggle button.
        /// </summary>
        [FormerlySerializedAs("btn_Click")]
        [SerializeField]
        private Button _btnClick;

        /// <summary>
        /// 开启状态对象 / Enabled state object.
        /// </summary>
        [FormerlySerializedAs("on")]
        [SerializeField]
        private GameObject _goOn;

        /// <summary>
        /// 关闭状态对象 / Disabled state object.
        /// </summary>
        [FormerlySerializedAs("off")]
        [SerializeField]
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
        /// 当前开关状态 / Current switch state.
        /// </summary>
        private bool _state = true;

        /// <summary>
        /// 初始化开关 / Initialize switch state.
        /// </summary>
        public void Init(bool state)
        {
            // The caller's state replaces the field's default of true. Both state objects are set
            // so that exactly one is active.
            _state = state;
            _goOn.SetActive(state);
            _goOff.SetActive(!state);
            // Adds listeners on every call, so Init must run only once per instance.
            _btnClick.onClick.AddListener(OnClick);
            if (_btnOn != null)
            {
                // _btnOn and _btnOff are optional. Each one toggles only when it would change the
                // state, so pressing "on" while already on plays no sound and saves nothing.
                _btnOn.onClick.AddListener(() =>
                {
                    if (!_state)
                    {
                        OnClick();
                    }
                });
            }
            if (_btnOff != null)
            {
                _btnOff.onClick.AddListener(() =>
                {
                    if (_state)
                    {
                        OnClick();
                    }
                });
            }
        }


        /// <summary>
        /// 点击切换状态 / Toggle state on click.
        /// </summary>
        private void OnClick()
        {
            _state = !_state;
            _goOn.SetActive(_state);
            _goOff.SetActive(!_state);
            PlaySwitchSound(_state);
            // Every toggle persists the new state and then applies the notification subscription
            // to match it.
            Singleton.Singleton<LocalConfig>.Inst.SetGameplaySettings(null, _state);
            FireBaseNotification.ApplySubscription(_state);
        }

        /// <summary>
        /// Play switch on/off sound.
        /// 播放开/关切换音效。
        /// </summary>
        private void PlaySwitchSound(bool state)
        {
            SoundEvent.Trigger(
                SoundEventType.PlayEffect,
                SceneType.Lobby,
                SoundStateType.Lobby,
                state ? "SwithOn" : "SwithOff"
            );
        }
    }
}
