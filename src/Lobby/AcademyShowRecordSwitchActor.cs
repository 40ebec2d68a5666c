/*
 * Drives an on/off toggle for whether the academy record is shown: a local flag is mirrored into
 * two indicator objects and changes only through AcademyInfo.Service. Init sets the starting state
 * and wires the buttons. Sync pulls the server value, and each click sends the inverted value and
 * then applies whatever the reply returns. A shared _isWaiting flag makes clicks do nothing while
 * either request is in flight. Both reply callbacks stop early if the component has been
 * destroyed.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility;

namespace Lobby
{
    public class AcademyShowRecordSwitchActor : MonoBehaviour
    {
        [SerializeField] private Button _btnClick = null;
        [SerializeField] private GameObject _goOn = null;
        [SerializeField] private GameObject _goOff = null;
        [SerializeField] private Button _btnOn = null;
        [SerializeField] private Button _btnOff = null;
        [SerializeField] private Text _txtTitle = null;

        /// <summary>
        /// The displayed value changes only from Init or from a successful reply, never
        /// optimistically on click.
        /// </summary>
        private bool _state = true;
        private bool _isWaiting = false;

        public void Init(bool state)
        {
            _state = state;
            RefreshState();

            _txtTitle.text = AcademyText.PrivacyTitle;
            // Call once per instance, because listeners are added without clearing and a repeat
            // call would make each tap run OnClick twice.
            _btnClick.onClick.AddListener(OnClick);
            if (_btnOn != null)
            {
                // The dedicated On and Off buttons act only when they would change the state; for
                // example, pressing On while already on does nothing.
                _btnOn.onClick.AddListener(() => { if (!_state) OnClick(); });
            }
            if (_btnOff != null)
            {
                _btnOff.onClick.AddListener(() => { if (_state) OnClick(); });
            }
        }

        public void Sync()
        {
            _isWaiting = true;
            AcademyInfo.Service.RefreshShowRecord(reply =>
            {
                // Unity's overloaded == treats a destroyed component as null, so a panel closed
                // before the reply arrives is left untouched.
                if (this == null)
                {
                    return;
                }

                _isWaiting = false;
                // A failed refresh is silent and keeps the current state.
                if (reply == null || !reply.IsSuccess)
                {
                    return;
                }

                _state = reply.ShowRecord;
                RefreshState();
            });
        }

        private void OnClick()
        {
            if (_isWaiting)
            {
                return;
            }

            _isWaiting = true;
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);

            AcademyInfo.Service.SetShowRecord(!_state, reply =>
            {
                // EndWaiting fires before the destroyed check, so the StartWaiting sent by OnClick
                // is balanced even when the panel is gone.
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);

                if (this == null)
                {
                    return;
                }

                _isWaiting = false;
                if (reply == null || !reply.IsSuccess)
                {
                    BaseCreate.Inst.CloneFastTip(() =>
                    {
                        FastTipEvent.Trigger(FastTipEventType.Tip, AcademyText.ToggleFailed);
                    });
                    return;
                }

                // The server's returned value is used rather than the requested !_state, so the
                // display follows what the server accepted.
                _state = reply.ShowRecord;
                RefreshState();
                PlaySwitchSound(_state);
            });
        }

        private void RefreshState()
        {
            _goOn.SetActive(_state);
            _goOff.SetActive(!_state);
        }

        private static void PlaySwitchSound(bool state)
        {
            // The sound plays only after a successful toggle, and it picks its id from the new
            // state.
            SoundEvent.Trigger(SoundEventType.Play, stateType: SoundStateType.Sfx,
                id: state ? "SwithOn" : "SwithOff", loop: false);
        }
    }
}
