/*
 * Button for the popup's add and remove controls that tells a short tap from a long press. A press
 * plays a sound and, if a hold callback is set, schedules a check 1.5 seconds later; if the check
 * fires before release, _isHold is set and the hold callback runs. A release on the button then
 * fires the click callback for a short press or the hold-up callback for a long one.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Utility {
    public class PluralMessageBoxHoldActorButton : Button {
        private const float HoldThresholdSeconds = 1.5f;
        private const string PointerDownSoundName = "click_amount";

        public bool _isHold;
        public bool _isExit;
        public System.Action _isHoldCallBack;
        public System.Action _isHoldUpCallBack;
        public System.Action _clickCallBack;
        public UI.SoundType SoundType = UI.SoundType.SwithClick;
        public string SoundName = "";
        public SceneType SceneType;

        /// <summary>
        /// _isHold is cleared on every press, so state from an earlier long press never carries
        /// over.
        /// </summary>
        public override void OnPointerDown(PointerEventData eventData) {
            _isHold = false;
            if (!IsInteractable()) {
                return;
            }

            // Each press overwrites the scene and sound name, so any inspector values are replaced
            // before PlaySound.
            SceneType = SceneType.PopupMessageBox;
            SoundName = PointerDownSoundName;
            PlaySound();

            if (_isHoldCallBack != null) {
                // The check is scheduled only when a hold callback is set; a release before the
                // threshold cancels it.
                Invoke("OnPointerDownHoldCheck", HoldThresholdSeconds);
            }
        }

        public override void OnPointerUp(PointerEventData eventData) {
            // A release off the button or while it is disabled never counts as a click, but it
            // still ends a hold that had started.
            if (!IsInteractable() || !IsPointerOnButton(eventData)) {
                CancelHoldCheck();
                if (_isHold && _isHoldUpCallBack != null) {
                    _isHoldUpCallBack();
                }

                _isHold = false;
                return;
            }

            OnClickCallBack();
        }

        private bool IsPointerOnButton(PointerEventData eventData) {
            var hitObject = eventData.pointerCurrentRaycast.gameObject;
            // The raycast target may be a child graphic such as the label, so any descendant of
            // the button counts as on it.
            return hitObject != null && hitObject.transform.IsChildOf(transform);
        }

        private void CancelHoldCheck() {
            if (IsInvoking(nameof(OnPointerDownHoldCheck))) {
                CancelInvoke(nameof(OnPointerDownHoldCheck));
            }
        }

        private void OnPointerDownHoldCheck() {
            _isHold = true;
            _isHoldCallBack();
        }

        private void OnClickCallBack() {
            // After a long press the click callback is skipped and only the hold-up callback runs.
            if (!_isHold) {
                CancelHoldCheck();
                if (_clickCallBack != null) {
                    _clickCallBack();
                }
            } else if (_isHoldUpCallBack != null) {
                _isHoldUpCallBack();
            }
        }

        private void PlaySound() {
            // The SoundType mapping is used only when no sound name is set.
            if (string.IsNullOrEmpty(SoundName)) {
                SoundName = SoundType switch {
                    UI.SoundType.ButtonClick => "ButtonClick",
                    UI.SoundType.Cancel => "Cancel",
                    UI.SoundType.PageBack => "PageBack",
                    UI.SoundType.SwithClick => "SwithClick",
                    _ => "SwithClick"
                };
            }

            SoundEvent.Trigger(
                SoundEventType.BGM,
                SceneType,
                SoundStateType.SE,
                SoundName
            );
        }
    }
}
