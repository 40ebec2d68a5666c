/*
 * Holds a panel's shake behaviour: InitializeUI caches this object's RectTransform, and
 * OnAnimationDone routes to Reset.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using Utility.Event;

namespace Utility
{
    public class MatchShakeActor : MonoBehaviour
    {
        private RectTransform rect;

        public bool isSelf;

        public void InitializeUI()
        {
            rect = GetComponent<RectTransform>();
        }

        public void StartShake()
        {
        }

        void OnAnimationDone()
        {
            Reset();
        }

        public void Reset()
        {
        }
    }
}
