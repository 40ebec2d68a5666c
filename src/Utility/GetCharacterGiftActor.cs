/*
 * Plays a character-appearance animation. It loads the character's Spine data asynchronously,
 * plays a light effect and the character's start animation, then switches to a looping animation
 * while tweening to a target RectTransform, and finally hides and returns to the start point. A
 * new Play first delivers the previous onComplete and bumps a version, so callbacks from an older
 * load or animation return early. The stored onComplete is invoked only through FinishPlay, which
 * clears it first so each callback fires at most once.
 */
using System;
using DG.Tweening;
using Spine;
using Spine.Unity;
using UnityEngine;
using Utility;

namespace Utility
{
    public class GetCharacterGiftActor : MonoBehaviour
    {
        private const float MoveDuration = 0.5f;
        /// <summary>
        /// Asset and animation names use the last three characters of the ID: 10023 gives "023",
        /// while 7 stays "7".
        /// </summary>
        private const int SPRITE_NAME_SUFFIX_LENGTH = 3;
        [SerializeField] private CanvasGroup _canvasGroup;

        [Header("位置（Inspector 暫定，後續可改）")]
        [Tooltip("演出起始位置；播放時物件會被搬到此點，結束後也會 reset 回此點。")]
        [SerializeField] private Vector3 _startPoint;
       
        [SerializeField] private SkeletonGraphic _spineLight;
        [SerializeField] private SkeletonGraphic _spineCharacter;
        private Tween _moveTween;
        /// <summary>
        /// Callback of the current run, invoked and cleared by FinishPlay.
        /// </summary>
        private System.Action _pendingComplete;
        private int _playVersion;

        public bool IsPlaying { get; private set; }

        /// <summary>初始化時隱藏演出元件（起始狀態透明、spine freeze）。</summary>
        public void Initialize()
        {
            Hide();
        }

        /// <summary>
        /// Disabling invalidates pending loads and animation callbacks but still delivers the
        /// pending onComplete.
        /// </summary>
        private void OnDisable()
        {
            KillTween();
            IsPlaying = false;
            _playVersion++;
            FinishPlay();
        }

        /// <summary>顯示演出（透明度 1、spine 解除 freeze）。</summary>
        public void Show()
        {
            _canvasGroup.alpha = 1f;
            SetSpineFreeze(false);
        }

        /// <summary>隱藏演出（透明度 0、spine freeze）。</summary>
        public void Hide()
        {
            _canvasGroup.alpha = 0f;
            SetSpineFreeze(true);
        }

        /// <summary>
        /// 循序演出：依序播 {spriteName}_star（非循環）→
        /// {spriteName}_loop（循環）並滑動到目標節點，
        /// 結束後隱藏、回到起點再呼叫 onComplete。
        /// </summary>
        public void Play(RectTransform targetRect, int characterID, System.Action onComplete)
        {
            // Without a target the callback runs at once and nothing plays.
            if (targetRect == null)
            {
                Debug.LogError("[GetCharacterGiftActor] 目標節點未設定");
                onComplete?.Invoke();
                return;
            }
            transform.localPosition = _startPoint;
            KillTween();
            // Delivers the previous run's callback before the new one is stored.
            FinishPlay();
            _pendingComplete = onComplete;

            int version = ++_playVersion;
            string characterSpriteName = string.Format("{0}", characterID);
            string spriteName = characterSpriteName.Length >= SPRITE_NAME_SUFFIX_LENGTH
                ? characterSpriteName.Substring(characterSpriteName.Length - SPRITE_NAME_SUFFIX_LENGTH)
                : characterSpriteName;
            // The version check discards results when Play or a disable happened during loading.
            // Null data ends the run without showing anything.
            SpineCacheData.Inst.LoadData($"{spriteName}_exclusive_deals_SkeletonData", (SkeletonDataAsset data) =>
            {
                if (version != _playVersion) return;
                if (data != null)
                {
                    IsPlaying = true;
                    Show();   

                SoundEvent.Trigger(SoundEventType.PlaySE, SceneType.MainMenu, SoundStateType.Walkin_Halloween, "lobby_character_appear");

                    _spineCharacter.skeletonDataAsset = data;
                    _spineCharacter.Initialize(true);
                    string anim = spriteName + "_star";
                    // A missing start animation hides the object and finishes at once, so the
                    // callback still fires.
                    if (_spineCharacter.Skeleton.Data.FindAnimation(anim) == null)
                    {
                        Debug.LogError("[GetCharacterGiftActor] 找不到動畫 " + anim);
                        Hide();
                        IsPlaying = false;
                        FinishPlay();
                        return;
                    }

                    TrackEntry startEntry = _spineCharacter.AnimationState.SetAnimation(0, anim, false);
                    // When the start animation ends, the looping animation takes over and the move
                    // begins, with the target measured at that moment.
                    startEntry.Complete += (TrackEntry _) =>
                    {
                        if (version != _playVersion) return;
                        _spineCharacter.AnimationState.SetAnimation(0, spriteName + "_loop", true);

                        // 滑動到目標節點
                        Vector3 localTarget = GetLocalTarget(targetRect);
                        _moveTween = transform.DOLocalMove(localTarget, MoveDuration)
                            .SetLink(gameObject)
                            .OnComplete(() =>
                            {
                                Hide();
                                _moveTween = null;
                                IsPlaying = false;
                                transform.localPosition = _startPoint;
                                FinishPlay();
                            });
                    };
                    //重新初始化光的動畫
                    _spineLight.AnimationState.ClearTracks();
                    _spineLight.Initialize(true);
                    _spineLight.AnimationState.SetAnimation(0, "light", false);
                }
                else
                {
                    FinishPlay();
                }
            }, true);
        }

        private void KillTween()
        {
            if (_moveTween == null) return;
            _moveTween.Kill();
            _moveTween = null;
        }

        private void FinishPlay()
        {
            var callback = _pendingComplete;
            _pendingComplete = null;
            callback?.Invoke();
        }
        /// <summary>
        /// 演出期間解除 / 重新 freeze spine（演出時解除、演出結束後 freeze）。
        /// </summary>
        private void SetSpineFreeze(bool freeze)
        {
            if (_spineCharacter != null) _spineCharacter.freeze = freeze;
            if (_spineLight != null) _spineLight.freeze = freeze;
        }

        /// <summary>以目標節點 Rect 中心為目標；轉換為此物件父層的 local 座標。</summary>
        private Vector3 GetLocalTarget(RectTransform targetRect)
        {
            Vector3 worldTarget = targetRect.TransformPoint(targetRect.rect.center);
            Transform parent = transform.parent;
            if (parent == null) return worldTarget;
            return parent.InverseTransformPoint(worldTarget);
        }
    }
}
