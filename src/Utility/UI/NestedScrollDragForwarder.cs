/*
 * Passes drags on a nested child to a parent scroll component. OnBeginDrag decides once per
 * gesture whether the drag is mostly vertical and, if so, forwards begin, drag and end to the
 * parent; horizontal drags stay with the child. Potential-drag and scroll-wheel events are always
 * forwarded.
 */
using UnityEngine;
using UnityEngine.EventSystems;

#nullable enable

namespace Utility.UI
{
    /// <summary>
    /// 將以垂直方向為主的拖曳手勢由嵌套子物件轉發至父滾動容器。
    /// IInitializePotentialDragHandler 與滾輪事件一律轉發至父滾動容器。
    /// </summary>
    public class NestedScrollDragForwarder : 
        MonoBehaviour,
        IBeginDragHandler,
        IDragHandler,
        IEndDragHandler,
        IInitializePotentialDragHandler,
        IScrollHandler
    {
        private IInitializePotentialDragHandler? _parentInitPotentialDrag;
        private IBeginDragHandler? _parentBeginDrag;
        private IDragHandler? _parentDrag;
        private IEndDragHandler? _parentEndDrag;
        private IScrollHandler? _parentScroll;
        private bool _forwardToParent;

        /// <summary>
        /// Each cast yields null when the component lacks that handler. Every forward uses ?., so
        /// missing handlers and an unset parent are skipped silently.
        /// </summary>
        public void SetParentScroll(Component parentScroll)
        {
            _parentInitPotentialDrag = parentScroll as IInitializePotentialDragHandler;
            _parentBeginDrag = parentScroll as IBeginDragHandler;
            _parentDrag = parentScroll as IDragHandler;
            _parentEndDrag = parentScroll as IEndDragHandler;
            _parentScroll = parentScroll as IScrollHandler;
        }

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            _parentInitPotentialDrag?.OnInitializePotentialDrag(eventData);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            Vector2 delta = eventData.position - eventData.pressPosition;
            // Uses the total displacement since the press, and ties go to the parent: a delta of
            // (5,5) is forwarded while (6,5) stays with the child.
            _forwardToParent = Mathf.Abs(delta.y) >= Mathf.Abs(delta.x);
            if (_forwardToParent)
            {
                _parentBeginDrag?.OnBeginDrag(eventData);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (_forwardToParent)
            {
                _parentDrag?.OnDrag(eventData);
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (_forwardToParent)
            {
                _parentEndDrag?.OnEndDrag(eventData);
            }
            // Cleared after every gesture so the next one starts undecided.
            _forwardToParent = false;
        }

        public void OnScroll(PointerEventData eventData)
        {
            _parentScroll?.OnScroll(eventData);
        }
    }
}
