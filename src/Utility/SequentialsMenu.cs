/*
 * A FancyScrollView cell that shows a menu item's icon and maps its scroll position to a frame of
 * the "scroll" animation. Clicking its child button reports the cell's index through the shared
 * context.
 */
using UnityEngine;
using UnityEngine.UI;
using FancyScrollView;

namespace Utility
{
    public class SequentialsMenu : FancyCell<MenuItem, Context>
    {
        private static class AnimatorHash
        {
            public static readonly int Scroll = Animator.StringToHash("scroll");
        }

        [SerializeField] private Animator _animator = null;
        [SerializeField] private Image _imgMenuItem = null;

        private float currentPosition = 0;

        private void Start()
        {
            gameObject.GetComponentInChildren<Button>().onClick.AddListener(() => Context.OnCellClicked?.Invoke(Index));
        }

        /// <summary>
        /// Reapplies the last position on enable, because Play is skipped while the animator is
        /// inactive.
        /// </summary>
        void OnEnable() => UpdatePosition(currentPosition);

        public override void UpdateContent(MenuItem itemData)
        {
            _imgMenuItem.sprite = itemData.sprite_Icon;
        }

        public override void UpdatePosition(float position)
        {
            currentPosition = position;

            // The position is used as normalized time, and speed 0 then freezes the animator on
            // that frame instead of letting it play on.
            if (_animator.isActiveAndEnabled)
                _animator.Play(AnimatorHash.Scroll, -1, position);

            _animator.speed = 0;
        }
    }
}
