// Stand-in of Unity's KeyCode enum (the keys a stand-in device can name).
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
    }
}
