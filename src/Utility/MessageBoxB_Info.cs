/*
 * One picture and body text pair for a single MessageBoxB slot.
 */
using UnityEngine;

namespace Utility
{
    [System.Serializable]
    public class MessageBoxB_Info
    {
        public Sprite sprite;
        public string message;
    }
}
