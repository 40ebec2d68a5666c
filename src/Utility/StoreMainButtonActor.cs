/*
 * A tab button that passes its storeMainStatus to cb when clicked and switches its look between
 * the "img_on" and "img_off" children through their CanvasGroups.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class StoreMainButtonActor : MonoBehaviour
    {
        /// <summary>
        /// 選中時顯示的子物件名稱。
        /// </summary>
        private const string UiNameImgOn = "img_on";   
        
        /// <summary>
        /// 未選中時顯示的子物件名稱。
        /// </summary>
        private const string UiNameImgOff = "img_off";

        private Button btn_Click;
        private CanvasGroup canvasGroup_on;
        private CanvasGroup canvasGroup_off;
        public StoreMainStatus storeMainStatus;
        public Action<StoreMainStatus> cb;
        /// <summary>
        /// Call once before the other methods; each extra call adds another click listener.
        /// </summary>
        public void Initialize()
        {
            btn_Click = this.GetComponent<Button>();
           
        
            var onChild = this.transform.Find(UiNameImgOn);
            var offChild = this.transform.Find(UiNameImgOff);
            
            canvasGroup_on = onChild != null ? onChild.GetComponent<CanvasGroup>() : null;

            canvasGroup_off = offChild != null ? offChild.GetComponent<CanvasGroup>() : null;

            btn_Click.onClick.AddListener((() =>
            {
                // cb is read at click time without a null check, so it must be assigned before the
                // first click.
                cb.Invoke(storeMainStatus);
            }));
        }

        /// <summary>
        /// Both children need a CanvasGroup; Show and Hide set opposite alpha, raycast and
        /// interactable states on them.
        /// </summary>
        public void ShowButton()
        {
            canvasGroup_on.alpha = 1;
            canvasGroup_on.blocksRaycasts = true;
            canvasGroup_on.interactable = true;
            
            canvasGroup_off.alpha = 0;
            canvasGroup_off.blocksRaycasts = false;
            canvasGroup_off.interactable = false;
        }
        
        public void HideButton()
        {
            canvasGroup_on.alpha = 0;
            canvasGroup_on.blocksRaycasts = false;
            canvasGroup_on.interactable = false;

            canvasGroup_off.alpha = 1;
            canvasGroup_off.blocksRaycasts = true;
            canvasGroup_off.interactable = true;
        }
    }
}
