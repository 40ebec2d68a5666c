/*
 * Pools Toggle objects: SetToggle moves totalCount toggles from togglePool into toggleContent,
 * instantiating when the pool is empty, puts them in this object's ToggleGroup and turns only the
 * first on. ResetToggle returns every content child to the pool, and SetToggle never removes
 * toggles already shown, so ResetToggle must run first to avoid adding to them.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class ToggleInitialize : MonoBehaviour
    {
        public GameObject toggleItem;
        public Transform toggleContent;
        public Transform togglePool;

        public void SetToggle(int totalCount)
        {
            for (var i = 0; i < totalCount; i++)
            {
                var toggle = GetToggle();
                toggle.group = gameObject.GetComponent<ToggleGroup>();
                toggle.isOn = false;

                if (i == 0)
                {
                    toggle.isOn = true;
                }
            }
        }

        public void ResetToggle()
        {
            // Always takes child 0, because SetParent moves it out of the content and childCount
            // shrinks until it reaches zero.
            while (toggleContent.transform.childCount > 0)
            {
                Transform child = toggleContent.transform.GetChild(0);
                child.localPosition = Vector2.zero;
                child.SetParent(togglePool);
            }
        }

        Toggle GetToggle()
        {
            Transform toggle;
            if (togglePool.childCount > 0)
            {
                toggle = togglePool.GetChild(0);
                toggle.SetParent(toggleContent);
            }
            else
            {
                toggle = Instantiate(toggleItem, toggleContent).transform;
            }
            // Reused toggles keep their old transform, so rotation and position are reset each
            // time.
            toggle.eulerAngles = Vector3.zero;
            toggle.localPosition = new Vector3(0, 0,0);

            return toggle.GetComponent<Toggle>();
        }
    }
}
