/*
 * Toggles the vibration setting from buttons. Init applies the given state to the on/off objects
 * and wires the toggle button, plus optional on and off buttons that toggle only when the state
 * differs. Each toggle flips _state, swaps the visible object, plays a switch sound, and inverts
 * and saves the Vibration flag in LocalConfig.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using Object = UnityEngine.Object;

namespace Utility
{
    public class VibrationSwitchActor : MonoBehaviour
    {
        [FormerlySerializedAs("btn_Click")]
        [SerializeField] 
        Button _btnClick;
        [FormerlySerializedAs("on")]
        [SerializeField] 
        GameObject _goOn;
        [FormerlySerializedAs("off")]
        [SerializeField] 
        GameObject _goOff;

        [SerializeField] 
        Button _btnOn;
        [SerializeField] 
        Button _btnOff;

        /// <summary>
        /// Mirrors the on/off display. Init overwrites it, and OnClick flips it together with the
        /// saved flag.
        /// </summary>
        bool _state = true;
        
        public void Init(bool state)
        {
            this._state = state;
            _goOn.SetActive(state);
            _goOff.SetActive(!state);
            _btnClick.onClick.AddListener(OnClick);

            if (_btnOn != null)
            {
                _btnOn.onClick.AddListener(() =>
                {
                    // The on button acts only while the state is off, so pressing it twice toggles
                    // only once.
                    if (!_state)
                        OnClick();
                });
            }

            if (_btnOff != null)
            {
                _btnOff.onClick.AddListener(() =>
                {
                    if (_state)
                        OnClick();
                });
            }
        }
        
        //開關
        void OnClick()
        {
            _state = !_state;
            _goOn.SetActive(_state);
            _goOff.SetActive(!_state);
            
            // 播放音效
            PlaySwitchSound(_state);
            
            // The saved Vibration flag is inverted from its own current value, not copied from
            // _state.
            Utility.Singleton.Singleton<LocalConfig>.Inst.GetData().Vibration = !Utility.Singleton.Singleton<LocalConfig>.Inst.GetData().Vibration;
            Utility.Singleton.Singleton<LocalConfig>.Inst.SaveConfig();
        }

        /// <summary>
        /// 播放開關音效
        /// </summary>
        /// <param name="isOn">ON 或 OFF</param>
        private void PlaySwitchSound(bool isOn)
        {
            SoundEvent.Trigger(
                SoundEventType.SwitchButton,
                SceneType.All,
                SoundStateType.ButtonClick,
                isOn ? "SwithOn" : "SwithOff",
                false,
                false,
                0f,
                0f,
                false
            );
        }
    }
}
