// Stand-in of Unity's RuntimePlatform (the values the code compares, plus the desktop ones the stand-in reports).
namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16
    }
}
