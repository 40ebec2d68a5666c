// Stand-in of Unity's PointerEventData (EventSystems): the state of one pointer event, as plain values.
namespace UnityEngine.EventSystems
{
    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public GameObject pointerEnter { get; set; }
        public GameObject lastPress { get; private set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public bool eligibleForClick { get; set; }
        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public float clickTime { get; set; }
        public int clickCount { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public bool dragging { get; set; }
        public InputButton button { get; set; }

        public Camera pressEventCamera => pointerPressRaycast.module == null ? null : pointerPressRaycast.module.eventCamera;

        private GameObject _pointerPress;
        public GameObject pointerPress
        {
            get => _pointerPress;
            set
            {
                if (_pointerPress == value) return;
                lastPress = _pointerPress;
                _pointerPress = value;
            }
        }

        /// <summary>
        /// Unity's version prints many more fields, while this one gives only position, button and
        /// pointerPress.
        /// </summary>
        public override string ToString() => $"<b>Position</b>: {position}\n<b>button</b>: {button}\n<b>pointerPress</b>: {pointerPress}";
    }
}
