/*
 * Manages a stack of pooled modal message boxes on one canvas. Every public Show helper ends in
 * BuildMessageBox, which takes a box from a static pool, styles the shared background cover, fills
 * in the content and can play a popup sound. The async Result variants wait for the box's reply
 * and pass the box to Close, so callers get a BoxResult after the box is back in the pool. Close
 * and CloseAll keep the canvas, the background-close binding and the dismiss hints in step with
 * the boxes still in use, and treat the last in-use entry as the top. The pool and the initialized
 * flag are static and only InitializeUI sets them, so any build before that logs an error and
 * returns null.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Random = System.Random;

namespace Utility
{
    public class CanvasMessageBox : BaseUIController, IEventListener<BackEvent>, IEventListener<LobbyEvent>
    {
        // Field
        private static bool         _isInitialize              = false;
        /// <summary>
        /// Passed to the pool as its size argument when InitializeUI creates it.
        /// </summary>
        [SerializeField] private int boxCount                  = 5;
        /// <summary>
        /// Prefab the pool clones; if it is left unassigned, the pool is never created and
        /// _isInitialize stays false, so every BuildMessageBox call logs an error and returns null.
        /// </summary>
        [SerializeField] private GameObject _messageBox;
        private GameObject _messageBoxTarget;
        
        /// UI
        private static ObjectPool<MessageBox>          _messageBoxPool;
        /// <summary>
        /// Full-screen background actor shared by all boxes; each spawned box gets a reference to
        /// it, and its close callback is rebound to the top box when one closes.
        /// </summary>
        private BackgroundCloseActor BackgroundCloseFullScreenScaler;
        private Image _imgCover;
        /// <summary>
        /// Captured from the cover image at initialization, so ApplyCoverStyle can restore the
        /// normal look after a library or friend style has changed it.
        /// </summary>
        private Sprite _defaultCoverSprite;
        private Color _defaultCoverColor;
        /// <summary>
        /// Tint for the library style, which also removes the cover sprite.
        /// </summary>
        private static readonly Color LibraryCoverColor = new Color32(27, 47, 58, 184);

        // Event
        public void OnEventTrigger(BackEvent events)
        {
            // Only the close-message-box back event clears the stack; other back event types are
            // ignored here.
            if (events.Type == BackEventType.CloseMessageBox)
            {
                CloseAll();
            }
        }
        
        public void OnEventTrigger(LobbyEvent events)
        {
            // Returning to the lobby clears every open box, so no box stays open there.
            if(events.Type == LobbyEventType.OnBackLobby)
            {
                CloseAll();
            }
        }
        
        #region Method

        /// <summary>
        /// Title-less two-button window: confirm and cancel are shown and close is hidden, sound
        /// always plays, and the store, store-tip, library and friend styles are off.
        /// </summary>
        public MessageBox ShowSubmitWindow(string content, string cancel = "", string confirm = "", bool isError = false, string tipKey = "")
        {
            return BuildMessageBox("", content, cancel, confirm, false, true, true, true, false, false, isError, tipKey);
        }

        /// <summary>
        /// Same button layout as the short overload, but every style flag is passed through.
        /// </summary>
        public MessageBox ShowSubmitWindow(string title, string content, string cancel, string confirm, bool isPlaySound = true, bool isStore = false, bool isStoreTip = false, bool isError = false, string tipKey = "", bool isLibrary = false, bool isFriend = false)
        { 
            return BuildMessageBox(title, content, cancel, confirm, false, true, true, isPlaySound, isStore, isStoreTip, isError, tipKey, isLibrary, isFriend);
        }
          
        /// <summary>
        /// Single-button window: only confirm is shown, both labels are empty, and sound always
        /// plays.
        /// </summary>
        public MessageBox ShowOKWindow(string title="", string content = "", bool isStore = false, bool isError = false, string tipKey = "", bool isFriend = false)
        {                                                                     
            return BuildMessageBox(title, content, "", "", false, true, false, true, isStore, false, isError, tipKey, false, isFriend);
        }
        
        /// <summary>
        /// UniTask Mode
        /// </summary>
        public async UniTask<MessageBox.BoxResult> ShowSubmitWindowResult(string title = "", string content = "",  string cancel = "", string confirm = "", bool isPlaySound = true, bool isStore = false, bool isStoreTip = false, bool isError = false, string tipKey = "", bool isLibrary = false, bool isFriend = false)
        {
            var box = ShowSubmitWindow(title, content,  cancel, confirm, isPlaySound, isStore, isStoreTip, isError, tipKey, isLibrary, isFriend);
            // Close runs only after the reply arrives, so the box stays on the stack while it is
            // awaited; Close then resets it, returns it to the pool and hides the canvas if no box
            // is left.
            var r = await box.GetReplyAsync();
            Close(box);
            return r;
        }
        
        public async UniTask<MessageBox.BoxResult> ShowOKWindowResult(string title="", string content = "", bool isFriend = false)
        {
            // Plain OK window with the store and error flags off, awaited and closed the same way
            // as the submit variant.
            MessageBox box = ShowOKWindow(title, content, false, false, "", isFriend);
            var r = await box.GetReplyAsync();
            Close(box);
            return r;
        }
        
        /// <summary>
        ///  UniTask Mode
        /// </summary>
        public async UniTask<MessageBox.BoxResult> ShowOKWindowResult(string title, string content, string confirm)
        {
            // Calls BuildMessageBox directly because ShowOKWindow has no parameter for a custom
            // confirm label.
            MessageBox box = BuildMessageBox(title, content, "", confirm, false, true, false, true, false, false, false, "", false, false);
            var r = await box.GetReplyAsync();
            Close(box);
            return r;
        }
        
        /// <summary>
        /// UniTask Mode
        /// </summary>
        public async UniTask<MessageBox.BoxResult> ShowStoreOKWindowResult(string title="", string content = "")
        {
            // Same flow as ShowOKWindowResult, but with the store style on.
            MessageBox box = ShowOKWindow(title, content, true);
            var r = await box.GetReplyAsync();
            Close(box);
            return r;
        }

        public MessageBox ShowSystemInfoWindow(string content)
        {
            // An info window shows only the close button; confirm and cancel are both hidden.
            return BuildMessageBox("", content, "", "", true, false, false, true);
        }
        
        public MessageBox ShowSystemInfoWindow(string title, string content)
        {
            return BuildMessageBox(title, content, "", "", true, false, false, true, false, false, false, "", false, false);
        }

        public async UniTask<MessageBox.BoxResult> ShowSystemInfoResult(string title="", string content = "")
        {
            // The title and content overload is used, so the default empty title still goes
            // through the full argument list.
            MessageBox box = ShowSystemInfoWindow(title, content);
            var r = await box.GetReplyAsync();
            Close(box);
            return r;
        }

        public MessageBox BuildMessageBox(string  title, 
                                          string  body, 
                                          string  cancel, 
                                          string  confirm, 
                                          bool    showBtnClose,
                                          bool    showBtnConfirm,
                                          bool    showBtnCancel,
                                          bool    isPlaySound = true, 
                                          bool    isStore = false,
                                          bool    isStoreTip = false,
                                          bool    isError = false, 
                                          string  tipKey = "",
                                          bool    isLibrary = false,
                                          bool    isFriend = false)
        {
            // Guards against use before InitializeUI has built the pool; callers get null in that
            // case.
            if (!_isInitialize)
            {
                Debug.LogError($"The MessageBoxMGR has not been initialized!");
                return null;
            }
            
            /// Show Canvas!
            ShowCanvas();

            /// Set Box
            MessageBox box = _messageBoxPool.Spawn();
            // Moving the box to the last sibling draws it above the boxes already open under the
            // same parent.
            box.transform.SetAsLastSibling();
            box.BackgroundCloseFullScreenScaler = BackgroundCloseFullScreenScaler;
            // A friend box supplies its own cover sprite; otherwise null lets ApplyCoverStyle pick
            // the library or default look. The cover is shared, so the newest box decides how it
            // looks.
            ApplyCoverStyle(isLibrary, isFriend ? box.friendCover : null);
            box.SetContent(title, body, cancel, confirm, showBtnClose, showBtnConfirm, showBtnCancel, isStore, isStoreTip, isError, tipKey, isLibrary, isFriend);
            box.gameObject.SetActive(true);
            // Recomputed after activation so the new box, as the last in-use entry, gets the
            // dismiss hint and the background flash state.
            RefreshCloseHint();
                    
            /// 播放音效
            if (isPlaySound)
            {
                // Runs for every box unless isPlaySound is false, including boxes that are not
                // errors, always with the same clip key.
                SoundEvent.Trigger(SoundEventType.PlayClip, SceneType.All, SoundStateType.BeforePush, "ErrorPopup", false, false, 0, 0, false, null);
            }
            
            return box;
        }

        public void Close(MessageBox box)
        {
            // Reset happens before the despawn so that a reused box carries none of its old state.
            box.ResetData();
            _messageBoxPool.Despawn(box);
            List<ObjectPool<MessageBox>.PoolObjectData> boxList = _messageBoxPool.GetInUsePoolList();
            if (boxList.Count == 0) { HideCanvas(); }
            // If boxes remain, the last in-use entry becomes the new top and gets the
            // background-close callback; if none remain, the canvas is hidden and the callback is
            // cleared.
            BindBackgroundClose(boxList.Count > 0 ? boxList[boxList.Count - 1].typeObj : null);
            RefreshCloseHint();
        }

        public void CloseAll()
        {
            // Each box's data is reset before ResetPoolAll returns all of them to the pool at
            // once.
            foreach (var box in _messageBoxPool.GetInUsePoolList())
            {
                box.typeObj.ResetData();
            }
            _messageBoxPool.ResetPoolAll();
            BindBackgroundClose(null);

            // With no box left, the flash and the hint suppression are ended directly, which is
            // what RefreshCloseHint does for an empty stack.
            BackgroundCloseFullScreenScaler?.StopFlash();
            CloseHintSuppression.End();
            HideCanvas();
        }
        
        #endregion
        
        /// <summary>
        /// Static, so other code can check whether the pool has been built without a reference to
        /// the controller.
        /// </summary>
        public static bool GetInitialize() => _isInitialize;
        
        /// <summary>
        /// 背景關閉只綁到最上層的彈窗
        /// </summary>
        private void BindBackgroundClose(MessageBox box)
        {
            // Does nothing until InitializeUI has found the background actor; a null box clears
            // the callback, so tapping the background closes nothing.
            if (BackgroundCloseFullScreenScaler == null) return;
            BackgroundCloseFullScreenScaler.CloseCallback = box != null ? box.OnBackgroundClose : null;
        }
        
        /// <summary>
        /// 疊層時仍會有舊彈窗留在池子內；只有最上層那個能按背景關閉
        /// </summary>
        private void RefreshCloseHint()
        {
            if (BackgroundCloseFullScreenScaler == null || _messageBoxPool == null) return;

            // Example: with boxes A then B in use, B is top, so A's dismiss element is hidden and
            // B's is shown. If B is friend-themed, the background flash stops instead of opening.
            var boxList = _messageBoxPool.GetInUsePoolList();
            MessageBox top = boxList.Count > 0 ? boxList[boxList.Count - 1].typeObj : null;
            for (int i = 0; i < boxList.Count; i++)
            {
                boxList[i].typeObj.SetFriendDismissVisible(boxList[i].typeObj == top);
            }

            if (top != null && !top.IsFriendTheme)
            {
                BackgroundCloseFullScreenScaler.OpenBackgroundClose();
            }
            else
            {
                BackgroundCloseFullScreenScaler.StopFlash();
            }

            // Suppression lasts for as long as any box is open and ends when the stack empties.
            if (top != null) CloseHintSuppression.Begin(transform);
            else             CloseHintSuppression.End();
        }

        private void ApplyCoverStyle(bool isLibrary, Sprite friendCover)
        {
            // Without a cover image, the style is left unchanged.
            if (_imgCover == null) return;

            // 好友底圖優先於圖書館／一般的底圖
            if (friendCover != null)
            {
                _imgCover.sprite = friendCover;
                _imgCover.color = Color.white;
                return;
            }

            // The library style clears the sprite and uses the fixed tint; otherwise the sprite
            // and color captured at initialization come back.
            _imgCover.sprite = isLibrary ? null : _defaultCoverSprite;
            _imgCover.color = isLibrary ? LibraryCoverColor : _defaultCoverColor;
        }
        
        #region Initialize
        protected override void InitializeUI()
        {
            base.InitializeUI();
            
            if (_messageBox != null)
            {
                // Boxes are parented under the Content child, which is found through the root
                // transform cache.
                _messageBoxTarget = Utilities.Select(RootTransformCache, this.transform, "Content");
                _messageBoxPool = new ObjectPool<MessageBox>(_messageBox,
                    boxCount,
                    false,
                    _messageBoxTarget.transform,
                    "");
                
                // Set only here, and only when a prefab is assigned.
                _isInitialize = true;
            }

            // The background actor component is added if it is missing, then initialized before
            // its cover image is read.
            BackgroundCloseFullScreenScaler = Utilities.Select(RootTransformCache, this.transform, "BackgroundCloseFullScreenScaler").GetOrAddComponent<BackgroundCloseActor>();
            BackgroundCloseFullScreenScaler.InitializeUI();
            _imgCover = Utilities.Select(RootTransformCache, BackgroundCloseFullScreenScaler.transform, "btn_BackgroundClose").GetComponent<Image>();
            // The default look is read once, before any box can change it.
            _defaultCoverSprite = _imgCover.sprite;
            _defaultCoverColor = _imgCover.color;
        }
        
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Subscriptions are paired with the unsubscriptions in UnregisterEvent.
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }
        
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            // Destroying the controller clears every open box and ends the hint suppression.
            CloseAll();
        }
        
        protected override void InitializeData()
        {
            base.InitializeData();
            
            // The canvas starts hidden until the first box is built.
            HideCanvas();
        }

        #endregion
    }
}
