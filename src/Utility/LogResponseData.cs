/*
 * Response adding an int e and a Log string to ResponseData.
 */
using System;

namespace Utility
{
    /// <summary>
    /// LogResponseData
    /// </summary>
    [Serializable]
    public class LogResponseData : ResponseData
    {
        public int e;
        
        public string Log;
    }
}
