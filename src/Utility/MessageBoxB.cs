/*
 * Shows an announcement box of paired images and texts in a scrolling content area, toggled
 * through a CanvasGroup rather than by deactivating the object. Start collects the picture and
 * body slots from the content's children and hides the box. SetMessageInformation fills slots by
 * index and shows it, and any close, from the button or Close, clears every slot and fires the
 * stored callback once.
 */
using UnityEngine;
using Utility.Other;
using UnityEngine.UI;
using System.Collections.Generic;
using System;

namespace Utility
{
    //《公告訊息框》
    public class MessageBoxB : MonoBehaviour
    {
        #region 變數

        //《通用》
        public List<Image> img_list = new List<Image>();
        public List<Text> txt_list = new List<Text>();

        //《通用物件》
        public CanvasGroup canvasGroup;
        public Button btn_Close;
        public RectTransform rect_Frame;
        public RectTransform rect_ScrollView;
        public RectTransform rect_Content;    
        public Image img_Frame;

        #endregion
        #region 初始化

        /// <summary>關閉訊息框時呼叫的回呼</summary>
        private Action closeAction;
        void Start()
        {
            Initialize();
            Hide();
        }

        #endregion
        #region 《設定訊息框》

        /// <summary>設定背景與內容並顯示訊息框；關閉時呼叫 cb</summary>
        public void SetMessageInformation(Sprite background, List<MessageBoxB_Info> data, Action cb = null)
        {
            // Replaces any earlier callback without calling it.
            closeAction = cb;
            img_Frame.sprite = background;
            
            for (int i = 0; i < data.Count; i++)
            {
                // data[i] fills the i-th collected picture and body slot, so data needs no more
                // entries than the slots Initialize found.
                img_list[i].sprite = data[i].sprite;
                txt_list[i].text = data[i].message;

                #region 《跳出來就表示為動態物件，所以需要事先啟用物件》

                // Slots left without a sprite or text stay hidden from the last Hide.
                if (data[i].sprite != null) img_list[i].gameObject.SetActive(true);
                if (txt_list[i].text != "") txt_list[i].gameObject.SetActive(true);

                #endregion
            }

            Show();

        }

        #endregion   
        #region 《關閉訊息框》

        public void Close()
        {
            Hide();
        }

        #endregion
        #region 《初始化訊息框》

        void Initialize()
        {
            rect_Frame.sizeDelta = new Vector2(756, 960);

            btn_Close.onClick.AddListener(() => Hide());

            #region 《設定動態物件》

            // Slots are matched by child name and appended in child order, after any entries
            // already assigned in the inspector.
            for (int i = 0; i < rect_Content.childCount; i++)
            {
                if (rect_Content.GetChild(i).gameObject.name.Contains("img_Pic"))
                    img_list.Add(rect_Content.GetChild(i).GetComponent<Image>());

                if (rect_Content.GetChild(i).gameObject.name.Contains("txt_Body"))
                    txt_list.Add(rect_Content.GetChild(i).GetComponent<Text>());
            }

            #endregion
        }

        #endregion
        #region 《訊息框顯示隱藏》

        void Hide()
        {
            // The callback runs before the slots are cleared, then is dropped so a second Hide
            // does not fire it again.
            if (closeAction != null)
            {
                closeAction?.Invoke();
            }
            closeAction = null;

            // Alpha 0 alone would still catch clicks; turning off interactable and blocksRaycasts
            // lets input pass through the hidden box.
            canvasGroup.alpha = 0;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            img_Frame.sprite = null;

            #region 《內容設定清空》

            foreach (Image img in img_list)
            {
                img.sprite = null;
                img.gameObject.SetActive(false);
            }

            foreach (Text text in txt_list)
            {
                text.text = "";
                text.gameObject.SetActive(false);
            }

            #endregion
        }
        void Show()
        {
            canvasGroup.alpha = 1;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
        }

        #endregion 
    }
}
