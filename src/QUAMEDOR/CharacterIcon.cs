/*
 * Drives one icon in a vertical queue of pending releases, placing it in a slot whose height comes
 * from its index and sliding it with DOTween. SetData places a fresh icon below the queue and
 * animates it into its slot, or sends it off at once if its release is already running.
 * UpdateIndex moves an icon to a new slot. MoveOutIcon slides it up and away, and Clear removes it
 * at once; both then report through CloseCallback and hide the object. The _isMoveOuting flag
 * blocks a second move-out until ResetIcon or Clear lowers it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Utility.Other;

namespace QUAMEDOR
{
    public class CharacterIcon : Utility.CharacterModule
    {
        private Image _icon;

        /// <summary>
        /// Vertical distance between neighbouring slots; each step in index moves the icon 90 units
        /// lower.
        /// </summary>
        private const int ICON_SPACING = 90;
        private static readonly Vector3 END_POS = new Vector3(0, 210, 0);
        private static readonly Vector3 IDLE_POS = new Vector3(0, 80, 0);
        private static readonly Vector3 START_POS = new Vector3(0, -210, 0);
        private const float MOVE_SPEED = 0.2f;

        private RectTransform _rect;
        public System.Action<Transform, int> CloseCallback;
        private int _index;
        private int _releaseID;
        private bool _isMoveOuting = false;

        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        public override void Initialization()
        {
            base.Initialization();
            _icon = Utilities.Select(RootTransformCache, transform, "img_icon").GetComponent<Image>();
            _rect = GetComponent<RectTransform>();
        }

        public void SetData(int index, Sprite sprite,Utility.WaittingRelease waittingRelease)
        {
            var position_Y = index * ICON_SPACING;
            _index = index;
            _releaseID = waittingRelease.ReleaseID;
            _icon.sprite = sprite;
            // The icon starts below the start line by its slot offset; for index 2, y = -210 - 180
            // = -390.
            _rect.localPosition = new Vector3(0, START_POS.y - position_Y, 0);
            gameObject.SetActive(true);
            if (!waittingRelease.IsRunning)
            {
                // A waiting release slides up to its idle slot; for index 2, y = 80 - 180 = -100.
                _rect.DOLocalMove(new Vector3(0, IDLE_POS.y -position_Y, 0), MOVE_SPEED).OnComplete(
                    () =>
                    {
                    });
            }
            else
            {
                // A running release jumps to END_POS with zero duration. On completion it reports
                // through CloseCallback only if its progress has not ended, then hides itself.
                _rect.DOLocalMove(END_POS, 0).OnComplete(
                    () => {
                        if(waittingRelease.IsProgresEnd == false)
                            CloseCallback?.Invoke(transform, _releaseID);
                        gameObject.SetActive(false);
                    });
            }
        }

        public void MoveOutIcon()
        {
            // Repeated calls are ignored while a move-out is in flight, so CloseCallback fires
            // once per move-out.
            if (_isMoveOuting)
                return;

            _isMoveOuting = true;
            // Kills any slot tween first, so it cannot fight the move to END_POS.
            _rect.DOKill();

            _rect.DOLocalMove(END_POS, MOVE_SPEED).OnComplete(
                () => {
                    CloseCallback?.Invoke(transform, _releaseID);
                    gameObject.SetActive(false);
                });
        }

        public void Clear()
        {
            _isMoveOuting = false;
            // Reports and hides at once with no animation, unlike MoveOutIcon.
            CloseCallback.Invoke(transform,_releaseID);
            gameObject.SetActive(false);
        }
        public void ResetIcon()
        {
            // Only clears the flag; a move-out tween already running still completes and fires its
            // callback.
            _isMoveOuting = false;
        }

        public int GetReleaseID()
        {
            return _releaseID;
        }

        public int GetIndex()
        {
            return _index;
        }

        public void UpdateIndex(int index)
        {
            _index = index;
            // A negative index is stored but leaves the icon where it is.
            if (_index >= 0)
            {
                _rect.DOKill();
                var position_Y = index * ICON_SPACING;
                _rect.DOLocalMove(new Vector3(0, IDLE_POS.y - position_Y, 0), MOVE_SPEED).OnComplete(
                    () => {
                    });
            }
        }
    }
}
