// Stand-in of Unity's EventSystem (EventSystems): the current event system, selection, and raycasts answered by ConsoleInput's pointer.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        [System.NonSerialized] private GameObject _selected;
        [System.NonSerialized] private bool _selecting;

        public static EventSystem current
        {
            get => s_Systems.Count > 0 ? s_Systems[0] : null;
            set
            {
                if (value == null) return;
                s_Systems.Remove(value);
                s_Systems.Insert(0, value);
            }
        }

        public GameObject currentSelectedGameObject => _selected;
        public bool alreadySelecting => _selecting;
        /// <summary>
        /// Always true here, while Unity reports whether the application currently has focus.
        /// </summary>
        public bool isFocused => true;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Systems.Contains(this)) s_Systems.Add(this);
        }

        protected override void OnDisable()
        {
            s_Systems.Remove(this);
            base.OnDisable();
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A nested call made while a selection is under way returns silently here, whereas
            // Unity logs an error before returning.
            if (_selecting || selected == _selected) return;
            _selecting = true;
            try
            {
                var previous = _selected;
                _selected = selected;
                ExecuteEvents.Execute(previous, pointer, ExecuteEvents.deselectHandler);
                ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                _selecting = false;
            }
        }

        // True while ConsoleInput's pointer is over a UI object (during a delivered click).
        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);

        /// <summary>
        /// The pointerId is ignored here and only ConsoleInput's pointer counts, whereas Unity asks
        /// the current input module about that pointer.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId) => ConsoleInput.PointerTarget != null;

        // The hits under ConsoleInput's pointer: the object it points at, then its ancestors that take raycasts.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var target = eventData.pointerCurrentRaycast.gameObject ?? ConsoleInput.PointerTarget;
            if (target == null || !ConsoleInput.ReceivesRaycasts(target)) return;
            int depth = 0;
            for (var t = target.transform; t != null; t = t.parent)
            {
                var graphic = t.GetComponent<UnityEngine.UI.Graphic>();
                if (t.gameObject != target && (graphic == null || !graphic.raycastTarget || !graphic.isActiveAndEnabled)) continue;
                raycastResults.Add(new RaycastResult
                {
                    gameObject = t.gameObject,
                    module = t.GetComponentInParent<BaseRaycaster>(),
                    depth = depth,
                    index = raycastResults.Count,
                    screenPosition = eventData.position,
                    worldPosition = t.position
                });
                depth--;
            }
        }

        public override string ToString() => "EventSystem, selected: " + (_selected == null ? "none" : _selected.name);
    }
}
