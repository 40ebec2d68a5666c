/*
 * Plays one Spine buff effect on a SkeletonGraphic as a start, loop or finish sequence and hides
 * itself when done. PlayBuffSpine records a priority and release ID, builds the three clip names
 * from the effect, layer, target and optional stage, and plays the start clip on track 0. The
 * start clip's Complete callback then either plays the loop clip indefinitely or plays the finish
 * clip, whose completion calls HideCanvas; Clear jumps to the finish clip from any point. At most
 * one Complete handler is attached at a time, through _currentTrackEntry, and it is detached
 * before any new clip, reset or destroy. A missing clip logs a warning and hides the actor.
 */
using System.Text;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class CustomizationBuffActor : MonoBehaviour
    {
        #region Constants
        
        /// <summary>
        /// Suffixes joined into clip names by BuildAnimationName; the skeleton data must contain
        /// clips with these endings.
        /// </summary>
        private const string ANIM_START = "start";
        private const string ANIM_LOOP = "loop";
        private const string ANIM_END = "finish";
        
        #endregion

        #region Inspector Fields
        
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private AudioSource _buffSound;
        [SerializeField] private SkeletonGraphic _spineBuff;
        
        #endregion

        #region Private Fields
        
        /// <summary>
        /// One builder reused for every name; each ToString result is a separate string, so later
        /// Clear calls don't affect names already built.
        /// </summary>
        private readonly StringBuilder _animNameBuilder = new StringBuilder(64);
        /// <summary>
        /// Set by PlayBuffSpine; UpdateSpine and RemoveReleaseID match callers against it.
        /// </summary>
        private int _releaseID;
        /// <summary>
        /// Set only by SetBuffStackEffectInfo and dropped by HideCanvas, so after any hide
        /// IsSameStackEffect returns false.
        /// </summary>
        private BuffStackEffectInfo _effectInfo;
        /// <summary>
        /// The entry whose Complete event holds this actor's handler; null when none is attached.
        /// </summary>
        private TrackEntry _currentTrackEntry;
        private RectTransform _cachedRectTransform;
        
        // Animation name caching
        private AnimationNames _cachedAnimNames;
        /// <summary>
        /// Set only by PlayBuffSpine, and kept even if the start clip then fails.
        /// </summary>
        public int Priority { get; private set; }
        
        #endregion

        #region Unity Lifecycle
        
        private void Awake()
        {
            _cachedRectTransform = GetComponent<RectTransform>();
        }

        private void OnDestroy()
        {
            // Detaches the handlers so the Spine entry holds no callback into this destroyed
            // component.
            UnsubscribeCurrentAnimation();
        }
        
        #endregion

        #region Public Methods - UI Control
        
        public void InitializeUI()
        {
            HideCanvas();
        }

        public void ShowCanvas()
        {
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 1f;
            }
            
            if (_spineBuff != null)
            {
                _spineBuff.enabled = true;
            }
        }

        /// <summary>
        /// Full reset: stops the sound, drops the effect info and detaches callbacks, then clears
        /// tracks and disables the graphic. ShowCanvas and PlayBuffSpine enable the graphic again.
        /// </summary>
        public void HideCanvas()
        {
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
            }
            
            if (_buffSound != null)
            {
                _buffSound.loop = false;
                _buffSound.Stop();
            }
            
            _effectInfo = null;
            // Detached before ClearTracks so no handler stays on the old entry.
            UnsubscribeCurrentAnimation();
            
            if (_spineBuff != null)
            {
                if (_spineBuff.AnimationState != null)
                {
                    _spineBuff.AnimationState.ClearTracks();
                }
                _spineBuff.enabled = false;
            }
        }
        
        #endregion

        #region Public Methods - Effect Management
        
        public void SetBuffStackEffectInfo(BuffStackEffectInfo targetInfo)
        {
            _effectInfo = targetInfo;
        }

        /// <summary>
        /// The same effect means equal name, stage and skeleton asset, with the asset compared by
        /// reference. A null on either side gives false.
        /// </summary>
        public bool IsSameStackEffect(BuffStackEffectInfo targetInfo)
        {
            if (_effectInfo == null || targetInfo == null)
            {
                return false;
            }

            return _effectInfo.EffectName == targetInfo.EffectName &&
                   _effectInfo.StageName == targetInfo.StageName &&
                   _effectInfo.SkeletonDataAsset == targetInfo.SkeletonDataAsset;
        }

        /// <summary>
        /// Rebuilds the skeleton only when the asset changes; passing the current asset does
        /// nothing. Callbacks and tracks are cleared first so no handler from the old entry remains
        /// on the new skeleton.
        /// </summary>
        public void SetSkeletonData(SkeletonDataAsset dataAsset)
        {
            if (_spineBuff == null)
            {
                Debug.LogError("[CustomizationBuffActor] spineBuff is null");
                return;
            }

            if (dataAsset == null)
            {
                Debug.LogError("[CustomizationBuffActor] dataAsset is null");
                return;
            }

            if (_spineBuff.skeletonDataAsset != dataAsset)
            {
                UnsubscribeCurrentAnimation();
                
                if (_spineBuff.AnimationState != null)
                {
                    _spineBuff.AnimationState.ClearTracks();
                }
                
                _spineBuff.skeletonDataAsset = dataAsset;
                _spineBuff.Initialize(true);
            }
        }

        /// <summary>
        /// Restarts the effect from its start clip: old callbacks and tracks are cleared, the names
        /// are rebuilt, then the start clip plays once. shouldLoop picks what follows it, either an
        /// endless loop or the finish clip and a hide. Canvas alpha is not changed here; ShowCanvas
        /// does that.
        /// </summary>
        public void PlayBuffSpine(int newPriority, int newReleaseID, string effectName, 
                                  string target, string layer, bool shouldLoop, string stage = "")
        {
            Priority = newPriority;
            _releaseID = newReleaseID;

            UnsubscribeCurrentAnimation();

            if (_spineBuff != null)
            {
                _spineBuff.enabled = true;
                if (_spineBuff.AnimationState != null)
                {
                    _spineBuff.AnimationState.ClearTracks();
                }
            }

            CacheAnimationNames(effectName, layer, target, stage);
            
            if (TryPlayAnimation(_cachedAnimNames.StartAnim, false))
            {
                if (shouldLoop)
                {
                    SubscribeAnimationComplete(OnStartAnimComplete_Loop);
                }
                else
                {
                    SubscribeAnimationComplete(OnStartAnimComplete_End);
                }
            }
            else
            {
                OnAnimationFailed(_cachedAnimNames.StartAnim);
            }
        }

        /// <summary>
        /// Reports whether the caller's release ID is the one this actor is playing; it changes no
        /// state.
        /// </summary>
        public bool UpdateSpine(int checkReleaseID, int stack)
        {
            return checkReleaseID == _releaseID;
        }

        /// <summary>
        /// Returns this actor's RectTransform only to the holder of the current release ID, and
        /// null otherwise; it neither stops nor hides the effect.
        /// </summary>
        public RectTransform RemoveReleaseID(int checkReleaseID)
        {
            if (checkReleaseID != _releaseID)
            {
                return null;
            }
            
            return _cachedRectTransform;
        }

        /// <summary>
        /// Plays the finish clip named by the last PlayBuffSpine call and hides when that clip
        /// completes; if the clip is missing, the actor hides at once.
        /// </summary>
        public void Clear()
        {
            UnsubscribeCurrentAnimation();
            
            if (TryPlayAnimation(_cachedAnimNames.EndAnim, false))
            {
                SubscribeAnimationComplete(OnEndAnimComplete);
            }
            else
            {
                OnAnimationFailed(_cachedAnimNames.EndAnim);
            }
        }
        
        #endregion

        #region Private Methods - Animation Helpers
        
        private void CacheAnimationNames(string buffName, string layer, string target, string stage = "")
        {
            _cachedAnimNames.StartAnim = BuildAnimationName(buffName, layer, target, ANIM_START, stage);
            _cachedAnimNames.LoopAnim = BuildAnimationName(buffName, layer, target, ANIM_LOOP, stage);
            _cachedAnimNames.EndAnim = BuildAnimationName(buffName, layer, target, ANIM_END, stage);
        }

        /// <summary>
        /// Example: buffName shield, layer front, target self, animType start and no stage give
        /// shield_front_self_start; a stage of 2 appends _2. Only an exactly empty stage is
        /// skipped.
        /// </summary>
        private string BuildAnimationName(string buffName, string layer, string target, 
                                          string animType, string stage = "")
        {
            _animNameBuilder.Clear();
            _animNameBuilder.Append(buffName);
            _animNameBuilder.Append('_');
            _animNameBuilder.Append(layer);
            _animNameBuilder.Append('_');
            _animNameBuilder.Append(target);
            _animNameBuilder.Append('_');
            _animNameBuilder.Append(animType);
            
            if (stage != "")
            {
                _animNameBuilder.Append('_');
                _animNameBuilder.Append(stage);
            }
            
            return _animNameBuilder.ToString();
        }

        /// <summary>
        /// Returns false without touching the current clip when the graphic is null or the skeleton
        /// lacks the clip. On success it detaches any old handler, calls Initialize(false) to build
        /// the skeleton if needed without overwriting it, and stores the new track 0 entry for
        /// SubscribeAnimationComplete.
        /// </summary>
        private bool TryPlayAnimation(string animationName, bool shouldLoop)
        {
            if (_spineBuff == null)
            {
                Debug.LogError("[CustomizationBuffActor] spineBuff is null");
                return false;
            }

            if (!HasAnimation(animationName))
            {
                return false;
            }

            UnsubscribeCurrentAnimation();
            _spineBuff.Initialize(false);
            _currentTrackEntry = _spineBuff.AnimationState.SetAnimation(0, animationName, shouldLoop);
            return true;
        }

        /// <summary>
        /// Must follow a successful TryPlayAnimation so the handler lands on the new entry.
        /// </summary>
        private void SubscribeAnimationComplete(Spine.AnimationState.TrackEntryDelegate callback)
        {
            if (_currentTrackEntry != null)
            {
                _currentTrackEntry.Complete += callback;
            }
        }

        /// <summary>
        /// Removes all three handlers because callers don't record which one was added; in C#,
        /// removing a handler that isn't attached does nothing.
        /// </summary>
        private void UnsubscribeCurrentAnimation()
        {
            if (_currentTrackEntry != null)
            {
                _currentTrackEntry.Complete -= OnStartAnimComplete_Loop;
                _currentTrackEntry.Complete -= OnStartAnimComplete_End;
                _currentTrackEntry.Complete -= OnEndAnimComplete;
                _currentTrackEntry = null;
            }
        }
        
        /// <summary>
        /// Looks the clip up in the current skeleton data; a null graphic, skeleton or data counts
        /// as a missing clip.
        /// </summary>
        private bool HasAnimation(string animationName)
        {
            if (_spineBuff == null || _spineBuff.Skeleton == null)
            {
                return false;
            }

            var skeleton = _spineBuff.Skeleton;
            if (skeleton.Data == null)
            {
                return false;
            }

            return skeleton.Data.FindAnimation(animationName) != null;
        }

        /// <summary>
        /// A missing clip at start, loop or finish always ends in a full hide.
        /// </summary>
        private void OnAnimationFailed(string animationName)
        {
            Debug.LogWarning($"[CustomizationBuffActor] Animation not found: {animationName}");
            HideCanvas();
        }

        #endregion

        #region Private Methods - Animation Callbacks
        
        private void OnStartAnimComplete_Loop(TrackEntry trackEntry)
        {
            // The loop clip plays with shouldLoop true and gets no handler, so it runs until
            // Clear, PlayBuffSpine or HideCanvas.
            if (!TryPlayAnimation(_cachedAnimNames.LoopAnim, true))
            {
                OnAnimationFailed(_cachedAnimNames.LoopAnim);
            }
        }

        private void OnStartAnimComplete_End(TrackEntry trackEntry)
        {
            if (TryPlayAnimation(_cachedAnimNames.EndAnim, false))
            {
                SubscribeAnimationComplete(OnEndAnimComplete);
            }
            else
            {
                OnAnimationFailed(_cachedAnimNames.EndAnim);
            }
        }

        private void OnEndAnimComplete(TrackEntry trackEntry)
        {
            // Last step of both finish paths: the one after the start clip and the one started by
            // Clear.
            HideCanvas();
        }
        
        #endregion

        #region Helper Structs
        
        /// <summary>
        /// A mutable struct held in a field, so CacheAnimationNames can set its members in place.
        /// </summary>
        private struct AnimationNames
        {
            public string StartAnim;
            public string LoopAnim;
            public string EndAnim;
            
            public void Clear()
            {
                StartAnim = null;
                LoopAnim = null;
                EndAnim = null;
            }
        }
        
        #endregion
    }
}
