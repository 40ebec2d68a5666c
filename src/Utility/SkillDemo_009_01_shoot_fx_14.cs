/*
 * Plays a three-phase shield effect on the default Spine skeleton. First a one-shot start
 * animation plays, then a looping body begins when the start completes, then a finish animation
 * plays after a timed delay. Shield starts a coroutine that counts unpaused frame time up to the
 * duration and then calls EndShield; the finish animation's completion hides the canvas through
 * OnDestroyEvent. OnEventTrigger sets the shared isPaused flag that freezes this countdown.
 * DestroyByReleaseID and Reset stop the countdown first, so a stopped shield cannot later play its
 * finish animation.
 */
using Spine;
using System;
using System.Collections;
using UnityEngine;

#nullable disable
namespace Utility
{

public class SkillDemo_009_01_shoot_fx_14 : SkillDemoSkillBase, SkillDemoSkillInterface
{
  public AudioClip shieldStartClip;
  public AudioClip shieldLoopClip;
  public AudioClip shieldEndClip;
  private string _animationName;
  private string endShieldAnimation;
  private Coroutine shieldCoroutine;
  /// <summary>
  /// Written only by OnEventTrigger and read each frame by DelayedMethod; while true the countdown
  /// holds, so the shield outlasts its duration by the paused time.
  /// </summary>
  private bool isPaused;

  public void OnEventTrigger(TimeScaleEvent events)
  {
    switch (events.Type)
    {
      case TimeScaleEventType.UpdateTimeScale:
        this.isPaused = false;
        break;
      case TimeScaleEventType.StopTimeScale:
        this.isPaused = true;
        break;
    }
  }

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
    // The finish name comes from the base Layer and Target rather than from the arguments; for
    // example, Layer "top" and Target "x" give "top_x_finish".
    this.endShieldAnimation = this.Layer + "_" + this.Target + "_finish";
    if (this.HasAnimation(startAnimation))
    {
      if (isAudio)
        this.PlaySkillSource(this.shieldStartClip);
      this._animationName = startAnimation;
      this.ShowDefault();
      this.ShowCanvas();
      this.ResetDefault();
      // Complete fires once the start animation ends. The loop animation then replaces it on track
      // 0 with looping on, and when audio is on the loop clip plays looped.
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
      // Stops a countdown left by an earlier Shield call so only the newest duration ends the
      // shield. Duration is in milliseconds, so 2500 becomes 2.5 seconds.
      if (this.shieldCoroutine != null) this.StopCoroutine(this.shieldCoroutine);
      this.shieldCoroutine = this.StartCoroutine(this.DelayedMethod((float) duration / 1000f));
    }
    else
      this.FailAnimation(startAnimation);
  }

  public void EndShield()
  {
    if (this.HasAnimation(this.endShieldAnimation))
    {
      this.PlaySkillSource(this.shieldEndClip);
      this.ResetDefault();
      this.GetSpineDefault().AnimationState.SetAnimation(0, this.endShieldAnimation, false).Complete += (Spine.AnimationState.TrackEntryDelegate) (v => this.OnDestroyEvent());
    }
    else
      this.FailAnimation(this.endShieldAnimation);
  }

  private IEnumerator DelayedMethod(float delay)
  {
    float elapsedTime = 0.0f;
    // Checks once per frame, and elapsed time grows only while not paused. A 2.5 second delay at
    // 60 frames per second takes about 150 unpaused frames.
    while (elapsedTime < delay)
    {
      if (!this.isPaused)
        elapsedTime += Time.deltaTime;
      yield return null;
    }
    this.EndShield();
  }

  public void DestroyByReleaseID(int releaseID, string breakType, Action cb = null)
  {
    if (this.GetReleaseID() != releaseID)
      return;
    if (cb != null)
      cb();
    // Clears both an Invoke-scheduled EndShield and the coroutine. OnDestroyEvent then hides the
    // canvas at once, without playing the finish animation.
    if (this.IsInvoking("EndShield"))
      this.CancelInvoke("EndShield");
    if (this.shieldCoroutine != null)
    {
      this.StopCoroutine(this.shieldCoroutine);
      this.shieldCoroutine = null;
    }
    this.OnDestroyEvent();
  }

  private void OnDestroyEvent() => this.HideCanvas();

  public void Reset()
  {
    if (this.IsInvoking("EndShield"))
      this.CancelInvoke("EndShield");
    if (this.shieldCoroutine != null)
    {
      this.StopCoroutine(this.shieldCoroutine);
      this.shieldCoroutine = null;
    }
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
