// Stand-in of DOTween's hidden component: its Update advances every tween each frame.
using UnityEngine;

namespace DG.Tweening
{
    internal sealed class DOTweenComponent : MonoBehaviour
    {
        private void Update()
        {
            TweenManager.Update(Time.deltaTime, Time.unscaledDeltaTime);
        }
    }
}
