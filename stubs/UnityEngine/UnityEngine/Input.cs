// Stand-in of Unity's Input: no touch screen, mouse or keyboard is attached (the stand-in input device speaks through the EventSystem).
namespace UnityEngine
{
    public static class Input
    {
        public static int touchCount => 0;
        public static Vector3 mousePosition => Vector3.zero;
        public static Vector3 acceleration => Vector3.zero;

        public static Touch GetTouch(int index) => throw new System.ArgumentException("Index out of bounds.");

        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetMouseButton(int button) => false;
    }
}
