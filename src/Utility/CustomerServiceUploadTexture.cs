/*
 * One picture slot in the customer-service form: a CanvasGroup toggles it between visible and
 * hidden, the add and remove buttons swap when an image is set or cleared, and removal reports the
 * slot's index through RemoveCallback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class CustomerServiceUploadTexture : MonoBehaviour
    {
        public CanvasGroup canvasGroup;
        public Button btn_AddTexture;
        public Button btn_RemoveTexture;
        public Image image_AddTexture;

        public Action<int, byte[]> FinishCallback;
        public Action<int> RemoveCallback;

        /// <summary>
        /// Index reported to the callbacks; CanvasCustomerServiceCenter uses it as the slot's
        /// position in its list and its byte list.
        /// </summary>
        public int index;

        public void Initialize()
        {
            btn_AddTexture.onClick.AddListener(DoAddTexture);
            btn_RemoveTexture.onClick.AddListener(DoRemoveTexture);

            Hide();
        }

        public void SetSperite(Texture2D texture)
        {
            btn_AddTexture.gameObject.SetActive(false);
            btn_RemoveTexture.gameObject.SetActive(true);
            
            // The sprite covers the whole texture with its pivot at the centre.
            image_AddTexture.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f)); 
        }
        
        public void Reset()
        {
            btn_AddTexture.gameObject.SetActive(true);
            btn_RemoveTexture.gameObject.SetActive(false);
        }
        
        public void Show()
        {
            canvasGroup.alpha = 1;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
        }

        public void Hide()
        {
            canvasGroup.alpha = 0;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }
        
        private void DoAddTexture()
        {
            Debug.LogWarning("[CustomerServiceUploadTexture] 相簿選圖已移除，客服圖片上傳停用。");
        }

        private void DoRemoveTexture()
        {
            Hide();
            // The slot is reset before the owner lays out the remaining images again.
            Reset();
            RemoveCallback.Invoke(index);
        }
    }
}
