/*
 * Shows a rank or score-level badge before and after a result. SetData stores the two point totals
 * and sprites, then classifies the change as upgrade, downgrade or none by comparing the table IDs
 * the totals map to. RefreshBefore shows the old sprite. ShowAfter plays a class-up or class-down
 * Spine animation with a sound, switching the Image to the new sprite after a delay and again when
 * the animation completes. When the level did not change, the new sprite is shown at once, with no
 * animation or sound. Initialization calls Reset, which clears the change type, so it must run
 * before SetData.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using QUAMEDOR;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Utility
{
    public class ResultImagePointLevelActor : MonoBehaviour
    {
        #region 常數

        private const string AnimClassUp = "class_up_top";           // 分數上升動畫
        private const string AnimClassDown = "class_down_top";        // 分數下降動畫
        private const int UpgradeSwitchDelayMs = 500;                   // 升級時切換圖片佔時間
        private const int DowngradeSwitchDelayMs = 250;                 // 降級時切換圖片佔時間

        #endregion

        #region 變數

        private Image _imgPointLevel;                   // 等級圖片
        private SkeletonGraphic _spinePointLevel;        // Spine等級動畫
        private int _beforePoint;                           // 之前的積分
        private int _afterPoint;                            // 之後的積分
        private Sprite _spriteCurrent;                       // 當前等級圖片
        private Sprite _spriteNext;                          // 新等級圖片

        /// <summary>
        /// Set only by DetermineLevelChangeType and put back to None by Reset;
        /// PlayLevelChangeAnimation reads it to choose a branch.
        /// </summary>
        private LevelChangeType _levelChangeType;
        private bool _isAnimationComplete;

        /// <summary>
        /// Lookup cache passed to Utilities.Select when finding the Spine child; it is readonly, so
        /// the same dictionary instance is kept for the object's lifetime.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        #endregion

        #region 初始化

        public void Initialization()
        {
            InitializeUI();
            Reset();
        }

        /// <summary>
        /// Both sprites default to null. A null spriteCurrent hides the badge in RefreshBefore, and
        /// a null spriteNext keeps the existing sprite when the new level is shown.
        /// </summary>
        public void SetData(int beforePoint, int afterPoint, Sprite spriteCurrent = null, Sprite spriteNext = null)
        {
            _beforePoint = beforePoint;
            _afterPoint = afterPoint;
            _spriteCurrent = spriteCurrent;
            _spriteNext = spriteNext;

            // 在設置數據時就判斷狀態
            DetermineLevelChangeType();
        }

        #endregion

        #region 對外方法

        /// <summary>
        /// 設置標題前圖片
        /// </summary>
        public void RefreshBefore()
        {
            if (_spriteCurrent != null)
            {
                _imgPointLevel.gameObject.SetActive(true);
                _imgPointLevel.sprite = _spriteCurrent;
            }
            else
            {
                _imgPointLevel.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// 設置標題後圖片
        /// </summary>
        public void ShowAfter()
        {
            PlayLevelChangeAnimation();
        }

        /// <summary>
        /// 播放對應的動畫並更新等級圖片
        /// </summary>
        public void PlayLevelChangeAnimation()
        {
            // Without the Spine child nothing happens at all, not even the plain sprite update of
            // the None case.
            if (_spinePointLevel == null)
            {
                Debug.LogWarning("_spinePointLevel 未初始化");
                return;
            }

            _isAnimationComplete = false;

            switch (_levelChangeType)
            {
                case LevelChangeType.Upgrade:
                    PlayClassUpSound();
                    PlayUpgradeAnimation();
                    break;

                case LevelChangeType.Downgrade:
                    PlayClassDownSound();
                    PlayDowngradeAnimation();
                    break;

                // None, and any other value, just show the new sprite immediately.
                case LevelChangeType.None:
                default:
                    UpdateToNewLevel();
                    break;
            }
        }

        /// <summary>
        /// 播放積分上升動畫
        /// </summary>
        public void PlayUpgradeAnimation()
        {
            if (_spinePointLevel == null) return;

            _spinePointLevel.gameObject.SetActive(true);
            _spinePointLevel.AnimationState.SetAnimation(0, AnimClassUp, loop: false);
            // The timed swap runs alongside the Spine animation: 500 ms in, the Image shows the
            // next sprite while the animation is still playing, and OnAnimationComplete sets it
            // once more when the track ends.
            UpdateToNewLevelDelay(UpgradeSwitchDelayMs).Forget();

            // The handler is added on the AnimationState rather than on the TrackEntry, and it
            // removes itself in OnAnimationComplete, so each subscription lasts until the next
            // completion on this state.
            _spinePointLevel.AnimationState.Complete += OnAnimationComplete;
        }

        /// <summary>
        /// 播放積分下降動畫
        /// </summary>
        public void PlayDowngradeAnimation()
        {
            if (_spinePointLevel == null) return;

            _spinePointLevel.gameObject.SetActive(true);
            _spinePointLevel.AnimationState.SetAnimation(0, AnimClassDown, false);
            UpdateToNewLevelDelay(DowngradeSwitchDelayMs).Forget();
            _spinePointLevel.AnimationState.Complete += OnAnimationComplete;
        }

        public void Reset()
        {
            // Only the current sprite and the change state are cleared; _spriteNext and the point
            // totals keep their last values until SetData.
            _spriteCurrent = null;
            _levelChangeType = LevelChangeType.None;
            _isAnimationComplete = false;
            if (_spinePointLevel != null)
            {
                _spinePointLevel.gameObject.SetActive(false);
            }
        }

        #endregion

        #region 私有方法

        private void InitializeUI()
        {
            _imgPointLevel = this.gameObject.GetComponent<Image>();

            // Finds the child named spine_PointLevel and takes its SkeletonGraphic; the child
            // starts hidden and is shown only while a change animation plays.
            _spinePointLevel = Utilities.Select(RootTransformCache, transform, "spine_PointLevel").
                GetComponent<SkeletonGraphic>();
            if (_spinePointLevel != null)
            {
                _spinePointLevel.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// 判斷升級或降級狀態
        /// </summary>
        private void DetermineLevelChangeType()
        {
            // Table IDs are compared, not raw points. If 1200 and 1350 points map to the same
            // SCORE_ID in Texas, the result is None. For game types other than Texas, DouNiu and
            // FriendRank both IDs are 0, so the result is always None.
            int scoreBefore = GetScore(_beforePoint);
            int scoreAfter = GetScore(_afterPoint);

            if (scoreAfter > scoreBefore)
            {
                _levelChangeType = LevelChangeType.Upgrade;
            }
            else if (scoreAfter < scoreBefore)
            {
                _levelChangeType = LevelChangeType.Downgrade;
            }
            else
            {
                _levelChangeType = LevelChangeType.None;
            }
        }

        /// <summary>
        /// 動畫播放完成回調（升級/降級）
        /// </summary>
        private void OnAnimationComplete(TrackEntry trackEntry)
        {
            _isAnimationComplete = true;

            _spinePointLevel.gameObject.SetActive(false);
            UpdateToNewLevel();

            // Removing itself here keeps later completions on this AnimationState from running the
            // handler again.
            _spinePointLevel.AnimationState.Complete -= OnAnimationComplete;
        }

        /// <summary>
        /// 延遲更新圖片
        /// </summary>
        private async UniTaskVoid UpdateToNewLevelDelay(int delayMs = 500)
        {
            // Destroying this object cancels the wait, and the sprite is then left unchanged.
            await UniTask.Delay(delayMs, cancellationToken: this.GetCancellationTokenOnDestroy());

            UpdateToNewLevel();
        }

        /// <summary>
        /// 更新等級圖片
        /// </summary>
        private void UpdateToNewLevel()
        {
            // The Image is activated even when _spriteNext is null, in which case it shows
            // whatever sprite it already had.
            _imgPointLevel.gameObject.SetActive(true);
            if (_spriteNext != null)
            {
                _imgPointLevel.sprite = _spriteNext;
            }
        }

        private int GetScore(int score)
        {
            // DouNiu and FriendRank look the points up in the current season's rank table, while
            // Texas uses the score table.
            switch (CacheData.Inst.GetCardGameType())
            {
                case CardGameType.Texas:
                    return ScoreTable.Inst.FindDataByScore(score).SCORE_ID;
                case CardGameType.DouNiu:
                case CardGameType.FriendRank:
                    return RankTable.Inst.FindDataByScore(RankTable.Inst.GetCurrentSeasonID(), score).RANK_ID;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// 分數上升音效
        /// </summary>
        private void PlayClassUpSound()
        {
            SoundEvent.Trigger(SoundEventType.Play, SceneType.Result, SoundStateType.Resource, "victory_class_levelup");
        }

        /// <summary>
        /// 分數下降音效
        /// </summary>
        private void PlayClassDownSound()
        {
            SoundEvent.Trigger(SoundEventType.Play, SceneType.Result, SoundStateType.Resource, "victory_degrade");
        }

        #endregion
    }
}
