using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// Tip that explains the skill types, shown next to the hint button (at its own place when no
    /// anchor is given).
    /// </summary>
    public class SkillInfoSkillTypeView : MonoBehaviour
    {
        private RectTransform _rect;

        public void InitializeUI()
        {
            _rect = GetComponent<RectTransform>();
            gameObject.SetActive(false);
        }

        public UniTask SetData(RectTransform anchor)
        {
            if (anchor != null && _rect != null) _rect.position = anchor.position;
            gameObject.SetActive(true);
            return UniTask.CompletedTask;
        }

        public void OnClose()
        {
            gameObject.SetActive(false);
        }
    }
}
