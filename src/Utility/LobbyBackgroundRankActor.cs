/*
 * Shows the rank background. PlayAnimation activates the object and loops the animation named
 * animation on track 0; StopAnimation clears that track and deactivates the object.
 */
using Spine.Unity;
using UnityEngine;

namespace Utility
{
    public class LobbyBackgroundRankActor : MonoBehaviour
    {
        private const string ANIM_BACKGROUND = "animation";

        [SerializeField] SkeletonGraphic _spineBackground;

        public void PlayAnimation()
        {
            gameObject.SetActive(true);

            if (_spineBackground == null)
            {
                return;
            }

            _spineBackground.Initialize(true);
            _spineBackground.AnimationState.SetAnimation(0, ANIM_BACKGROUND, true);
        }

        public void StopAnimation()
        {
            if (_spineBackground != null && _spineBackground.IsValid)
            {
                _spineBackground.AnimationState.ClearTrack(0);
            }

            gameObject.SetActive(false);
        }
    }
}
