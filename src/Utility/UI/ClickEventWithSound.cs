/*
 * Adds a click sound to ClickEvent. After the base class runs the callback, a sound effect plays
 * only for clicks that passed the frame and cooldown checks and whose Button or Toggle, if
 * present, is interactable.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Utility.UI
{
    public class ClickEventWithSound : ClickEvent
    {
        public SceneType SceneType;
        public SoundType SoundType = SoundType.SwithClick;
        public string SoundName = "";

        public override void OnPointerClick(PointerEventData pointerEventData)
        {
            base.OnPointerClick(pointerEventData);

            if (!LastClickAccepted)
                return;

            var togle = GetComponent<Toggle>();
            var button = GetComponent<Button>();

            if (button != null && !button.interactable) return;
            if (togle != null && !togle.interactable) return;

            PlaySound();
        }

        void PlaySound()
        {
            // An empty SoundName is filled from SoundType on the first play and then kept, so
            // later changes to SoundType have no effect; any type not listed maps to "SwithClick".
            if (SoundName == "")
            {
                SoundName =
                    SoundType == SoundType.ButtonClick ? "ButtonClick" :
                    SoundType == SoundType.Cancel ? "Cancel" :
                    SoundType == SoundType.PageBack ? "PageBack" :
                    SoundType == SoundType.SwithClick ? "SwithClick" : "SwithClick";
            }

            //播放SoundEvent
            SoundEvent.Trigger(SoundEventType.Play, SceneType, SoundStateType.Effect, SoundName);
        }
    }
}
