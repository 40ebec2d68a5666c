/*
 * Plays a two-stage Spine skill effect on the default graphic. Skill starts layer_target_1, its
 * Complete handler calls EndSkillEffect for layer_target_2, and the second stage's completion
 * hides the canvas. A missing stage is passed to FailAnimation, which ends the chain. Destruction
 * through DestroyByReleaseID happens only when the release id matches the one Skill last stored.
 */
namespace Utility
{
    
    
    public class SkillDemo_013_01_shoot_fx_01 : SkillDemoSkillBase, SkillDemoSkillInterface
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
            // This is set ahead of the animation check, so the id is updated for
            // DestroyByReleaseID even when the first animation is absent.
            base.SetReleaseID(releaseID);
            // With layer "middle" and target "x", the first stage is "middle_x_1" and the second
            // stage is "middle_x_2".
            string animation = layer + "_" + target + "_1";
            // The passed isAudio never survives: it becomes true for "middle" and false for every
            // other layer.
            if (layer == "middle")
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
                    // The second stage is chosen only after the first completes, using the layer
                    // and target captured here.
                    this.EndSkillEffect(layer, target);
                };
            }
            else
            {
                this.FailAnimation(animation);
            }
        }
        
        private void EndSkillEffect(string layer, string target)
        {
            string animation = layer + "_" + target + "_2";
            if (this.HasAnimation(animation))
            {
                this.GetSpineDefault().AnimationState.SetAnimation(0, animation, false).Complete += delegate (Spine.TrackEntry v)
                {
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
                if (cb != null)
                {
                    // The callback is invoked before DestroyUI; a stale id skips both.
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
