/*
 * Freezes or resumes game time through Time.timeScale; SetTimeScale always unpauses audio, even
 * when passed 0.
 */
using UnityEngine;

namespace Utility
{
    public class TimeScaleMGR : global::BaseUIController
    {
        protected override void InitializeUI()
        {
            base.InitializeUI();
        }

        public void Pause()
        {
            Time.timeScale = 0f;
            AudioListener.pause = true;
        }
        
        public void SetTimeScale(float timeScale = 1f)
        {
            Time.timeScale = timeScale;
            AudioListener.pause = false;
        }
    }
}
