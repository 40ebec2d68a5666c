/*
 * Shows whether one lobby feature is unlocked. Refresh reads the cached system condition flags and
 * passes the relevant one to LockStatus. LockStatus greys or restores the configured images, texts
 * and skeletons and drives a lock overlay whose Spine skeleton loops "lock_loop" while locked and
 * plays "open" once before hiding. Three flags coordinate this: _isUnlock holds the state,
 * _playingUnlock spans the open animation until its Complete callback, and _pendingUnlockShow
 * defers the Character unlock during a guide until PlayUnlockShow runs. IsUnlockShowFinished lets
 * callers wait until the overlay is gone.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Spine;
using Spine.Unity;
using Utility.Singleton;


namespace Utility
{
	public class LockSystemActor: MonoBehaviour
	{
        public LockSystemActorType Type;
		[SerializeField] private List<Image> _grayImage;
        [SerializeField] private List<Text> _grayText;
        [SerializeField] private List<SkeletonGraphic> _graySkeleton;		
        [SerializeField] private GameObject _objLock;
        /// <summary>
        /// Original text colors, index-aligned with _grayText and captured once on the first
        /// SetGrayText call so that unlocking can restore them.
        /// </summary>
        private Color[] _grayTextOriginColors;

		private const string LockLoopAnimationName = "lock_loop";
		private const string UnlockAnimationName = "open";

        private bool _isUnlock;
        /// <summary>
        /// True from starting the "open" animation until its Complete callback. While set,
        /// LockStatus leaves hiding the overlay to that callback.
        /// </summary>
        private bool _playingUnlock;
        /// <summary>
        /// Set when an unlock happened during a guide before the lock overlay was visible;
        /// PlayUnlockShow consumes it.
        /// </summary>
        private bool _pendingUnlockShow;
        private SkeletonGraphic _lockSpine;
        /// <summary>
        /// Kept separate from _lockSpine being null, so a lock object without a skeleton is
        /// searched only once.
        /// </summary>
        private bool _lockSpineSearched;

        /// <summary>
        /// 狀態是否解鎖
        /// </summary>
        public bool GetUnlockStatus()
        {
            return _isUnlock;
        }

        /// <summary>
        /// 解鎖展示是否已結束（或未開始/已跳過）
        /// </summary>
        public bool IsUnlockShowFinished()
        {
            // With no lock overlay there is nothing to animate, so the show counts as finished.
            if (_objLock == null)
            {
                return true;
            }

            if (_playingUnlock || _pendingUnlockShow)
            {
                return false;
            }

            // Once nothing is playing or pending, the show is finished exactly when the overlay is
            // no longer active in the hierarchy.
            return !_objLock.activeInHierarchy;
        }

        /// <summary>
        /// 刷新鎖定狀態
        /// </summary>

        public void Refresh()
        {
            // The After snapshot wins over Before when both exist; with neither present the actor
            // keeps its current state. Types whose case does nothing, such as Mail or Ranking, are
            // never changed by Refresh.
            if (Singleton<CacheData>.Inst.SystemConditionInfo_Before != null || Singleton<CacheData>.Inst.SystemConditionInfo_After != null)
            {
                SystemConditionInfo data = null;
                if (Singleton<CacheData>.Inst.SystemConditionInfo_After != null)
                {
                    data = Singleton<CacheData>.Inst.SystemConditionInfo_After;
                }
                else
                {
                    data = Singleton<CacheData>.Inst.SystemConditionInfo_Before;
                }

                switch (Type)
                {
                    case LockSystemActorType.MainBattle:
                        break;
                    case LockSystemActorType.Plot:
                        LockStatus(data.ChapterCharacter);
                        break;
                    case LockSystemActorType.Gacha:
                        LockStatus(data.GachaPool);
                        break;
                    case LockSystemActorType.Character:
                        LockStatus(data.CharacterList.Main);
                        break;
                    case LockSystemActorType.Announcement:
                        break;
                    case LockSystemActorType.Mall:
                        LockStatus(data.Store);
                        break;
                    case LockSystemActorType.Mail:
                        break;
                    case LockSystemActorType.Friends:
                        break;
                    case LockSystemActorType.Ranking:
                        break;
                    case LockSystemActorType.Battle:
                        LockStatus(data.CardRoomType0);
                        break;
                    case LockSystemActorType.BattlePass:
                        LockStatus(data.PassTicket);                 
                        break;
                    case LockSystemActorType.Achievement:
                        break;
                    case LockSystemActorType.Record:
                        break;
                    case LockSystemActorType.FirstReserve:
                        LockStatus(data.FirstReserve);                                                   
                        break;
					case LockSystemActorType.Tiro:
						LockStatus(data.NewbieTraining);
						break;
					case LockSystemActorType.AccountUpLv:
						LockStatus(data.CampusTour);						
						break;
					case LockSystemActorType.ModeType:
						LockStatus(data.CardRoomType5);						
						break;
					default:

						break;
                }
            }            
        }

        /// <summary>
        /// 外部結算剛結束時觸發解鎖展示
        /// </summary>
        public void PlayUnlockShow()
        {
            // Does nothing unless LockStatus deferred an unlock show, and clears the flag first,
            // so repeated calls play it at most once.
            if (!_pendingUnlockShow || _objLock == null)
            {
                return;
            }

            _pendingUnlockShow = false;
            PlayUnlockThenClose();
        }

		/// <summary>
		/// 狀態顯現
		/// </summary>
		/// <param name="isUnlock"> 狀態是否解鎖 </param>
        private void LockStatus(bool isUnlock)
        {
            // The previous state separates a fresh unlock, which plays the open animation, from a
            // repeated refresh of an already unlocked actor, which just hides the overlay.
            var wasUnlock = _isUnlock;
            _isUnlock = isUnlock;

            // Grey tinting is applied even when there is no lock overlay.
            SetGrayImage();
            SetGrayText();
            SetGraySkeleton();

            if (_objLock == null)
            {
                return;
            }

            if (!isUnlock)
            {
                // Relocking cancels any pending show. An open animation still running will not
                // hide the overlay, because its callback checks _isUnlock.
                _playingUnlock = false;
                _pendingUnlockShow = false;
                ShowLock();
                return;
            }

            if (!wasUnlock)
            {
                // 新手引導期間角色鎖尚未顯示時，延後由外部觸發解鎖展示
                if (Type == LockSystemActorType.Character &&
                    Singleton<CacheData>.Inst.IsGuideRunning &&
                    !_objLock.activeInHierarchy)
                {
                    // The overlay is kept visible in its locked loop so that the later
                    // PlayUnlockShow has something to animate.
                    _pendingUnlockShow = true;
                    ShowLock();
                    return;
                }

                PlayUnlockThenClose();
            }
            else if (_pendingUnlockShow)
            {
                // During the guide the deferred overlay stays visible for PlayUnlockShow. Once the
                // guide has stopped, the pending show is dropped and the overlay is simply hidden.
                if (!Singleton<CacheData>.Inst.IsGuideRunning)
                {
                    _pendingUnlockShow = false;
                    _objLock.SetActive(false);
                }
            }
            else if (!_playingUnlock)
            {
                // Already unlocked with no animation playing: just make sure the overlay is
                // hidden.
                _objLock.SetActive(false);
            }
        }

        public void ShowLock()
        {
            _objLock.SetActive(true);

            var spine = GetLockSpine();
            if (spine == null || spine.AnimationState == null)
            {
                return;
            }

            // If track 0 is already looping lock_loop it is left alone, so repeated ShowLock calls
            // do not restart the animation.
            var current = spine.AnimationState.GetCurrent(0);
            if (current != null && current.Animation != null && current.Animation.Name == LockLoopAnimationName)
            {
                return;
            }

            // Skeletons whose data has no lock_loop animation are shown as they are.
            if (FindAnimationInData(spine, LockLoopAnimationName) != null)
            {
                spine.AnimationState.SetAnimation(0, LockLoopAnimationName, true);
            }
        }

        private void PlayUnlockThenClose()
        {
            var spine = GetLockSpine();
            // The open animation plays only when it exists and the overlay is active in the
            // hierarchy; otherwise the overlay is hidden at once without animation.
            var hasPlayableUnlock = spine != null &&
                                    spine.AnimationState != null &&
                                    _objLock.activeInHierarchy &&
                                    FindAnimationInData(spine, UnlockAnimationName) != null;
            if (!hasPlayableUnlock)
            {
                _objLock.SetActive(false);
                return;
            }

            _playingUnlock = true;
            var entry = spine.AnimationState.SetAnimation(0, UnlockAnimationName, false);
            // The callback hides the overlay only if the actor is still unlocked, so a relock
            // during the animation keeps the lock shown.
            entry.Complete += (_) =>
            {
                _playingUnlock = false;
                if (_objLock != null && _isUnlock)
                {
                    _objLock.SetActive(false);
                }
            };
        }

        private SkeletonGraphic GetLockSpine()
        {
            if (!_lockSpineSearched)
            {
                _lockSpineSearched = true;
                // Passing true includes inactive children, so the skeleton is found even while the
                // lock overlay is hidden.
                _lockSpine = _objLock != null ? _objLock.GetComponentInChildren<SkeletonGraphic>(true) : null;
                if (_lockSpine != null && FindAnimationInData(_lockSpine, LockLoopAnimationName) != null)
                {
                    // Making lock_loop the starting animation lets the skeleton begin looping when
                    // the overlay is activated again.
                    _lockSpine.startingAnimation = LockLoopAnimationName;
                    _lockSpine.startingLoop = true;
                }
            }

            return _lockSpine;
        }

        private static Spine.Animation FindAnimationInData(SkeletonGraphic spine, string animationName)
        {
            // Returns null when there is no data asset or no animation of that name; callers treat
            // that as nothing to play.
            var skeletonData = spine.skeletonDataAsset != null ? spine.skeletonDataAsset.GetSkeletonData(true) : null;
            return skeletonData?.FindAnimation(animationName);
        }

        /// <summary>
        /// 鎖定影像
        /// </summary>
        private void SetGrayImage()
        {
            if (_grayImage != null)
            {
                foreach (var img in _grayImage)
                {
                    if (!_isUnlock)
                    {
                        // Locked images are tinted dark grey (0.2 per channel); unlocked ones
                        // return to plain white rather than to a saved color.
                        img.color = new Color(0.2f, 0.2f, 0.2f, 1f);
                    }
                    else
                    {
                        img.color = new Color(1f, 1f, 1f, 1f);
                    }
                }
            }
        }

        /// <summary>
        /// 鎖定文字
        /// </summary>
        private void SetGrayText()
        {
            if (_grayText != null)
            {
                // Captured before any tinting in this method, so the saved colors are the ones set
                // in the scene.
                CacheGrayTextOriginColors();
                for (int i = 0; i < _grayText.Count; i++)
                {
                    if (_grayText[i] == null)
                        continue;

                    if (!_isUnlock)
                    {
                        _grayText[i].color = Color.gray;
                    }
                    else
                    {
                        // Restores the color captured for the same index.
                        _grayText[i].color = _grayTextOriginColors[i];
                    }
                }
            }
        }

        /// <summary>
        /// 記錄場景上文字的原始色，解鎖時還原
        /// </summary>
        private void CacheGrayTextOriginColors()
        {
            if (_grayTextOriginColors != null)
                return;

            _grayTextOriginColors = new Color[_grayText.Count];
            for (int i = 0; i < _grayText.Count; i++)
            {
                // Null entries get white as a placeholder so indices stay aligned with _grayText.
                _grayTextOriginColors[i] = _grayText[i] != null
                    ? _grayText[i].color
                    : Color.white;
            }
        }


        /// <summary>
        /// 鎖定骨架
        /// </summary>
        private void SetGraySkeleton() {
            if(_graySkeleton != null) {
                foreach(var spine in _graySkeleton) {
                    if (!_isUnlock) {                        
                        // Skeletons use mid grey when locked and plain white when unlocked.
                        spine.color = Color.gray;
                    }
                    else {
                        spine.color = Color.white;
                    }
                }
            }
        }

        /// <summary>
        /// 顯示訊息用途
        /// </summary>
        /// <param name="content"> 訊息內容 </param>
        public async UniTaskVoid Message(string content)
        {
            // Without a registered CanvasMessageBox the message is skipped.
            var canvasMsgBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            if (canvasMsgBox == null)
			{
                return;
            }            

            // Shows an OK window with an empty title and awaits its result.
            await canvasMsgBox.ShowOKWindowResult("", content, false);	
        }

        /// <summary>
        /// 解鎖用途
        /// </summary>
        public void Unlock()
        {
            // Forces the unlocked look at once, with no open animation, and leaves the pending and
            // playing flags as they are.
            _isUnlock = true;
            SetGrayImage();
            SetGrayText();
            SetGraySkeleton();
            _objLock.SetActive(false);
        }
    }
}
