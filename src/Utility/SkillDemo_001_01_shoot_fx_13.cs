using Spine;


namespace Utility
{
    // 技能13
    public class SkillDemo_001_01_shoot_fx_13 : SkillDemoSkillBase, SkillDemoSkillInterface
    {
        #region 通用方法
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
            // Two-stage effect: "_1" plays first, and "_2" is started from its Complete handler on
            // the same default skeleton.
            SetReleaseID(releaseID);

            var skillAnimation1 = layer + "_" + target + "_1";
            if (HasAnimation(skillAnimation1))
            {
                if (isAudio) PlaySkillSource(false); 
                ShowDefault();
                ShowCanvas();
                ResetDefault();

                GetSpineDefault().AnimationState.SetAnimation(0, skillAnimation1, false).Complete += delegate (TrackEntry v)
                {
                    EndSkillEffect(layer, target);
                };
            }
            else
            {
                FailAnimation(skillAnimation1);
            }
        }

        /// <summary>
        /// The canvas is hidden only after "_2" completes. If "_2" is missing, FailAnimation
        /// handles it and this method does not hide the canvas.
        /// </summary>
        private void EndSkillEffect(string layer, string target)
        {
            var skillAnimation2 = layer + "_" + target + "_2";
            if (HasAnimation(skillAnimation2))
            {
                GetSpineDefault().AnimationState.SetAnimation(0, skillAnimation2, false).Complete += delegate (TrackEntry v)
                {
                    HideCanvas();
                };
            }
            else
            {
                FailAnimation(skillAnimation2);
            }
        }
        #endregion

        #region 技能要提供的方法
        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio) { }
        public void EndShield() { }
        public void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null)
        {
            // Requests for any other release id are ignored, so an older cancel cannot close a
            // newer effect.
            if (GetReleaseID() != releaseID) return;
            cb?.Invoke();
            DestroyUI(releaseID);
        }
        public void Reset()
        {
            ResetConfig();

        }
        public void CheckUltimate() { }
        public void UltimateEnd() { }
        public void StopEndAnimation() { }
        public void SetAnimtaionTimeScale(float timeScale) { SetTimeScale(timeScale); }
        #endregion
    }
}
