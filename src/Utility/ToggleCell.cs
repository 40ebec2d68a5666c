/*
 * Defines the Context shared between each scroll view and its cells, and the indicator cell that
 * turns its Toggle on when its ID equals Context.SelectedIndex and holds its animator at a frame
 * chosen by scroll position.
 */
using Cysharp.Threading.Tasks;
using FancyScrollView;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class Context
    {
        /// <summary>
        /// -1 means nothing is selected, so a first selection of 0 counts as a change.
        /// </summary>
        public int SelectedIndex = -1;
        public Action<int> OnCellClicked;
        public float CellInterval;
    }

    public class ToggleCell : FancyCell<ToggleInfo, Context>
    {
        [SerializeField] Animator _animator = default;

        [SerializeField] Toggle _toggle;
        
        static class AnimatorHash
        {
            public static readonly int Scroll = Animator.StringToHash("AdToggleItem");
        }

        float _currentPosition = 0;
        bool _isInitialize;

        /// <summary>
        /// Reapplies the last position on enable, since the animator is only played while active.
        /// </summary>
        void OnEnable() => UpdatePosition(_currentPosition);

        public override void Initialize()
        {
            _isInitialize = true;
        }

        public override void UpdateContent(ToggleInfo itemData)
        {
            if (!_isInitialize)
            {
                Initialize();
            }
            
            if (Context.SelectedIndex == itemData.ID)
            {
                _toggle.isOn = true;
            }
            else
            {
                _toggle.isOn = false;
            }
        }

        public override void UpdatePosition(float position)
        {
            _currentPosition = position;

            if (_animator.isActiveAndEnabled)
            {
                // Plays AdToggleItem at normalized time equal to position, and speed 0 then holds
                // that frame, so scrolling scrubs the animation.
                _animator.Play(AnimatorHash.Scroll, -1, position);
            }

            _animator.speed = 0;
        }
    }
}
