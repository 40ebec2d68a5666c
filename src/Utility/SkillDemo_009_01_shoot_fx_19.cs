/*
 * Runs a two-step one-shot effect on the default Spine skeleton. Skill plays the "_1" animation,
 * and its completion triggers EndSkillEffect, which plays "_2" and hides the canvas when that
 * finishes. Sound plays only for layer "top", because isAudio is recomputed from layer. A missing
 * animation at either step goes to FailAnimation. DestroyByReleaseID acts only for the matching
 * release.
 */
using Spine;
using System;

#nullable disable
namespace Utility
{

public class SkillDemo_009_01_shoot_fx_19 : SkillDemoSkillBase, SkillDemoSkillInterface
{
  public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
  {
    this.InitializeUI(skillid, target, layer, characterID);
  }

  public void Clear() => this.ClearConfig();

  public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
  {
    this.SetReleaseID(releaseID);
    // With layer "top" and target "x" this is "top_x_1", and the second step plays "top_x_2".
    string animationName = layer + "_" + target + "_1";
    // Overrides the passed flag, so sound depends only on the layer name.
    isAudio = layer == "top";
    if (this.HasAnimation(animationName))
    {
      if (isAudio)
        this.PlaySkillSource(false);
      this.ShowDefault();
      this.ShowCanvas();
      this.ResetDefault();
      // Captures layer and target so the follow-up animation name matches this call's values.
      this.GetSpineDefault().AnimationState.SetAnimation(0, animationName, false).Complete += (Spine.AnimationState.TrackEntryDelegate) (v => this.EndSkillEffect(layer, target));
    }
    else
      this.FailAnimation(animationName);
  }

  private void EndSkillEffect(string layer, string target)
  {
    string animationName = layer + "_" + target + "_2";
    if (this.HasAnimation(animationName))
      this.GetSpineDefault().AnimationState.SetAnimation(0, animationName, false).Complete += (Spine.AnimationState.TrackEntryDelegate) (v => this.HideCanvas());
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
