/*
 * Plays a timed shield on the default Spine skeleton. A one-shot start animation plays first, a
 * looping body follows once the start completes, and the caller's end animation plays after
 * duration milliseconds. The delay is a Unity Invoke of EndShield, so it runs on scaled game time.
 * It is cancelled by name in Shield, DestroyByReleaseID and Reset. EndShield plays the stored end
 * animation, and its completion hides the canvas.
 */
using Spine;
using System;
using UnityEngine;

#nullable disable
namespace Utility
{

public class SkillDemo_012_01_shoot_fx_02 : SkillDemoSkillBase, SkillDemoSkillInterface
{
  public AudioClip shieldStartClip;
  public AudioClip shieldLoopClip;
  public AudioClip shieldEndClip;
  private string _animationName;
  private string endShieldAnimation;

  public void Initialize(int skillid = 0, string target = null, string layer = null, int characterID = 0)
  {
    this.InitializeUI(skillid, target, layer, characterID);
  }

  public void Clear() => this.ClearConfig();

  public void Skill(int skillID, int releaseID, bool isAudio, string layer, string target)
  {
  }

  public void Shield(
    string startAnimation,
    string loopAnimation,
    string endAnimation,
    int duration,
    int releaseID,
    bool isAudio)
  {
    this.SetReleaseID(releaseID);
    if (this.HasAnimation(startAnimation))
    {
      if (isAudio)
        this.PlaySkillSource(this.shieldStartClip);
      this._animationName = startAnimation;
      // The end name is stored only when the start animation exists, so EndShield uses the name
      // from the last Shield call that got past this check.
      this.endShieldAnimation = endAnimation;
      this.ShowDefault();
      this.ShowCanvas();
      this.ResetDefault();
      // When the start animation completes, the loop animation replaces it on track 0 with looping
      // on, and when audio is on its clip plays looped.
      this.GetSpineDefault().AnimationState.SetAnimation(0, startAnimation, false).Complete += (Spine.AnimationState.TrackEntryDelegate) (v =>
      {
        if (this.HasAnimation(loopAnimation))
        {
          if (isAudio)
            this.PlaySkillSource(this.shieldLoopClip, true);
          this._animationName = loopAnimation;
          this.GetSpineDefault().AnimationState.SetAnimation(0, loopAnimation, true);
        }
        else
          this.FailAnimation(loopAnimation);
      });
      // Drops any EndShield still pending from an earlier call before scheduling this one; for
      // example, a duration of 3000 becomes a 3 second delay.
      this.CancelInvoke(nameof (EndShield));
      this.Invoke(nameof (EndShield), (float) duration / 1000f);
    }
    else
      this.FailAnimation(startAnimation);
  }

  public void EndShield()
  {
    if (this.HasAnimation(this.endShieldAnimation))
    {
      // EndShield takes no audio flag, so the end clip plays whenever the end animation exists.
      this.PlaySkillSource(this.shieldEndClip);
      this.ResetDefault();
      this.GetSpineDefault().AnimationState.SetAnimation(0, this.endShieldAnimation, false).Complete += (Spine.AnimationState.TrackEntryDelegate) (v => this.HideCanvas());
    }
    else
      this.FailAnimation(this.endShieldAnimation);
  }

  public void DestroyByReleaseID(int releaseID, string breakType, Action cb = null)
  {
    if (this.GetReleaseID() != releaseID)
      return;
    if (cb != null)
      cb();
    // Cancels the pending EndShield so a torn-down shield does not later play its end animation.
    if (this.IsInvoking("EndShield"))
      this.CancelInvoke("EndShield");
    this.DestroyUI(releaseID);
  }

  public void Reset()
  {
    // Cancels the scheduled end before ResetConfig so no EndShield fires after the reset.
    if (this.IsInvoking("EndShield"))
      this.CancelInvoke("EndShield");
    this.ResetConfig();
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
  }
}
}
