// Stand-in of Unity's AudioSettings: only named by a `using static` line, so it holds nothing.
namespace UnityEngine
{
    public sealed class AudioSettings
    {
        private AudioSettings() { }
    }
}
