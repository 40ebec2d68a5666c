/*
 * Drives the on/off toggle for the battle tip setting. Init sets the starting state, shows the
 * matching one of the two GameObjects and wires the buttons. Each flip swaps which object is
 * visible, plays a switch sound and saves the new value through LocalConfig. The optional on and
 * off buttons forward to the same flip only when it would change the state, so pressing the side
 * that is already active does nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using Utility.Singleton;

namespace Utility
{
    public class BattleTipSwitchActor : MonoBehaviour
    {
        [SerializeField, FormerlySerializedAs("btn_Click")]
        private Button _btnClick;

        [SerializeField, FormerlySerializedAs("on")]
        private GameObject _goOn;

        [SerializeField, FormerlySerializedAs("off")]
        private GameObject _goOff;

        /// <summary>
        /// 開啟按鈕：關閉狀態時點擊會切換為開啟。
        /// </summary>
        [SerializeField] private Button _btnOn;

        /// <summary>
        /// 關閉按鈕：開啟狀態時點擊會切換為關閉。
        /// </summary>
        [SerializeField] private Button _btnOff;

        /// <summary>
        /// Defaults to on, but Init overwrites it; OnClick reads and inverts it.
        /// </summary>
        private bool _state = true;

        public void Init( bool state )
        {
            _state = state;
            _goOn.SetActive( state );
            _goOff.SetActive( !state );
            // Listeners are added rather than replaced, so calling Init twice makes one click flip
            // twice and leave the state unchanged.
            _btnClick.onClick.AddListener( OnClick );
            if( _btnOn != null ) {
                _btnOn.onClick.AddListener( () => {
                    // 已關閉時點開啟按鈕：轉呼 OnClick 開啟。
                    if( !_state ) {
                        OnClick();
                    }
                } );
            }
            if( _btnOff != null ) {
                _btnOff.onClick.AddListener( () => {
                    // 已開啟時點關閉按鈕：轉呼 OnClick 關閉。
                    if( _state ) {
                        OnClick();
                    }
                } );
            }
        }

        private void OnClick()
        {
            _state = !_state;
            _goOn.SetActive( _state );
            _goOff.SetActive( !_state );
            PlaySwitchSound( _state );
            // The new value is saved only after the visuals are swapped.
            Singleton<LocalConfig>.Inst.SetGameplaySettings( battleTip: _state );
        }

        /// <summary>
        /// 依開關狀態播放切換音效。
        /// </summary>
        private void PlaySwitchSound( bool state )
        {
            SoundEvent.Trigger(
                SoundEventType.PlaySingle,
                SceneType.Lobby,
                SoundStateType.Common,
                state ? "SwithOn" : "SwithOff",
                false,
                false,
                0f,
                0f,
                false,
                null,
                false,
                null,
                false );
        }
    }
}
