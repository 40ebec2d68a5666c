namespace UnityEngine
{
    /// <summary>
    /// The project's tagged logger, written through Debug. RED lines are warnings.
    /// </summary>
    public static class Debugs
    {
        public enum Color
        {
            Lime,
            GREEN,
            ORANGE,
            RED,
            red = RED,
        }

        public static void StateLog(string tag, string message, Color color = Color.Lime)
        {
            Log($"[{tag}] {message}", color);
        }

        public static void Log(string message, Color color = Color.Lime)
        {
            if (color == Color.RED)
                Debug.LogWarning(message);
            else
                Debug.Log(message);
        }
    }
}
