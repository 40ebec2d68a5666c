/*
 * Shows the score background, built from three Spine graphics that loop the top, middle and bottom
 * animations. PlayAnimation activates the object before starting each layer, and StopAnimation
 * clears each layer's track 0 and then deactivates it.
 */
using Spine.Unity;
using UnityEngine;

namespace Utility
{
    public class LobbyBackgroundScoreActor : MonoBehaviour
    {
        const string ANIM_BACKGROUND_TOP = "top";
        const string ANIM_BACKGROUND_MIDDLE = "middle";
        const string ANIM_BACKGROUND_BOTTOM = "bottom";

        [SerializeField] SkeletonGraphic _spineBackground_1;
        [SerializeField] SkeletonGraphic _spineBackground_2;
        [SerializeField] SkeletonGraphic _spineBackground_3;

        public void PlayAnimation()
        {
            gameObject.SetActive(true);

            PlaySpine(_spineBackground_1, ANIM_BACKGROUND_TOP);
            PlaySpine(_spineBackground_2, ANIM_BACKGROUND_MIDDLE);
            PlaySpine(_spineBackground_3, ANIM_BACKGROUND_BOTTOM);
        }

        public void StopAnimation()
        {
            StopSpine(_spineBackground_1);
            StopSpine(_spineBackground_2);
            StopSpine(_spineBackground_3);

            gameObject.SetActive(false);
        }

        /// <summary>
        /// Unassigned layers are skipped so the others still play; Initialize(true) rebuilds each
        /// skeleton before its animation is set.
        /// </summary>
        void PlaySpine(SkeletonGraphic spine, string animationName)
        {
            if (spine == null)
            {
                return;
            }

            spine.Initialize(true);
            spine.AnimationState.SetAnimation(0, animationName, true);
        }

        void StopSpine(SkeletonGraphic spine)
        {
            // Graphics that are not yet valid, such as ones never initialized, are skipped because
            // they have no animation state to clear.
            if (spine == null || !spine.IsValid)
            {
                return;
            }

            spine.AnimationState.ClearTrack(0);
        }
    }
}
