/*
 * Wires the attached Button's click to a callback that receives this object's Index; both come
 * from SetIndex, and a click before SetIndex does nothing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class ButtonTimePointActor : MonoBehaviour
    {
        public int Index;
        System.Action<int> clickAction;

        void Start()
        {
            GetComponent<Button>().onClick.AddListener(() =>
            {
                clickAction?.Invoke(Index);
            });
        }

        public void SetIndex(int index,System.Action<int> action)
        {
            Index = index;
            clickAction = action;
        }


    }
}
