/*
 * Serializable request pairing a Log string with an int Seq.
 */
using System;

namespace Utility
{
    /// <summary>
    /// LogRequestData
    /// </summary>
    [Serializable]
    public class LogRequestData
    {
        public string Log;
        public int Seq;
    }
}
