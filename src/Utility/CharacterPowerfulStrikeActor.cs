/*
 * Plays a strike skeleton animation with sound on the 1p or 2p side, and lets overlapping requests
 * run side by side instead of cutting each other off. The prefab instance, the "original", runs a
 * request itself when idle; otherwise it hands the request to an idle clone from its pool, creates
 * a new clone while fewer than three exist, or as a last resort restarts the animation on itself.
 * Clones are copies of the original's GameObject under the same parent and play whatever they are
 * given. Position and time-scale changes made on the original are pushed to every clone, and the
 * busy flag is set by PlayInternal and cleared when the animation ends or is not found.
 */
using System.Collections.Generic;

using Spine.Unity;

using UnityEngine;
using UnityEngine.UI;

using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 必殺風格角色 Actor。
    /// 每次播放時從池子取閒置實例執行，不被重疊指令打斷。
    /// </summary>
    public class CharacterPowerfulStrikeActor : MonoBehaviour
    {
        /// <summary>
        /// Passed to Utilities.Select with this transform when the Spine and Sound children are
        /// looked up.
        /// </summary>
        protected readonly System.Collections.Generic.Dictionary<string, GameObject> RootTransformCache = new System.Collections.Generic.Dictionary<string, GameObject>();

        private const string Target1P = "1p";
        private const string Target2P = "2p";

        /// <summary>
        /// Each side has one position used when the checked player's character ID equals
        /// CharacterId100007 and a default position for every other character.
        /// </summary>
        private const float Pos1p100007X = -252f;
        private const float Pos1p100007Y = -1017f;
        private const float Pos1pDefaultX = -267f;
        private const float Pos1pDefaultY = -828f;

        private const float Pos2p100007X = 229f;
        private const float Pos2p100007Y = 462f;
        private const float Pos2pDefaultX = 228f;
        private const float Pos2pDefaultY = 620f;

        /// <summary>
        /// Compared against the CharacterID of the player data in GameData to choose between the
        /// two position sets.
        /// </summary>
        private const int CharacterId100007 = 100007;

        /// <summary>角色最大併發骨架數（原版 + 最多 3 個 clone）。</summary>
        private const int MaxConcurrent = 4;

        private CanvasGroup _canvasGroup;
        private SkeletonGraphic _spine;
        private AudioSource _audioSource;

        /// <summary>此實例是否正在執行必殺動畫。</summary>
        private bool _isBusy;

        /// <summary>此實例是否為池子 clone（非原版 Prefab）。clone 由原版建立，永遠自執行，不再轉發請求。</summary>
        private bool _isClone;

        /// <summary>1p 或 2p。用於延遲建立的 clone 初始化位置。</summary>
        private string _target;

        /// <summary>同步到此 Actor 及所有 clone 的動畫速度，後建 clone 時套用。</summary>
        private float _timeScale = 1f;

        /// <summary>所有 clone 的參考清單（不含自身）。只有原版 Actor（_isClone == false）持有。</summary>
        private readonly List<CharacterPowerfulStrikeActor> _pool = new List<CharacterPowerfulStrikeActor>();

        public void InitializeUI(string target)
        {
            _target = target;
            // The target is stored so that a clone created later in GetIdleActor can be
            // initialized to the same side.
            SetLocalPosition(target);

            _canvasGroup = GetComponent<CanvasGroup>();
            _spine       = Utilities.Select(RootTransformCache, transform, "Spine").GetComponent<SkeletonGraphic>();
            _audioSource = Utilities.Select(RootTransformCache, transform, "Sound").GetComponent<AudioSource>();

            // The skeleton stays hidden until a strike plays.
            _spine.enabled = false;

            var enabled = Singleton<LocalConfig>.Inst.GetData().GameEffect;
            var volume  = Singleton<LocalConfig>.Inst.GetData().GameEffectVolume;

            _audioSource.mute   = !enabled;
            _audioSource.volume = volume;
        }

        public void SetLocalPosition(string target)
        {
            switch (target)
            {
                case Target1P:
                    // The 1p side checks EnemyPlayerData and the 2p side checks UserPlayerData;
                    // any other target leaves the position unchanged, but the target is still
                    // forwarded to the clones.
                    transform.localPosition = Singleton<GameData>.Inst.EnemyPlayerData.CharacterID == CharacterId100007
                        ? new Vector3(Pos1p100007X, Pos1p100007Y, 0f)
                        : new Vector3(Pos1pDefaultX, Pos1pDefaultY, 0f);
                    break;
                case Target2P:
                    transform.localPosition = Singleton<GameData>.Inst.UserPlayerData.CharacterID == CharacterId100007
                        ? new Vector3(Pos2p100007X, Pos2p100007Y, 0f)
                        : new Vector3(Pos2pDefaultX, Pos2pDefaultY, 0f);
                    break;
            }

            // 同步位置到所有 clone
            for (var i = 0; i < _pool.Count; i++)
            {
                if (_pool[i] != null)
                {
                    _pool[i].SetLocalPosition(target);
                }
            }
        }

        /// <summary>
        /// 同步動畫播放速度到此 Actor 及所有 clone。
        /// </summary>
        public void SetAnimationTimeScale(float timeScale)
        {
            // The value is kept so that a clone created after this call starts at the same speed.
            _timeScale = timeScale;

            if (_spine != null)
            {
                _spine.timeScale = timeScale;
            }

            for (var i = 0; i < _pool.Count; i++)
            {
                if (_pool[i] != null)
                {
                    _pool[i].SetAnimationTimeScale(timeScale);
                }
            }
        }

        public void SetSpine(SkeletonDataAsset skeletonDataAsset, string animationName, string clipName = null, AudioClip clip = null)
        {
            if (skeletonDataAsset == null)
            {
                return;
            }

            // Only the original routes requests; a clone always plays what it is handed.
            if (!_isClone)
            {
                // 原版 Actor：若閒置則執行；忙碌時從池子取閒置 clone 代執行。
                var actor = GetIdleActor();
                // GetIdleActor returns this when the original is idle, and also when all four
                // skeletons are busy, in which case the original's current animation is restarted
                // with the new request.
                if (actor != this)
                {
                    actor.SetSpine(skeletonDataAsset, animationName, clipName, clip);
                    return;
                }
            }

            // 自身（clone 或閒置原版）：直接執行
            PlayInternal(skeletonDataAsset, animationName, clip);
        }

        /// <summary>核心播放邏輯：骨架初始化、音效、動畫完成處理。</summary>
        private void PlayInternal(SkeletonDataAsset skeletonDataAsset, string animationName, AudioClip clip)
        {
            // The instance is marked busy first, so a request arriving during playback is routed
            // to another instance.
            _isBusy        = true;
            _spine.enabled = true;

            // The skeleton is rebuilt only when the asset changes, so repeated plays of the same
            // asset reuse the loaded skeleton.
            if (_spine.skeletonDataAsset != skeletonDataAsset)
            {
                _spine.skeletonDataAsset = skeletonDataAsset;
                _spine.Initialize(true);
            }

            if (clip != null)
            {
                PlayAudio(clip);
            }

            _canvasGroup.alpha = 1f;

            if (HasAnimation(_spine, animationName))
            {
                // The Complete handler hides the graphic, stops the sound and frees this instance
                // for GetIdleActor.
                _spine.AnimationState.SetAnimation(0, animationName, false).Complete += v =>
                {
                    _spine.enabled     = false;
                    _canvasGroup.alpha = 0f;
                    _audioSource.Stop();
                    _isBusy            = false;
                };
            }
            else
            {
                // When the animation name is missing, the instance is hidden and freed at once,
                // although a clip started above keeps playing.
                _spine.enabled     = false;
                _canvasGroup.alpha = 0f;
                _isBusy            = false;
            }
        }

        /// <summary>
        /// 回傳目前閒置（未播放必殺）的實例。
        /// 若自身閒置直接回傳 this；否則查池子；池子也忙碌且未達上限則新建 clone 並回傳。
        /// 達到上限則退而求其次回傳自身（打斷重播）。
        /// </summary>
        private CharacterPowerfulStrikeActor GetIdleActor()
        {
            // Example: the original is busy, clone A is busy and clone B is idle, so B is
            // returned; if A and B were both busy, the pool count of 2 is below 3, so a third
            // clone is created and returned.
            if (!_isBusy)
            {
                return this;
            }

            for (var i = 0; i < _pool.Count; i++)
            {
                if (_pool[i] != null && !_pool[i]._isBusy)
                {
                    return _pool[i];
                }
            }

            // 所有骨架都忙碌：若未達上限則建立新 clone
            if (_pool.Count < MaxConcurrent - 1)
            {
                // The copy gets the same parent, so its local positions match the original's.
                var go    = Instantiate(gameObject, transform.parent);
                var clone = go.GetComponent<CharacterPowerfulStrikeActor>();
                // The flag is set before anything else on the clone, so the clone never routes
                // requests to a pool of its own.
                clone._isClone = true;

                // The clone finds its own Spine and Sound children and moves to the stored side.
                clone.InitializeUI(_target);

                // 必須在 InitializeUI 後套用，確保 clone 立刻使用正確動畫速度
                clone.SetAnimationTimeScale(_timeScale);

                // The new clone is still idle when returned; the SetSpine call made on it marks it
                // busy.
                _pool.Add(clone);
                return clone;
            }

            // 池子已滿：打斷自身重播
            return this;
        }

        private bool HasAnimation(SkeletonGraphic spine, string animationName)
        {
            var animation = spine.Skeleton.Data.FindAnimation(animationName);
            return animation != null;
        }

        private void PlayAudio(AudioClip clip)
        {
            // The clip is checked here as well, even though PlayInternal checks it before calling.
            if (clip != null)
            {
                var enabled = Singleton<LocalConfig>.Inst.GetData().GameEffect;
                var volume  = Singleton<LocalConfig>.Inst.GetData().GameEffectVolume;

                _audioSource.mute   = !enabled;
                _audioSource.volume = volume;
                _audioSource.loop   = false;
                _audioSource.clip   = clip;

                _audioSource.Play();
            }
        }
    }
}
