/*
 * Plays a two-step demo effect for one layer/target slot on track 0 of the default skeleton:
 * "{layer}_{target}_1", then "{layer}_{target}_2", and hides the canvas when the second finishes.
 * The interface methods pass initialization, clearing, reset and time scale to the
 * SkillDemoSkillBase helpers.
 */
using DG.Tweening;
using Spine;
using AnimationState = Spine.AnimationState;
using Spine.Unity;
using System;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
/// <summary>
/// 데모 동작 001_01_shoot_fx_01 의 단일 트랙 컴포넌트.
/// {layer}_{target}_1 재생이 끝나면 {layer}_{target}_2를 재생하고,
/// 그것도 끝나면 캔버스를 숨긴다.
/// </summary>
public class SkillDemo_001_01_shoot_fx_01 : SkillDemoSkillBase, SkillDemoSkillInterface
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
        // The release ID is stored first so DestroyByReleaseID can match it later, even when the
        // animation is missing.
        SetReleaseID(releaseID);
        string animationName = layer + "_" + target + "_1";
        if (HasAnimation(animationName))
        {
            if (isAudio)
            {
                PlaySkillSource(false);
            }
            ShowDefault();
            ShowCanvas();
            ResetDefault();

            // A non-looping clip on track 0; its Complete event chains to the second step.
            TrackEntry trackEntry = GetSpineDefault().AnimationState.SetAnimation(0, animationName, false);
            trackEntry.Complete += (v) =>
            {
                EndSkillEffect(layer, target);
            };
            return;
        }

        // A clip absent from the skeleton is reported through FailAnimation.
        FailAnimation(animationName);
    }

    private void EndSkillEffect(string layer, string target)
    {
        string animationName = layer + "_" + target + "_2";
        if (HasAnimation(animationName))
        {
            TrackEntry trackEntry = GetSpineDefault().AnimationState.SetAnimation(0, animationName, false);
            trackEntry.Complete += (v) =>
            {
                // The canvas is hidden only after the second clip completes.
                HideCanvas();
            };
            return;
        }

        FailAnimation(animationName);
    }

    public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio)
    {
    }

    public void EndShield()
    {
    }

    public void DestroyByReleaseID(int releaseID, string breakType, Action cb = null)
    {
        // Only a matching release ID triggers the callback, which runs before DestroyUI.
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
