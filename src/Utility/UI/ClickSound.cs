/*
 * Plays a named sound effect through SoundEvent each time the Button on the same object fires
 * onClick; if there is no Button at Awake, it plays only when PlaySound is called directly.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Utility.UI
{
    public class ClickSound : MonoBehaviour
    {
        public SceneType SceneType;
        public SoundType SoundType = SoundType.SwithClick;
        public string SoundName = "";

        void Awake()
        {
            if (GetComponent<Button>() != null)
                GetComponent<Button>().onClick.AddListener(PlaySound);
        }

        public void PlaySound()
        {
            // The name derived from SoundType is stored in SoundName on the first play, so later
            // plays skip this step even if SoundType changes.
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
