/*
 * Shows a short animated emoji for each player listed in an EmojiEvent. The local account's emoji
 * goes in the 1p slot and any other account's emoji goes in the 2p slot. Each item's TARGET_ID is
 * turned into a Spine asset key, an animation name and an audio key; SetEmoji loads the assets
 * through Addressables, scales the slot in, plays the animation and sound, then scales it out
 * after a fixed delay. Loads are shared per key in two task dictionaries, and every key that
 * loaded is kept in a set so ReleaseLoadedAssets can free it on room quit or destroy. A generation
 * counter, bumped on release, lets late-finishing loads drop their results, while per-slot
 * cancellation sources let a new emoji or a clear stop the one already showing.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using QUAMEDOR;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Spine.Unity;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;
using Object = UnityEngine.Object;

namespace Utility
{
    // 動畫名稱：編號9以下補0，例如 "emo01"；超過9以上直接用數字，例如 "emo10"
    // 資源格式：key + "_Spine"
    public class CanvasEmoji : BaseUIController, IEventListener<EmojiEvent>, IEventListener<GameEvent>
    {
        /// <summary>
        /// Child object names looked up under this transform in InitializeUI; each slot has a root,
        /// a layout rect that pops in, a center rect that shrinks out, and a Spine graphic.
        /// </summary>
        private const string EMOJI_1P_KEY = "emoji_1p";
        private const string EMOJI_2P_KEY = "emoji_2p";
        private const string LAYOUT_1P_KEY = "Layout_1p";
        private const string LAYOUT_2P_KEY = "Layout_2p";
        private const string CENTER_1P_KEY = "center_1p";
        private const string CENTER_2P_KEY = "center_2p";
        private const string SPINE_1P_KEY = "spine_1p";
        private const string SPINE_2P_KEY = "spine_2p";
        /// <summary>
        /// Suffixes appended to a base key to form Addressables keys, e.g. audio "12_emo03" gives
        /// "12_emo03_Audio".
        /// </summary>
        private const string EMOJI_SPINE = "_Spine";
        private const string EMOJI_AUDIO = "_Audio";

        private const string ANIM_DEFAULT = "animation";
        /// <summary>
        /// Milliseconds between starting the animation and starting the hide tween; it is a fixed
        /// wait, not read from the animation length.
        /// </summary>
        private const int EMOJI_DISPLAY_DELAY_MS = 1700;
        /// <summary>
        /// Seconds for the pop-in scale on the layout rect; the next constant is the shrink time on
        /// the center rect.
        /// </summary>
        private const float EMOJI_SHOW_DURATION = 0.5f;
        private const float EMOJI_HIDE_DURATION = 0.3f;
        /// <summary>
        /// A TARGET_ID containing this character is read as "animation index-emoji id"; without it
        /// the item takes the shared emoji path.
        /// </summary>
        private const char EMOJI_ID_SEPARATOR = '-';
        /// <summary>
        /// Index used for shared emojis that have their own Spine key, giving the animation name
        /// "emo01".
        /// </summary>
        private const int SHARED_EMOJI_SOLO_ANIM_INDEX = 1;

        private GameObject _emoji1p;
        private CanvasGroup _canvasGroup1p;
        private AudioSource _audioSource1p;
        private SkeletonGraphic _spine1p;
        private RectTransform _rectTransform1p;
        private RectTransform _center1p;

        private GameObject _emoji2p;
        private CanvasGroup _canvasGroup2p;
        private AudioSource _audioSource2p;
        private SkeletonGraphic _spine2p;
        private RectTransform _rectTransform2p;
        private RectTransform _center2p;

        /// <summary>
        /// One cancellation source per slot; SetEmoji replaces it on each show, so a newer emoji
        /// cancels the older one's wait and audio on the same slot.
        /// </summary>
        private CancellationTokenSource _cts1p;
        private CancellationTokenSource _cts2p;
        /// <summary>
        /// Keys whose load succeeded in the current generation; only these are released by
        /// ReleaseLoadedAssets.
        /// </summary>
        private readonly HashSet<string> _loadedAssetKeys = new HashSet<string>();
        /// <summary>
        /// Load tasks keyed by Addressables key, so repeated emojis and concurrent requests await
        /// one load; a failed load removes its entry so the next request retries.
        /// </summary>
        private readonly Dictionary<string, UniTask<SkeletonDataAsset>> _spineLoads = new Dictionary<string, UniTask<SkeletonDataAsset>>();
        private readonly Dictionary<string, UniTask<AudioClip>> _audioLoads = new Dictionary<string, UniTask<AudioClip>>();
        /// <summary>
        /// Bumped by ReleaseLoadedAssets; async work captures it before awaiting and discards its
        /// result if it changed meanwhile.
        /// </summary>
        private int _loadGeneration;

        public void OnEventTrigger(EmojiEvent events)
        {
            switch (events.Type)
            {
                case EmojiEventType.ShowEmoji:
                    // Each listed player is handled independently; an item name not found in
                    // ItemTable is skipped without a log.
                    foreach (var playerData in events.TableEmojiInfo.Players)
                    {
                        var itemData = ItemTable.Inst.FindDataByName(playerData.EmojiName);
                        if (itemData != null)
                        {
                            // Per-player path, e.g. TARGET_ID "3-12": animID 3 gives "emo03",
                            // emoID 12 gives key "12emoji" (spine "12emoji_Spine") and audio
                            // "12_emo03" (audio key "12_emo03_Audio").
                            if (itemData.TARGET_ID.Contains(EMOJI_ID_SEPARATOR))
                            {
                                var splitStrings = itemData.TARGET_ID.Split(EMOJI_ID_SEPARATOR);
                                // Anything other than exactly two integer parts, such as "3-" or
                                // "1-2-3", is logged and skipped.
                                if (splitStrings.Length != 2 ||
                                    !int.TryParse(splitStrings[0], out var animID) ||
                                    !int.TryParse(splitStrings[1], out var emoID))
                                {
                                    Debug.LogWarning($"[CanvasEmoji] TARGET_ID 格式錯誤: {itemData.TARGET_ID} ({playerData.EmojiName})");
                                    continue;
                                }

                                var animationName = GetEmojiAnimationName(animID);
                                var audioKey = $"{emoID}_{animationName}";

                                SetEmoji($"{emoID}emoji", playerData.Account, animationName, audioKey).Forget();
                                continue;
                            }

                            // Shared emojis all use audio "share_emo_" plus TARGET_ID, e.g. "7"
                            // gives "share_emo_7_Audio".
                            var sharedAudioKey = "share_emo_" + itemData.TARGET_ID;
                            // When the shared emoji has its own Spine key, the item's ICON is the
                            // asset key and the fixed "emo01" animation is played.
                            if (!string.IsNullOrEmpty(ItemTable.GetSharedEmojiSpineKey(itemData.TARGET_ID)))
                            {
                                SetEmoji(itemData.ICON, playerData.Account, GetEmojiAnimationName(SHARED_EMOJI_SOLO_ANIM_INDEX), sharedAudioKey).Forget();
                                continue;
                            }

                            string sharedAnimationName;
                            // Otherwise the emoji uses the common "Shared_Emoji_Spine" asset,
                            // choosing the animation from a numeric TARGET_ID ("7" gives "emo07")
                            // or falling back to "animation" for a non-numeric one.
                            if (int.TryParse(itemData.TARGET_ID, out var emoId))
                            {
                                sharedAnimationName = GetEmojiAnimationName(emoId);
                            }
                            else
                            {
                                sharedAnimationName = ANIM_DEFAULT;
                            }

                            SetEmoji("Shared_Emoji", playerData.Account, sharedAnimationName, sharedAudioKey).Forget();
                        }
                    }
                    break;
                case EmojiEventType.ClearAll:
                    ClearAllEmoji();
                    break;
            }
        }

        public void OnEventTrigger(GameEvent events)
        {
            switch (events.Type)
            {
                // Table start and result only hide what is showing; loaded assets stay cached for
                // the next emoji.
                case GameEventType.TableInit:
                case GameEventType.TableResult:
                    ClearAllEmoji();
                    break;
                // Leaving the room also releases every cached asset and invalidates loads still in
                // flight.
                case GameEventType.QuitRoom:
                    ClearAllEmoji();
                    ReleaseLoadedAssets();
                    break;
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            // Either slot may be missing; its fields then stay null and SetEmoji logs an error
            // instead of showing on it.
            _emoji1p = Utilities.Select(RootTransformCache, transform, EMOJI_1P_KEY);
            _emoji2p = Utilities.Select(RootTransformCache, transform, EMOJI_2P_KEY);

            if (_emoji1p != null)
            {
                _rectTransform1p = Utilities.Select(RootTransformCache, _emoji1p.transform, LAYOUT_1P_KEY)?.GetComponent<RectTransform>();
                _canvasGroup1p = _emoji1p.GetComponent<CanvasGroup>();
                _audioSource1p = _emoji1p.GetComponent<AudioSource>();
                ApplyAudioSetting(_audioSource1p);
                _center1p = Utilities.Select(RootTransformCache, _emoji1p.transform, CENTER_1P_KEY)?.GetComponent<RectTransform>();

                // The Spine graphic starts disabled and inactive and the group fully transparent,
                // so nothing is visible until SetEmoji runs.
                _spine1p = Utilities.Select(RootTransformCache, _emoji1p.transform, SPINE_1P_KEY)?.GetComponent<SkeletonGraphic>();
                if (_spine1p != null)
                {
                    _spine1p.enabled = false;
                    _spine1p.gameObject.SetActive(false);
                }

                if (_canvasGroup1p != null)
                {
                    _canvasGroup1p.alpha = 0;
                }
            }

            if (_emoji2p != null)
            {
                _rectTransform2p = Utilities.Select(RootTransformCache, _emoji2p.transform, LAYOUT_2P_KEY)?.GetComponent<RectTransform>();
                _canvasGroup2p = _emoji2p.GetComponent<CanvasGroup>();
                _audioSource2p = _emoji2p.GetComponent<AudioSource>();
                ApplyAudioSetting(_audioSource2p);
                _center2p = Utilities.Select(RootTransformCache, _emoji2p.transform, CENTER_2P_KEY)?.GetComponent<RectTransform>();

                _spine2p = Utilities.Select(RootTransformCache, _emoji2p.transform, SPINE_2P_KEY)?.GetComponent<SkeletonGraphic>();
                if (_spine2p != null)
                {
                    _spine2p.enabled = false;
                    _spine2p.gameObject.SetActive(false);
                }

                if (_canvasGroup2p != null)
                {
                    _canvasGroup2p.alpha = 0;
                }
            }
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<EmojiEvent>(this);
            EventMGR.Subscribe<GameEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<EmojiEvent>(this);
            EventMGR.UnSubscribe<GameEvent>(this);
        }

        protected override void OnDestroy()
        {
            // Cancels both slots, then ReleaseLoadedAssets bumps the generation, so pending shows
            // return at their next check.
            _cts1p?.Cancel();
            _cts1p?.Dispose();
            _cts1p = null;
            _cts2p?.Cancel();
            _cts2p?.Dispose();
            _cts2p = null;
            ReleaseLoadedAssets();
            base.OnDestroy();
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            ShowCanvas();
        }

        // 取得表情動畫名稱
        private static string GetEmojiAnimationName(int emo)
        {
            // Pads single-digit values with a zero: 1 gives "emo01", 9 gives "emo09", 10 gives
            // "emo10".
            return emo <= 9 ? $"emo0{emo}" : $"emo{emo}";
        }

        private async UniTaskVoid SetEmoji(string key, string account, string animation = "animation", string audio = "")
        {
            // The account decides the slot: equal to the local user's account means 1p, anything
            // else 2p, so a third player would also land in 2p.
            var isUserLocal = account == GameData.Inst.UserPlayerData.Account;

            var targetEmoji = isUserLocal ? _emoji1p : _emoji2p;
            var targetCanvasGroup = isUserLocal ? _canvasGroup1p : _canvasGroup2p;
            var targetAudioSource = isUserLocal ? _audioSource1p : _audioSource2p;
            var targetSpine = isUserLocal ? _spine1p : _spine2p;
            var targetRect = isUserLocal ? _rectTransform1p : _rectTransform2p;
            var targetCenter = isUserLocal ? _center1p : _center2p;

            // The audio source is not required here; without it the emoji shows silently.
            if (targetEmoji == null || targetCanvasGroup == null || targetSpine == null || targetRect == null || targetCenter == null)
            {
                Debug.LogError($"[CanvasEmoji] {(isUserLocal ? "1P" : "2P")} 表情符號組件未設定");
                return;
            }

            // The slot's source is cancelled and replaced before any await, so a later call on the
            // same slot cancels this one's delay and audio.
            var cts = isUserLocal ? _cts1p : _cts2p;
            cts?.Cancel();
            cts?.Dispose();
            cts = new CancellationTokenSource();

            if (isUserLocal)
            {
                _cts1p = cts;
            }
            else
            {
                _cts2p = cts;
            }

            var token = cts.Token;

            // key 加上後綴 "_Spine" 以符合 AssetKey 設定
            var spineKey = key + EMOJI_SPINE;
            // With an empty audio argument the sound key is derived from the asset key, e.g.
            // "Shared_Emoji" gives "Shared_Emoji_Audio".
            var audioKey = string.IsNullOrEmpty(audio) ? string.Concat(key, EMOJI_AUDIO) : string.Concat(audio, EMOJI_AUDIO);
            // Captured so a release during the load makes this call return without touching the
            // slot.
            var generation = _loadGeneration;

            try
            {
                var skeletonData = await LoadSharedAsync<SkeletonDataAsset>(_spineLoads, spineKey);
                // Generation is checked before the null test because a load overtaken by a release
                // also yields null.
                if (generation != _loadGeneration) return;
                if (skeletonData == null)
                {
                    Debug.LogError($"[CanvasEmoji] 無法加載表情符號動畫資源: {spineKey}");
                    // Hides only if this call still owns the slot; a cancelled token means a newer
                    // emoji or a clear already took over.
                    if (!token.IsCancellationRequested)
                    {
                        HideEmoji(isUserLocal);
                    }
                    return;
                }

                if (token.IsCancellationRequested) return;

                // Stops any running hide tween and restores the center scale, since a previous
                // emoji may have left it shrinking or at zero.
                targetCenter.DOKill();
                targetCenter.localScale = Vector3.one;

                if (targetAudioSource != null)
                {
                    targetAudioSource.Stop();
                }

                // 切換並啟用符號
                targetSpine.gameObject.SetActive(true);
                targetSpine.enabled = true;
                targetSpine.skeletonDataAsset = skeletonData;
                // Initialize(true) rebuilds the skeleton from the new data asset; clearing track 0
                // drops any animation left from the last emoji.
                targetSpine.Initialize(true);
                targetSpine.AnimationState.ClearTrack(0);

                targetRect.DOKill();
                // The layout rect starts at zero and springs to full size with an overshoot.
                targetRect.localScale = Vector3.zero;
                targetCanvasGroup.alpha = 1f;

                targetRect.DOScale(1f, EMOJI_SHOW_DURATION)
                    .SetEase(Ease.OutBack);

                // An animation missing from the skeleton, or a skeleton that failed to build,
                // gives a null entry and the error branch.
                var entry = targetSpine.Skeleton?.Data?.FindAnimation(animation) != null
                    ? targetSpine.AnimationState.SetAnimation(0, animation, false)
                    : null;

                if (entry != null)
                {
                    // 播放音效
                    PlayEmojiAudio(audioKey, targetAudioSource, token).Forget();
                    // Throws OperationCanceledException if the slot is replaced or cleared during
                    // the wait; the catch below swallows it, so the hide tween never starts for a
                    // cancelled show.
                    await UniTask.Delay(EMOJI_DISPLAY_DELAY_MS, cancellationToken: token);

                    // Shrinks the center rect, then resets the layout scale, alpha and Spine so
                    // the slot is invisible; SetLink ties the tween to this object's lifetime, and
                    // unlike HideEmoji the Spine object stays active.
                    targetCenter.DOScale(0, EMOJI_HIDE_DURATION)
                        .SetLink(gameObject)
                        .OnComplete(() =>
                        {
                            targetRect.localScale = Vector3.zero;
                            targetCanvasGroup.alpha = 0f;
                            targetSpine.enabled = false;

                            if (targetAudioSource != null && targetAudioSource.isPlaying)
                            {
                                targetAudioSource.Stop();
                            }
                        });
                }
                else
                {
                    Debug.LogError($"[CanvasEmoji] 無法播放動畫: {spineKey} / {animation}");
                    HideEmoji(isUserLocal);
                }
            }
            catch (System.OperationCanceledException)
            {
                // 取消操作時忽略
            }
        }

        private async UniTaskVoid PlayEmojiAudio(string audioKey, AudioSource audioSource, CancellationToken token)
        {
            if (audioSource == null)
            {
                return;
            }

            // Keys unknown to AddressablesManager are skipped silently, so emojis without a sound
            // still show.
            if (!AddressablesManager.ContainsKey(audioKey))
            {
                return;
            }

            var generation = _loadGeneration;
            // Reuses the shared load; generation and token are checked after it so a release,
            // replacement or clear during the load stops playback.
            var audioClip = await LoadSharedAsync<AudioClip>(_audioLoads, audioKey);
            if (generation != _loadGeneration)
            {
                return;
            }

            if (audioClip == null)
            {
                return;
            }

            // The null check after the await also catches an AudioSource destroyed meanwhile,
            // through Unity's overloaded equality.
            if (token.IsCancellationRequested || audioSource == null)
            {
                return;
            }

            // Settings are applied again at play time so changes to the effect toggle or volume
            // since InitializeUI take effect.
            ApplyAudioSetting(audioSource);
            audioSource.clip = audioClip;
            audioSource.Play();
        }

        private static void ApplyAudioSetting(AudioSource audioSource)
        {
            if (audioSource == null)
            {
                return;
            }

            var localConfig = LocalConfig.Inst.GetData();
            // GameEffect off mutes rather than stopping playback; the volume is copied as is.
            audioSource.mute = !localConfig.GameEffect;
            audioSource.volume = localConfig.GameEffectVolume;
        }

        private UniTask<T> LoadSharedAsync<T>(Dictionary<string, UniTask<T>> loads, string key)
            where T : Object
        {
            // The first caller for a key starts the load; Preserve lets the same UniTask be
            // awaited by several callers, which a plain UniTask does not allow.
            if (!loads.TryGetValue(key, out var task))
            {
                task = LoadAndTrackAsync(loads, key).Preserve();
                loads[key] = task;
            }

            return task;
        }

        private async UniTask<T> LoadAndTrackAsync<T>(Dictionary<string, UniTask<T>> loads, string key)
            where T : Object
        {
            // The generation at start decides whether this load still belongs to the dictionary
            // and set it would update.
            var generation = _loadGeneration;
            OperationResult<T> result;
            try
            {
                result = await AddressablesManager.LoadAssetAsync<T>(key);
            }
            catch
            {
                // After a release the dictionary was cleared and may hold a newer load for the
                // key, so the entry is removed only for the same generation.
                if (generation == _loadGeneration)
                {
                    loads.Remove(key);
                }

                throw;
            }

            // A failed or empty load returns null and is dropped from the dictionary so a later
            // request retries.
            if (!result.Succeeded || result.Value == null)
            {
                if (generation == _loadGeneration)
                {
                    loads.Remove(key);
                }

                return null;
            }

            // A load that finished after a release is freed at once unless a newer load already
            // recorded the key, and callers get null.
            if (generation != _loadGeneration)
            {
                if (!_loadedAssetKeys.Contains(key))
                {
                    AddressablesManager.ReleaseAsset(key);
                }

                return null;
            }

            // Recording the key is what makes the asset releasable later; the HashSet ignores a
            // repeat.
            _loadedAssetKeys.Add(key);
            return result.Value;
        }

        private void ReleaseLoadedAssets()
        {
            // Bumping first makes every load still in flight treat its result as stale.
            _loadGeneration++;
            foreach (var key in _loadedAssetKeys)
            {
                AddressablesManager.ReleaseAsset(key);
            }

            _loadedAssetKeys.Clear();
            // Clearing the task dictionaries forces fresh loads after release instead of handing
            // out finished tasks for freed assets.
            _spineLoads.Clear();
            _audioLoads.Clear();
        }

        private void HideEmoji(bool isMyEmoji)
        {
            // Tweens are killed on both the center and layout rects of the slot without completing
            // them, so a pending hide callback never runs.
            var targetRect = isMyEmoji ? _center1p : _center2p;
            var targetCenter = isMyEmoji ? _rectTransform1p : _rectTransform2p;
            var targetCanvasGroup = isMyEmoji ? _canvasGroup1p : _canvasGroup2p;
            var targetSpine = isMyEmoji ? _spine1p : _spine2p;
            var targetAudio = isMyEmoji ? _audioSource1p : _audioSource2p;

            // 安全地獲取 targetRect，檢查 null
            if (targetRect != null)
            {
                targetRect.DOKill();
            }

            // 安全地獲取 targetCenter，檢查 null
            if (targetCenter != null)
            {
                targetCenter.DOKill();
            }

            // 檢查 targetCanvasGroup
            if (targetCanvasGroup != null)
            {
                targetCanvasGroup.alpha = 0;
            }

            // 檢查 targetSpine
            if (targetSpine != null)
            {
                // Unlike the tweened hide, this also deactivates the Spine object, matching its
                // state after InitializeUI.
                targetSpine.enabled = false;
                targetSpine.gameObject.SetActive(false);
            }

            // 檢查 targetAudio
            if (targetAudio != null && targetAudio.isPlaying)
            {
                targetAudio.Stop();
            }
        }

        private void ClearAllEmoji()
        {
            // Cancelling both slots first stops pending delays, so no hide tween starts after the
            // slots are reset.
            _cts1p?.Cancel();
            _cts1p?.Dispose();
            _cts1p = null;
            _cts2p?.Cancel();
            _cts2p?.Dispose();
            _cts2p = null;

            HideEmoji(true);
            HideEmoji(false);
        }
    }
}
