/*
 * Forwards calls from other components to the CustomizationDefault on the same GameObject, through
 * its interface, using a reference cached once in Awake. Every forward uses ?., so it is skipped
 * when the stored reference is null. Win, Tie and Lose split the result into two parts: a voice
 * line, played only for the 1p side, and the result animation, played for whichever side is named.
 */
using UnityEngine;
using Spine.Unity;
using DG.Tweening;
using Spine;
using Utility.Singleton;

namespace Utility
{
    public class CustomizationDefaultActor : MonoBehaviour
    {
        private const string PLAYER_1P = "1p";

        CustomizationDefault _skillSpineScript;
        void Awake()
        {
            // Calls made before Awake see a null reference and do nothing.
            _skillSpineScript = GetComponent<CustomizationDefault>();
        }
        public void InitializeUI(string target)
        {   
            GetSkillSpineScript()?.InitializeUI(target);
        }
        public void GameStart(string target)
        {
            GetSkillSpineScript()?.GameStart(target);
        }
        public void Idle(string animation, string endAnimation)
        {
            GetSkillSpineScript()?.Idle(animation , endAnimation);
        }
        public void Casting(string startAnimation, string endAnimation, bool isAudio = false, int skillID = 0)
        {
        }
        public void EndCasting(string animation)
        {
        }
        public void Hit(string animation)
        {
            GetSkillSpineScript()?.Hit(animation);
        }
        public void ShieldHit(string animation)
        {
            GetSkillSpineScript()?.ShieldHit(animation);
        }

        public void Status(string animation , bool loop = true)
        {
            GetSkillSpineScript()?.Status(animation , loop);
        }

        public void Clear()
        {
            GetSkillSpineScript()?.Clear();
        }
        public void SetAnimationTimeScale(float timeScale)
        {
            GetSkillSpineScript()?.SetAnimtaionTimeScale(timeScale);
        }

        //----------------------------------------------------
        public void Win(string target) {
            // Outside a tutorial, 1p always gets the win voice; inside one, the voice is withheld
            // while TutorialStep is 0.
            if(Singleton<TutorialData>.Inst.IsTutorial == false)
            {
                if(target == PLAYER_1P)
                {
                    GetSkillSpineScript()?.Win();
                }

            }else{

                if(Singleton<TutorialData>.Inst.TutorialStep != 0)
                {
                    if(target == PLAYER_1P)
                    {
                        GetSkillSpineScript()?.Win();
                    }
                }
            }
   
            // The win animation runs for either side, whatever the voice decision above.
            GetSkillSpineScript()?.PlayWin(target);
        }

        public void Tie(string target) {
            // Only 1p plays the tie or lose voice, and the animation call that follows runs for
            // either side.
            if(target == PLAYER_1P){
                GetSkillSpineScript()?.Tie();
            }
            GetSkillSpineScript()?.PlayTie(target);
        }

        public void Lose(string target) {
            if(target == PLAYER_1P){
                GetSkillSpineScript()?.Lose();
            }
            GetSkillSpineScript()?.PlayLose(target);
        }

        public void Again() {
            GetSkillSpineScript()?.Again();
        }

        //FUNC ---------------------------------------
        CustomizationDefaultInterface GetSkillSpineScript() 
        {
            // Returns the cached component typed as its interface, with no fresh GetComponent
            // lookup.
            return _skillSpineScript;
        }
    }
}
