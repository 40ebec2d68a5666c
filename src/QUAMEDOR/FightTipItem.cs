/*
 * Drives the four arrow Spine graphics of one board cell so that at most one arrow is visible and
 * looping. The graphics are located once in Initialization. Type selects the arrow, but the arrow
 * changes only when Refresh is called. Reset sets Type to None and hides every arrow.
 */
using Spine.Unity;
using Utility;
using UnityEngine;
using Utility.Other;

namespace QUAMEDOR
{
    public class FightTipItem : CharacterModule
    {
        private const string SPINE_ARROW_TOP_KEY = "spine_ArrowTop";
        private const string SPINE_ARROW_BOTTOM_KEY = "spine_ArrowBottom";
        private const string SPINE_ARROW_LEFT_KEY = "spine_ArrowLeft";
        private const string SPINE_ARROW_RIGHT_KEY = "spine_ArrowRight";
        private const string ARROW_ANIMATION = "animation";
        private SkeletonGraphic _spineArrowTop;
        private SkeletonGraphic _spineArrowBottom;
        private SkeletonGraphic _spineArrowLeft;
        private SkeletonGraphic _spineArrowRight;
        private readonly Color _colorShow = Color.white;
        private readonly Color _colorClose = new Color(1, 1, 1, 0);
        
        private FightTipItemType _type;

        #region Property

        /// <summary>
        /// Setting Type alone changes nothing on screen. Refresh must be called afterwards.
        /// </summary>
        public FightTipItemType Type
        {
            get => _type;
            set => _type = value;
        }

        #endregion

        #region Formula

        public void Reset()
        {
            _type = FightTipItemType.None;
            ResetUI();
        }

        /// <summary>
        /// Hides all four arrows first, so switching direction never leaves two visible. None, or
        /// any type without a case, leaves all four hidden.
        /// </summary>
        public void Refresh()
        {
            ResetUI();
            switch (_type)
            {
                case FightTipItemType.Top:
                {
                    SetSpine(_spineArrowTop, ARROW_ANIMATION);
                    break;
                }
                case FightTipItemType.Bottom:
                {
                    SetSpine(_spineArrowBottom, ARROW_ANIMATION);
                    break;
                }
                case FightTipItemType.Left:
                {
                    SetSpine(_spineArrowLeft, ARROW_ANIMATION);
                    break;
                }
                case FightTipItemType.Right:
                {
                    SetSpine(_spineArrowRight, ARROW_ANIMATION);
                    break;
                }
            }
        }

        #endregion
        
        #region Setting

        /// <summary>
        /// Looks up the four arrow nodes by name under this item, then hides them. The Spine fields
        /// are non-null from here on, which ResetUI and SetSpine require.
        /// </summary>
        public override void Initialization()
        {
            base.Initialization();

            _spineArrowTop = Utilities.Select(NodeCache, transform, SPINE_ARROW_TOP_KEY)
                .GetComponent<SkeletonGraphic>();
            _spineArrowBottom = Utilities.Select(NodeCache, transform, SPINE_ARROW_BOTTOM_KEY)
                .GetComponent<SkeletonGraphic>();
            _spineArrowLeft = Utilities.Select(NodeCache, transform, SPINE_ARROW_LEFT_KEY)
                .GetComponent<SkeletonGraphic>();
            _spineArrowRight = Utilities.Select(NodeCache, transform, SPINE_ARROW_RIGHT_KEY)
                .GetComponent<SkeletonGraphic>();
            
            Reset();
        }
        

        /// <summary>
        /// Makes every arrow fully transparent, clears animation track 0 and freezes it, so hidden
        /// arrows stay blank and are not advanced.
        /// </summary>
        private void ResetUI()
        {
            _spineArrowTop.color = _colorClose;
            _spineArrowBottom.color = _colorClose;
            _spineArrowLeft.color = _colorClose;
            _spineArrowRight.color = _colorClose;
            _spineArrowTop.AnimationState.ClearTrack(0);
            _spineArrowBottom.AnimationState.ClearTrack(0);
            _spineArrowLeft.AnimationState.ClearTrack(0);
            _spineArrowRight.AnimationState.ClearTrack(0);
            _spineArrowTop.freeze = true;
            _spineArrowBottom.freeze = true;
            _spineArrowLeft.freeze = true;
            _spineArrowRight.freeze = true;
        }

        /// <summary>
        /// Unfreezes the arrow, makes it opaque and re-initialises the skeleton before starting the
        /// looping animation on track 0. This makes the arrow play from its start each time.
        /// </summary>
        private void SetSpine(SkeletonGraphic spine, string animationName)
        {
            spine.freeze = false;
            spine.color = _colorShow;
            spine.Initialize(true);
            spine.AnimationState.SetAnimation(0, animationName, true);
        }

        #endregion
    }
}
