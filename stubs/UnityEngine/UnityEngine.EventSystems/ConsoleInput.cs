// Stand-in of the player's touch screen (no Unity counterpart): reads commands from standard input and delivers
// them through the EventSystem, as a touch on that object would.
//
// Commands, one a line:
//   click <path>          press and release on the object at <path>: pointer enter/down/up/click/exit,
//                         so Button.onClick, Toggle, EventTrigger and the code's own handlers run as in Unity.
//   type <path> <text>    focus the InputField at <path> (or the first one below it), replace its text by
//                         <text> one character at a time (onValidateInput, characterLimit, onValueChanged),
//                         then press Enter: onSubmit (single line) and onEndEdit.
//   key <KeyCode>         press a key for one frame (Input.GetKeyDown), e.g. "key Escape" for the back button.
//   drag <path> <path>... press on the first object, drag the pointer over each next object's position in turn, then
//                         release: pointer down, begin drag, one drag per position, end drag, pointer up (no click).
//   wait <seconds>        deliver the next lines only after that much real time.
//   waitfor <path> [s]    deliver the next lines only once the object at <path> is there and takes a touch (as a click
//                         would need), for up to s seconds (120 by default); then a warning and the next lines.
//   focus <true|false>    the app loses or regains the focus (OnApplicationFocus, Application.focusChanged), as when
//                         the player switches to the browser and back.
//   deeplink <url>        the OS opens the app by that link (Application.deepLinkActivated).
//   cancel                the player dismisses the next sign-in sheet of Google, Apple or Facebook.
// <path> is the names from the scene root down, '/'-separated (e.g. Canvas/Login/BtnStart); write it in double
// quotes when a name holds a space; "Name[n]" picks the n-th (from 0) of same-named children. Lines are read on a
// background thread and delivered on the main thread by Pump(), which the frame loop calls once a frame. A click or
// type whose object is not there (or not reachable) yet is retried each frame for up to RetrySeconds before it is
// dropped with a warning, and the lines after it wait, so a script may send its lines at once.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public static class ConsoleInput
    {
        private static readonly ConcurrentQueue<string> s_Lines = new ConcurrentQueue<string>();
        private static Thread s_Reader;

        // The object the pointer is on while a click is being delivered.
        public static GameObject PointerTarget { get; private set; }

        // Starts reading standard input on a background thread (once).
        public static void StartReading()
        {
            if (s_Reader != null) return;
            s_Reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                    s_Lines.Enqueue(line);
            }) { IsBackground = true, Name = "ConsoleInput" };
            s_Reader.Start();
        }

        // Queues a command line as if it had been read from standard input.
        public static void Enqueue(string line) => s_Lines.Enqueue(line);

        public static float RetrySeconds { get; set; } = 10f;

        private static double s_HeadSince = -1;
        private static double s_WaitUntil;
        private static bool s_HeadWaited;

        // Delivers the queued commands; main thread only.
        public static void Pump()
        {
            while (s_Lines.TryPeek(out var line))
            {
                double now = Time.realtimeSinceStartupAsDouble;
                if (now < s_WaitUntil) return;
                if (s_HeadSince < 0) s_HeadSince = now;
                double waited = now - s_HeadSince;
                if (Execute(line, waited < RetrySeconds, waited) == Outcome.NotYet) return;
                s_Lines.TryDequeue(out _);
                s_HeadSince = -1;
                s_HeadWaited = false;
            }
        }

        private enum Outcome
        {
            Done,
            Failed,
            NotYet
        }

        // Runs one command line now; false (with a warning) when it cannot be delivered.
        public static bool Execute(string line) => Execute(line, false, double.MaxValue) == Outcome.Done;

        // retry: a missing or unreachable object gives NotYet without a warning (Pump tries again next frame);
        // waited: the seconds this line has been at the head of the queue.
        private static Outcome Execute(string line, bool retry, double waited)
        {
            line = line?.Trim();
            if (string.IsNullOrEmpty(line)) return Outcome.Done;
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).TrimStart();
            string path = ReadPath(rest, out string text);
            switch (verb)
            {
                case "click":
                case "type":
                {
                    var go = Find(path);
                    if (retry && (go == null || !ReceivesRaycasts(go)))
                    {
                        s_HeadWaited = true;
                        return Outcome.NotYet;
                    }
                    // An object that has just appeared gets one frame for its scripts to start, as a player sees it first.
                    if (retry && s_HeadWaited)
                    {
                        s_HeadWaited = false;
                        return Outcome.NotYet;
                    }
                    if (go == null) return Fail($"input: no object at '{path}'");
                    bool done = verb == "click" ? Click(go) : Type(go, text);
                    return done ? Outcome.Done : Outcome.Failed;
                }
                case "drag":
                {
                    var go = Find(path);
                    var over = new List<GameObject>();
                    for (string more = text; more.Length > 0;)
                    {
                        string next = ReadPath(more, out more);
                        var o = Find(next);
                        if (o == null) return Fail($"input: no object at '{next}'");
                        over.Add(o);
                    }
                    if (retry && (go == null || !ReceivesRaycasts(go)))
                    {
                        s_HeadWaited = true;
                        return Outcome.NotYet;
                    }
                    if (go == null) return Fail($"input: no object at '{path}'");
                    return Drag(go, over) ? Outcome.Done : Outcome.Failed;
                }
                case "waitfor":
                {
                    float limit = 120f;
                    if (text.Length > 0 && !float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out limit))
                        return Fail($"input: waitfor needs seconds, not '{text}'");
                    if (!ReceivesRaycasts(Find(path)))
                    {
                        if (waited >= limit) return Fail($"input: no object at '{path}' within {limit} s");
                        s_HeadWaited = true;
                        return Outcome.NotYet;
                    }
                    if (s_HeadWaited && waited < limit)
                    {
                        s_HeadWaited = false;
                        return Outcome.NotYet;
                    }
                    return Outcome.Done;
                }
                case "wait":
                    if (!float.TryParse(path, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float seconds))
                        return Fail($"input: wait needs seconds, not '{path}'");
                    s_WaitUntil = Time.realtimeSinceStartupAsDouble + seconds;
                    return Outcome.Done;
                case "key":
                    if (!Enum.TryParse(path, true, out KeyCode key)) return Fail($"input: no key '{path}'");
                    Input.PressKey(key);
                    return Outcome.Done;
                case "focus":
                    if (!bool.TryParse(path, out bool focus)) return Fail($"input: focus needs true or false, not '{path}'");
                    Engine.SetFocus(focus);
                    return Outcome.Done;
                case "deeplink":
                    Engine.OpenDeepLink(path);
                    return Outcome.Done;
                case "cancel":
                    Engine.CancelNextSignIn();
                    return Outcome.Done;
                default:
                    return Fail($"input: unknown command '{verb}' (use: click <path> | type <path> <text> | drag <path> <path>... | key <KeyCode> | wait <seconds> | waitfor <path> [seconds] | focus <true|false> | deeplink <url> | cancel)");
            }
        }

        private static string ReadPath(string rest, out string remainder)
        {
            remainder = "";
            if (rest.StartsWith("\""))
            {
                int end = rest.IndexOf('"', 1);
                if (end < 0) return rest.Substring(1);
                if (end + 1 < rest.Length) remainder = rest.Substring(end + 1).TrimStart();
                return rest.Substring(1, end - 1);
            }
            int space = rest.IndexOf(' ');
            if (space < 0) return rest;
            remainder = rest.Substring(space + 1);
            return rest.Substring(0, space);
        }

        private static Outcome Fail(string message)
        {
            Debug.LogWarning(message);
            return Outcome.Failed;
        }

        private static bool Warn(string message)
        {
            Debug.LogWarning(message);
            return false;
        }

        // The object at a hierarchy path; among same-named candidates an active one wins.
        public static GameObject Find(string path)
        {
            path = path?.Trim('/');
            if (string.IsNullOrEmpty(path)) return null;
            string[] names = path.Split('/');
            GameObject found = null;
            foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (t.parent != null || t.name != names[0]) continue;
                var go = Descend(t, names, 1);
                if (go != null && (found == null || (!found.activeInHierarchy && go.activeInHierarchy)))
                    found = go;
            }
            return found;
        }

        private static GameObject Descend(Transform t, string[] names, int index)
        {
            if (index == names.Length) return t.gameObject;
            // "Name[n]" is the n-th (from 0) child of that name, for same-named cells of a list.
            string name = names[index];
            int nth = -1, open = name.LastIndexOf('[');
            if (open > 0 && name.EndsWith("]") && int.TryParse(name.Substring(open + 1, name.Length - open - 2), out nth))
                name = name.Substring(0, open);
            GameObject found = null;
            for (int i = 0; i < t.childCount; i++)
            {
                var child = t.GetChild(i);
                if (child.name != name || (nth >= 0 && nth-- != 0)) continue;
                var go = Descend(child, names, index + 1);
                if (go != null && (found == null || (!found.activeInHierarchy && go.activeInHierarchy)))
                    found = go;
            }
            return found;
        }

        // Whether a touch reaches the object: active, and no CanvasGroup above it blocks raycasts.
        public static bool ReceivesRaycasts(GameObject go)
        {
            if (go == null || !go.activeInHierarchy) return false;
            for (var t = go.transform; t != null; t = t.parent)
            {
                foreach (var group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    if (!group.blocksRaycasts) return false;
                    if (group.ignoreParentGroups) return true;
                }
            }
            return true;
        }

        private static EventSystem GetEventSystem()
        {
            var es = EventSystem.current;
            if (es != null) return es;
            var go = new GameObject("EventSystem");
            Object.DontDestroyOnLoad(go);
            es = go.AddComponent<EventSystem>();
            EventSystem.current = es;
            return es;
        }

        private static PointerEventData NewPointer(EventSystem es, GameObject target)
        {
            Vector2 position = target.transform.position;
            var hit = new RaycastResult
            {
                gameObject = target,
                module = target.GetComponentInParent<BaseRaycaster>(),
                screenPosition = position,
                worldPosition = target.transform.position
            };
            return new PointerEventData(es)
            {
                pointerId = 0,
                position = position,
                pressPosition = position,
                button = PointerEventData.InputButton.Left,
                pointerCurrentRaycast = hit,
                pointerPressRaycast = hit,
                clickTime = Time.unscaledTime,
                clickCount = 1
            };
        }

        // A touch that goes down and up on the object, delivered as the standalone input module does.
        public static bool Click(GameObject target) => Touch(target, null);

        // A press on the object, a drag through the given objects' positions, and the release (no click), as a finger would.
        public static bool Drag(GameObject target, List<GameObject> over) => Touch(target, over);

        private static bool Touch(GameObject target, List<GameObject> dragOver)
        {
            if (!ReceivesRaycasts(target)) return Warn($"input: '{target.name}' is inactive or behind a CanvasGroup that blocks raycasts");
            var es = GetEventSystem();
            var data = NewPointer(es, target);
            PointerTarget = target;
            try
            {
                data.pointerEnter = target;
                ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerEnterHandler);

                data.eligibleForClick = true;
                var selectHandler = ExecuteEvents.GetEventHandler<ISelectHandler>(target);
                if (selectHandler != es.currentSelectedGameObject) es.SetSelectedGameObject(null, data);
                var pressed = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler);
                var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
                data.pointerPress = pressed ?? clickHandler;
                data.rawPointerPress = target;
                data.pointerClick = clickHandler;
                data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(target);
                if (data.pointerDrag != null)
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
                if (dragOver != null && data.pointerDrag != null)
                {
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                    data.dragging = true;
                    foreach (var o in dragOver)
                    {
                        data.position = o.transform.position;
                        ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
                    }
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
                    data.dragging = false;
                    data.eligibleForClick = false;
                }

                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                if (data.pointerClick != null && data.pointerClick == ExecuteEvents.GetEventHandler<IPointerClickHandler>(target) && data.eligibleForClick)
                    ExecuteEvents.Execute(data.pointerClick, data, ExecuteEvents.pointerClickHandler);

                data.eligibleForClick = false;
                data.pointerPress = null;
                data.rawPointerPress = null;
                data.pointerClick = null;
                data.pointerDrag = null;
                ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerExitHandler);
                data.pointerEnter = null;
            }
            finally
            {
                PointerTarget = null;
            }
            return true;
        }

        // Focuses the InputField on (or below) the object, types the text over its content, then presses Enter.
        public static bool Type(GameObject target, string text)
        {
            var field = target.GetComponent<InputField>() ?? target.GetComponentInChildren<InputField>();
            if (field == null) return Warn($"input: no InputField at '{target.name}'");
            if (!ReceivesRaycasts(field.gameObject) || !field.IsInteractable())
                return Warn($"input: InputField '{field.name}' cannot take input now");
            var es = GetEventSystem();
            es.SetSelectedGameObject(field.gameObject);
            if (!field.isFocused) field.ActivateInputField();
            field.TypeFromDevice(text ?? "");
            if (es.currentSelectedGameObject == field.gameObject) es.SetSelectedGameObject(null);
            return true;
        }
    }
}
