using UnityEngine;

namespace Utility
{
    /// <summary>
    /// The project's trace log, written through Unity's Debug.
    /// </summary>
    public class EditLog : Singleton.Singleton<EditLog>
    {
        public void Log(string message)
        {
            Debug.Log(message);
        }

        public void ErrorLog(string message)
        {
            Debug.LogError(message);
        }
    }
}
