/*
 * Serializable base of every response type here, holding a status code, UnityWebRequest result,
 * message and origin.
 */
using System;
using UnityEngine.Networking;

namespace Utility
{
    [Serializable]
    public class ResponseData
    {
        public long code;
        /// <summary>
        /// 請求狀態
        /// </summary>
        public UnityWebRequest.Result requestStatus;
        public string message;
        public string origin;
    }
}
