/*
 * Shows a single non-looping Spine animation called layer_target, such as "bottom_x" for layer
 * "bottom" and target "x", and hides the canvas when it completes. The isAudio argument is
 * recomputed so that sound plays only for the "bottom" layer. If the animation is absent,
 * FailAnimation is called. Teardown through DestroyByReleaseID requires a matching release ID.
 */
using Spine;
using System;

#nullable disable
namespace Utility
{

public class SkillDemo_012_01_shoot_fx_04 : SkillDemoSkillBase, SkillDemoSkillInterface
{
  public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
  {
    this.InitializeUI(skillid, target, layer, characterID);
  }

  public void Clear() => this.ClearConfig();

  public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
  {
    this.SetReleaseID(releaseID);
    string animationName = layer + "_" + target;
    isAudio = layer == "bottom";
    if (this.HasAnimation(animationName))
    {
      if (isAudio)
        this.PlaySkillSource(false);
      this.ShowDefault();
      this.ShowCanvas();
      this.ResetDefault();
      this.GetSpineDefault().AnimationState.SetAnimation(0, animationName, false).Complete += (Spine.AnimationState.TrackEntryDelegate) (v => this.HideCanvas());
    }
    else
      this.FailAnimation(animationName);
  }

  public void Shield(
    string startAnimation,
    string loopAnimation,
    string endAnimation,
    int duration,
    int releaseID,
    bool isAudio)
  {
  }

  public void EndShield()
  {
  }

  public void DestroyByReleaseID(int releaseID, string breakType, Action cb = null)
  {
    // Mismatched release IDs return early, skipping both the callback and DestroyUI.
    if (this.GetReleaseID() != releaseID)
      return;
    if (cb != null)
      cb();
    this.DestroyUI(releaseID);
  }

  public void Reset() => this.ResetConfig();

  public void CheckUltimate()
  {
  }

  public void UltimateEnd()
  {
  }

  public void StopEndAnimation()
  {
  }

  public void SetAnimtaionTimeScale(float timeScale) => this.SetTimeScale(timeScale);
}
}
