/*
 * Specialises the default character controller. Idle and Hit pick the side from "1p" in the
 * animation name. When that side's character ID is 100007, they route to handlers that read the
 * side's current status string from CharacterUserStatus or CharacterEnemyStatus, and other
 * characters use the base behaviour. PlayWin, PlayTie and PlayLose set isFinish, which makes the
 * base Idle, Hit, ShieldHit and Status return early. They also hide the default and casting
 * graphics and show spine_WinLose, where a one-shot end animation chains into its looping form.
 * PlayWin first tries a victory pose chosen through GameData and SeasonCosmeticPlaceholder.
 */
using UnityEngine;
using Spine.Unity;
using DG.Tweening;
using SuperScrollView;
using System;
using Spine;
using Utility.Singleton;
using Utility.Other;

namespace Utility
{
    public class CustomizationDefault : CustomizationDefaultConfig , CustomizationDefaultInterface
    {
        public override void Idle(string animation,string endAnimation)
        {   
            // Once a result animation has started, idle requests are dropped so they cannot
            // replace it.
            if (isFinish) {
                return;
            }
            string player = "";
            if (animation.Contains("1p")){
                player = "1p";
            }
            else {
                player = "2p";
            }

            if(player == "1p"){
                // 1p checks the user's character and 2p the enemy's, and Hit uses the same split.
                if(Singleton<GameData>.Inst.UserPlayerData.CharacterID == 100007){
                    PlayIdle_007(player);
                }else{
                    base.Idle(animation,endAnimation);
                }
            }else{
                if(Singleton<GameData>.Inst.EnemyPlayerData.CharacterID == 100007){
                    PlayIdle_007(player);
                }else{
                    base.Idle(animation,endAnimation);
                }
            }
        }
        
        public override void Hit(string animation)
        {
            string player = "";
            if (animation.Contains("1p")){
                player = "1p";
            }
            else {
                player = "2p";
            }
            if(player == "1p"){
                // For this character PlayHit_007 may swallow the hit, and base.Hit still applies
                // its own isFinish check.
                if(Singleton<GameData>.Inst.UserPlayerData.CharacterID == 100007){
                    PlayHit_007(player,animation);  
                }else{
                    base.Hit(animation);
                }
            }else{
                if(Singleton<GameData>.Inst.EnemyPlayerData.CharacterID == 100007){
                    PlayHit_007(player,animation);  
                }else{
                    base.Hit(animation);
                }
            }
        }

        public override void PlayWin(string target)
        {
            isFinish = true;
            spine_Casting.gameObject.SetActive(false);
            spine_Default.gameObject.SetActive(false);
            spine_WinLose.gameObject.SetActive(true);
            spine_LoseEffect.gameObject.SetActive(false);

            // A graphic without a built skeleton is shown but plays nothing new.
            if (spine_WinLose.Skeleton != null)
            {   
                // A victory pose takes priority over the plain target+"_win" animation, and the
                // fallback runs only when TryPlayVictoryPose returns false.
                if(TryPlayVictoryPose(target))
                {
                    return;
                }

                // If neither animation exists, spine_WinLose is shown without a new animation.
                if(HasAnimationWinLos(target+"_win"))
                {   
                    spine_WinLose.Initialize(true);
                    // Initialize(true) before each SetAnimation rebuilds the skeleton, so both the
                    // one-shot and the loop start from the setup pose rather than from the
                    // previous animation's frame.
                    spine_WinLose.AnimationState.SetAnimation(0, target + "_win", false).Complete += delegate (Spine.TrackEntry obj)
                    {
                        spine_WinLose.Initialize(true);
                        spine_WinLose.AnimationState.SetAnimation(0, target + "_win_loop", true);
                    };
                }
            }
        }

        public override void PlayTie(string target)
        {
            isFinish = true;
            spine_Casting.gameObject.SetActive(false);
            spine_Default.gameObject.SetActive(false);
            spine_WinLose.gameObject.SetActive(true);
            if (spine_WinLose.Skeleton != null && HasAnimationWinLos(target+"_tie"))
            {

                // Unlike PlayWin, a tie also plays the lose effect.
                LoseEffect(target);
                spine_WinLose.Initialize(true);
                spine_WinLose.AnimationState.SetAnimation(0, target + "_tie", false).Complete += delegate (Spine.TrackEntry obj)
                {
                    spine_WinLose.Initialize(true);
                    spine_WinLose.AnimationState.SetAnimation(0, target + "_tie_loop", true);
                };
            }
        }

        public override void PlayLose(string target)
        {   
            isFinish = true;
            spine_Casting.gameObject.SetActive(false);
            spine_Default.gameObject.SetActive(false);
            spine_WinLose.gameObject.SetActive(true);

            if (spine_WinLose.Skeleton != null && HasAnimationWinLos(target+"_lose"))
            {   
                LoseEffect(target);
                spine_WinLose.Initialize(true);
                spine_WinLose.AnimationState.SetAnimation(0, target + "_lose", false).Complete += delegate (Spine.TrackEntry obj)
                {
                    spine_WinLose.Initialize(true);
                    spine_WinLose.AnimationState.SetAnimation(0, target + "_lose_loop", true);
                };
            }
        }

        private void LoseEffect(string target)
        {   
            // Any target other than "1p" uses the second position.
            if(target == "1p")
            {
                rect_LoseEffect.localPosition = new Vector2(-312f,-861f);
            }else{
                rect_LoseEffect.localPosition = new Vector2(245f,615f);
            }

            spine_LoseEffect.gameObject.SetActive(true);
            // Clear followed by Initialize(true) restarts the effect from the beginning, even if a
            // previous one was still playing.
            spine_LoseEffect.Clear();
            spine_LoseEffect.Initialize(true);
            spine_LoseEffect.AnimationState.SetAnimation(0, "end_game_lose", false).Complete += delegate (Spine.TrackEntry obj)
            {
                spine_LoseEffect.gameObject.SetActive(false);
            };
        }

        public bool HasAnimation(string animationName)
        {
            // Looks only at spine_Default and dereferences its Skeleton directly, so a skeleton
            // must already have been built.
            return spine_Default.Skeleton.Data.FindAnimation(animationName) != null;
        }

        //角色專武方法 ----------------------------
        public void FailAnimation(string animationName)
        {
        }

        private void PlayIdle_007(string target)
        {   
            // wait01 is the default loop, and the status checks below may change it. For example,
            // for 1p a status containing only "007動作結束" keeps "1p_wait01" and sets finishAnimation
            // to "1p_wait03_finish".
            string playAnimation = target+"_wait01";
            string finishAnimation = "";
            string currentStatus = "";

            if(target == "1p"){
                currentStatus = Singleton<CharacterUserStatus>.Inst.GetCurrentStates();
            }else{
                currentStatus = Singleton<CharacterEnemyStatus>.Inst.GetCurrentStates();
            }

            // The checks form an else-if chain in this order, so the first marker found wins. A
            // status holding both "007協奏動作" and "007動作結束" loops "1p_wait03" with no finish
            // animation.
            if(currentStatus.Contains("007協奏動作")){   
                playAnimation = target+"_wait03";

            }else if(currentStatus.Contains("007防禦動作")){
                playAnimation = target+"_wait02";

            }else if(currentStatus.Contains("007攻擊動作")){
                playAnimation = target+"_wait02";

            }else if(currentStatus.Contains("007動作結束")){   
                finishAnimation = target+"_wait03_finish";
            }

            // The finish step runs only when that animation exists; if it is missing, control
            // falls to the plain loop branch below.
            if(finishAnimation != "" && HasAnimation(finishAnimation)){
                if (HasAnimation(playAnimation))
                {
                    spine_Default.gameObject.SetActive(true);
                    ResetDefaultPose();
                    // The Action_07_Finish state is removed only after the finish animation
                    // completes, and then the looping idle takes over on the same track.
                    spine_Default.AnimationState.SetAnimation(0, finishAnimation, false).Complete += delegate (Spine.TrackEntry obj)
                    {
                        if(target == "1p"){
                            Singleton<CharacterUserStatus>.Inst.RemoveState(CharacterState.Action_07_Finish);
                        }
                        if(target == "2p"){
                            Singleton<CharacterEnemyStatus>.Inst.RemoveState(CharacterState.Action_07_Finish);
                        }
                        spine_Default.AnimationState.SetAnimation(0, playAnimation, true);
                    };
                }
                else
                {
                    FailAnimation(playAnimation);
                }
            }else{
                if (HasAnimation(playAnimation))
                {   
                    // Without a finish step the state is cleared at once, so it does not linger
                    // into later idles.
                    if(target == "1p"){
                        Singleton<CharacterUserStatus>.Inst.RemoveState(CharacterState.Action_07_Finish);
                    }
                    if(target == "2p"){
                        Singleton<CharacterEnemyStatus>.Inst.RemoveState(CharacterState.Action_07_Finish);
                    }
                    spine_Default.gameObject.SetActive(true);
                    ResetDefaultPose();
                    spine_Default.AnimationState.SetAnimation(0, playAnimation, true);
                }
                else
                {
                    FailAnimation(playAnimation);
                }
            }
        }

        private void PlayHit_007(string target,string animation)
        {   
            // Any of the three action markers suppresses the hit, but "007動作結束" alone does not.
            bool noEffect = false;

            if( target == "1p")
            {
                string currentStatus = Singleton<CharacterUserStatus>.Inst.GetCurrentStates();
                if(currentStatus.Contains("007協奏動作")){   
                    noEffect = true;
                }else if(currentStatus.Contains("007防禦動作")){
                    noEffect = true;
                }else if(currentStatus.Contains("007攻擊動作")){
                    noEffect = true;
                }
            }else{
                string currentStatus = Singleton<CharacterEnemyStatus>.Inst.GetCurrentStates();
                if(currentStatus.Contains("007協奏動作")){   
                    noEffect = true;
                }else if(currentStatus.Contains("007防禦動作")){
                    noEffect = true;
                }else if(currentStatus.Contains("007攻擊動作")){
                    noEffect = true;
                }
            }

            if(noEffect == true){
                return;
            }
            base.Hit(animation);
        }

        /// <summary>
        /// Each check returns false so that PlayWin can fall back: no entry for this target, no
        /// pose from SeasonCosmeticPlaceholder, an empty name, or a name missing from
        /// spine_WinLose.
        /// </summary>
        private bool TryPlayVictoryPose(string target)
        {
            var victoryPoseByTarget = Singleton<GameData>.Inst.VictoryPoseByTarget;
            if (!victoryPoseByTarget.TryGetValue(target, out int characterId))
            {
                return false;
            }

            if (!SeasonCosmeticPlaceholder.TryGetVictoryPose(characterId, target, out string playAnimation, out string loopAnimation))
            {
                return false;
            }

            if (string.IsNullOrEmpty(playAnimation) || string.IsNullOrEmpty(loopAnimation))
            {
                return false;
            }

            if (!HasAnimationWinLos(playAnimation) || !HasAnimationWinLos(loopAnimation))
            {
                return false;
            }

            spine_WinLose.Initialize(true);
            spine_WinLose.AnimationState.SetAnimation(0, playAnimation, false).Complete += delegate (Spine.TrackEntry obj)
            {
                spine_WinLose.Initialize(true);
                spine_WinLose.AnimationState.SetAnimation(0, loopAnimation, true);
            };
            return true;
        }

        private bool HasAnimationWinLos(string animationName)
        {
            // Callers reach this only after confirming that spine_WinLose.Skeleton is non-null.
            return spine_WinLose.Skeleton.Data.FindAnimation(animationName) != null;
        }
    }
}
