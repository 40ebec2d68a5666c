/*
 * Places a break-shield effect on the 1p or 2p side, looks up its Spine and Sound children, and
 * plays a one-shot skeleton animation with an optional clip that hides itself when the animation
 * completes. InitializeUI has to run before SetSpine, because SetSpine uses the canvas group and
 * skeleton that InitializeUI caches. The mute state and volume come from the LocalConfig
 * game-effect settings, read once at setup and again before each clip plays, so a settings change
 * takes effect on the next play.
 */
using Spine.Unity;

using UnityEngine;
using UnityEngine.UI;

using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public class CharacterBreakShieldActor : MonoBehaviour
    {
        /// <summary>
        /// Passed to Utilities.Select together with this transform when the Spine and Sound
        /// children are looked up.
        /// </summary>
        protected readonly System.Collections.Generic.Dictionary<string, GameObject> RootTransformCache = new System.Collections.Generic.Dictionary<string, GameObject>();
        private const string Target1P = "1p";
        private const string Target2P = "2p";
        /// <summary>
        /// Local positions used for the 1p and 2p sides; the Z coordinate is always 0.
        /// </summary>
        private const float Pos1pX = -267f;
        private const float Pos1pY = -828f;
        private const float Pos2pX = 170f;
        private const float Pos2pY = 620f;
        
        private CanvasGroup _canvasGroup;
        private SkeletonGraphic _spine;
        private AudioSource _audioSource;
        
        public void InitializeUI(string target)
        {
            SetTargetBreak(target);
            
            _canvasGroup = GetComponent<CanvasGroup>();
            _spine = Utilities.Select(RootTransformCache, transform, "Spine").GetComponent<SkeletonGraphic>();
            _audioSource = Utilities.Select(RootTransformCache, transform, "Sound").GetComponent<AudioSource>();
            
            var enabled = Singleton<LocalConfig>.Inst.GetData().GameEffect;
            var volume = Singleton<LocalConfig>.Inst.GetData().GameEffectVolume;

            _audioSource.mute = !enabled;
            _audioSource.volume = volume;
            
            // The skeleton stays hidden until SetSpine supplies a data asset.
            _spine.enabled = false;
        }

        public void SetTargetBreak(string target)
        {
            // Any target other than "1p" or "2p" leaves the current position unchanged.
            switch (target)
            {
                case Target1P:
                    transform.localPosition = new Vector3(Pos1pX, Pos1pY, 0f);
                    break;
                case Target2P:
                    transform.localPosition = new Vector3(Pos2pX, Pos2pY, 0f);
                    break;
            }
        }

        public void SetTargetHit(string target)
        {
            // For either known side the effect moves to the parent's origin; any other target
            // leaves it where it is.
            if (target == Target1P || target == Target2P)
            {
                transform.localPosition = Vector3.zero;
            }
        }
        
        public void SetSpine(SkeletonDataAsset skeletonDataAsset, string animationName, AudioClip clip = null)
        {
            // A null data asset makes the whole call a no-op: no sound plays and the alpha is
            // untouched.
            if (skeletonDataAsset != null)
            {
                _spine.enabled = true;
                _spine.skeletonDataAsset = skeletonDataAsset;
                // Initialize(true) rebuilds the skeleton from the asset just assigned, so the
                // animation lookup below searches the new data.
                _spine.Initialize(true);
                
                if (clip != null)
                {
                    PlayAudio(clip);
                }

                _canvasGroup.alpha = 1f;

                // The animation is played once on track 0 only when the skeleton has it; its
                // Complete handler then hides the graphic and sets the alpha back to 0.
                if (HasAnimation(_spine, animationName))
                {
                    _spine.AnimationState.SetAnimation(0, animationName, false).Complete += v =>
                    {
                        _spine.enabled = false;
                        _canvasGroup.alpha = 0f;
                    };
                }
            }
        }
        
        public void SetAnimationTimeScale(float timeScale)
        {
            if (_spine != null)
            {
                _spine.timeScale = timeScale;
            }
        }

        private bool HasAnimation(SkeletonGraphic spine, string animationName)
        {
            // FindAnimation returns null for a name that is not in the skeleton data.
            return spine.Skeleton.Data.FindAnimation(animationName) != null;
        }
        
        private void PlayAudio(AudioClip clip)
        {
            // The settings are read again here so that a change made after InitializeUI applies to
            // this clip.
            var enabled = Singleton<LocalConfig>.Inst.GetData().GameEffect;
            var volume = Singleton<LocalConfig>.Inst.GetData().GameEffectVolume;

            _audioSource.mute = !enabled;
            _audioSource.volume = volume;
            // Looping is turned off so that the clip plays once.
            _audioSource.loop = false;
            _audioSource.clip = clip;
            
            _audioSource.Play();
        }
    }
}
