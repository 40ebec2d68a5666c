/*
 * Plays a single Spine animation named layer_target on the default graphic and hides the canvas
 * when it completes. A missing animation goes to FailAnimation instead. The shield and ultimate
 * hooks do nothing, and DestroyByReleaseID acts only for the id stored by the latest Skill call.
 */
namespace Utility
{
    
    
    public class SkillDemo_013_01_shoot_fx_02 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
        {
            base.InitializeUI(skillid, target, layer, characterID);
        }
        
        public void Clear()
        {
            base.ClearConfig();
        }
        
        public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
        {
            base.SetReleaseID(releaseID);
            // There is no stage suffix: layer "top" with target "x" plays exactly "top_x".
            string animation = layer + "_" + target;
            // The isAudio argument is replaced, so only the "top" layer plays the skill sound.
            if (layer == "top")
            {
                isAudio = true;
            }
            else
            {
                isAudio = false;
            }
            if (this.HasAnimation(animation))
            {
                if (isAudio)
                {
                    base.PlaySkillSource(false);
                }
                base.ShowDefault();
                base.ShowCanvas();
                base.ResetDefault();
                this.GetSpineDefault().AnimationState.SetAnimation(0, animation, false).Complete += delegate (Spine.TrackEntry v)
                {
                    // The canvas is hidden on Complete of the one non-looping animation, so it
                    // stays visible for the animation's full length.
                    this.HideCanvas();
                };
            }
            else
            {
                this.FailAnimation(animation);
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
            if (base.GetReleaseID() == releaseID)
            {
                // The callback runs before DestroyUI; a stale release id makes the whole call a
                // no-op.
                if (cb != null)
                {
                    cb();
                }
                this.DestroyUI(releaseID);
            }
        }
        
        public void Reset()
        {
            base.ResetConfig();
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
            base.SetTimeScale(timeScale);
        }
    }
}
