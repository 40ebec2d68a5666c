// Stand-in of Unity's Input: no touch screen or mouse is attached (the stand-in input device speaks through the EventSystem);
// a key press can be fed in by the device for the current frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> _keysDown = new HashSet<KeyCode>();
        private static int _keysFrame = -1;

        public static int touchCount => 0;
        public static Vector3 mousePosition => Vector3.zero;
        public static Vector3 acceleration => Vector3.zero;

        public static Touch GetTouch(int index) => throw new System.ArgumentException("Index out of bounds.");

        public static bool GetKeyDown(KeyCode key) => _keysFrame == Time.frameCount && _keysDown.Contains(key);
        public static bool GetMouseButton(int button) => false;

        // For the input device: the key reads as pressed (GetKeyDown) during the current frame only.
        internal static void PressKey(KeyCode key)
        {
            if (_keysFrame != Time.frameCount)
            {
                _keysDown.Clear();
                _keysFrame = Time.frameCount;
            }
            _keysDown.Add(key);
        }
    }
}
