// Stand-in of Unity's Debug: log lines go to standard output (errors and exceptions too, tagged by level).
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object s_Lock = new object();

        public static ILogger unityLogger { get; } = new Logger();
        /// <summary>
        /// This is fixed to true here; in Unity it is true only in the Editor and in Development
        /// builds.
        /// </summary>
        public static bool isDebugBuild => true;

        /// <summary>Raised for every log line (message, stack trace, type), like Application.logMessageReceived.</summary>
        internal static event Action<string, string, LogType> LogWritten;

        /// <summary>
        /// The context argument is ignored here; in Unity it links the message to that object, and
        /// the Editor highlights the object when the message is selected.
        /// </summary>
        internal static void Write(LogType type, object message, Object context)
        {
            if (!unityLogger.logEnabled) return;
            string text = message is Exception ex ? ex.ToString() : message?.ToString() ?? "Null";
            string prefix = type switch
            {
                LogType.Error => "[Error] ",
                LogType.Assert => "[Assert] ",
                LogType.Warning => "[Warning] ",
                LogType.Exception => "[Exception] ",
                _ => ""
            };
            lock (s_Lock) Console.Out.WriteLine(prefix + text);
            LogWritten?.Invoke(text, message is Exception e2 ? e2.StackTrace : "", type);
        }

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogAssertion(object message) => Write(LogType.Assert, message, null);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception, null);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception, context);

        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message, null); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) Write(LogType.Assert, message, context); }
    }
}
