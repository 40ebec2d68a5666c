/*
 * Shows an item's title and description in a panel that starts hidden; Initialized finds the two
 * texts and the back button by name through a cache, and the back button clears both texts and
 * hides the panel again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Other;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// 道具資訊面板
    /// </summary>
    public class ItemInfo : MonoBehaviour
    {
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
        private Text _txtItemTitle;
        private Text _txtItemContent;


        public void Initialized()
        {

            _txtItemTitle = Utilities.Select(RootTransformCache, transform, "txt_ItemTilte").GetComponent<Text>();
            _txtItemContent = Utilities.Select(RootTransformCache, transform, "txt_ItemContent").GetComponent<Text>();

            GameObject go = Utilities.Select(RootTransformCache, transform, "btn_ItemInfoBack");
            ClickEventWithSound clickEventWithSound=go.AddComponent<ClickEventWithSound>();
            // Hooks the back button through an added ClickEventWithSound component rather than a
            // Button listener.
            clickEventWithSound.OnClickCall = OnClickBack;

            ResetDisplay();
            gameObject.SetActive(false);
        }

        public void ResetDisplay()
        {
            _txtItemTitle.text = "";
            _txtItemContent.text = "";
        }
        public void SetData(string title = "", string content = "")
        {
            // A null title becomes empty; the content is assigned as given.
            _txtItemTitle.text = title ?? "";
            _txtItemContent.text = content;
        }

        private void OnClickBack()
        {
            ResetDisplay();
            gameObject.SetActive(false);
        }

    }
}
