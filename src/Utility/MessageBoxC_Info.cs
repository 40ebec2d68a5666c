/*
 * One picture and message pair for a single MessageBoxC slot.
 */
using UnityEngine;

namespace Utility
{
    [System.Serializable]
    public class MessageBoxC_Info
    {
        public Sprite sprite;
        public string message;
    }
}
