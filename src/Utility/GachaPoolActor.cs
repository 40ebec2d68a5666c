/*
 * Turns a click on a gacha pool button into a callback with that pool's ID. Init wires up the
 * Button on the same object, SetInfo stores the ID and shows the object, and Reset clears the ID
 * and hides it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class GachaPoolActor : MonoBehaviour
    {
        private Button _btnClick;
        private Action<int> _clickCallback;

        private int _poolID;

        public void Init(Action<int> cb)
        {
            _btnClick = GetComponent<Button>();
            _btnClick.onClick.AddListener(this.OnClick);

            _clickCallback = cb;
        }

        public void SetInfo(GachaInformationPoolInfo info)
        {
            _poolID = info.ID;
            this.gameObject.SetActive(true);
        }

        public void Reset()
        {
	        _poolID = 0;
	        this.gameObject.SetActive(false);
        }

        private void OnClick()
        {
	        // The click is ignored when no callback is set or when the ID is still 0 after Reset.
	        if (_clickCallback is not null && _poolID != 0)
	        {
		        _clickCallback(_poolID);
	        }
        }
    }
}
