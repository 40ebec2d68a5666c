// Stand-in of Unity's Logger: Debug.unityLogger; logEnabled switches all logging off.
namespace UnityEngine
{
    public class Logger : ILogger
    {
        public bool logEnabled { get; set; } = true;
        public void Log(object message) => Debug.Write(LogType.Log, message, null);
        public void LogWarning(string tag, object message) => Debug.Write(LogType.Warning, tag + ": " + message, null);
        public void LogError(string tag, object message) => Debug.Write(LogType.Error, tag + ": " + message, null);
    }
}
