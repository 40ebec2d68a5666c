/*
 * Plays a one-shot Spine effect named layer_target on track 0 and hides the canvas when it
 * completes; sound plays only for the "bottom" layer. DestroyByReleaseID tears the UI down only
 * for the matching release ID. SetAnimtaionTimeScale passes the scale on to the base class.
 */
namespace Utility
{
    public class SkillDemo_009_01_shoot_fx_11 : SkillDemoSkillBase , SkillDemoSkillInterface
    {
        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            InitializeUI(skillid, target, layer, characterID);
        }

        public void Clear()
        {
            ClearConfig();
        }



        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            SetReleaseID(releaseID);

            // For example, layer "bottom" and target "a" give "bottom_a"; a null part joins as
            // empty text.
            var animationName = layer + "_" + target;

            // The caller's isAudio is overwritten. Only a layer that is exactly "bottom"
            // (case-sensitive) plays sound.
            if (layer == "bottom")
            {
                isAudio = true;
            }
            else
            {
                isAudio = false;
            }

            // The release ID is already stored here. So even when the animation is missing and
            // FailAnimation reports it, DestroyByReleaseID can still match this ID.
            if (HasAnimation(animationName))
            {
                if (isAudio)
                {
                    PlaySkillSource(false);
                }

                ShowDefault();
                ShowCanvas();
                ResetDefault();

                GetSpineDefault().AnimationState.SetAnimation(0, animationName, false).Complete += _ =>
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(animationName);
            }
        }

        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
        {
        }

        public void EndShield()
        {
        }

        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            // Requests for other release IDs are ignored. The callback runs before DestroyUI.
            if (GetReleaseID() == releaseID)
            {
                cb?.Invoke();

                DestroyUI(releaseID);
            }
        }

        public void Reset()
        {
            ResetConfig();
        }

        public void CheckUltimate()
        {
        }

        public void UltimateEnd()
        {
        }

        public void StopEndAnimation()
        {
        }

        public void SetAnimtaionTimeScale(float timeScale)
        {
            SetTimeScale(timeScale);
        }
    }
}
