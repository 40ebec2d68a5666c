// Stand-in of Unity's ILogger: the part of Debug.unityLogger the code uses.
namespace UnityEngine
{
    public interface ILogger
    {
        bool logEnabled { get; set; }
        void Log(object message);
        void LogWarning(string tag, object message);
        void LogError(string tag, object message);
    }
}
