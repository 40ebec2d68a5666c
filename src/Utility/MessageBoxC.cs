/*
 * Shows a second announcement box with the same slot layout as MessageBoxB but with no close
 * callback and no fixed frame size. Start gathers picture and body slots from the content's
 * children and hides the box. SetMessageInformation normalizes each message's line breaks, fills
 * slots by index and shows the box, and closing clears every slot.
 */
using UnityEngine;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using UnityEngine.UI;
using System.Collections.Generic;
using System;

namespace Utility
{
    //《公告訊息框》
    public class MessageBoxC : MonoBehaviour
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

        void Start()
        {
            Initialize();
            Hide();
        }

        #endregion
        #region 《設定訊息框》

        public void SetMessageInformation(List<MessageBoxC_Info> data)
        {
            for (int i = 0; i < data.Count; i++)
            {
                // Entry i goes to the i-th collected slot, so data needs no more entries than
                // slots.
                img_list[i].sprite = data[i].sprite;
                string text = data[i].message;
                // CRLF and lone CR endings become \n, and a literal backslash followed by n
                // becomes a real line break; e.g. the characters A\nB render on two lines.
                text = text.Replace("\r\n", "\n").Replace("\r", "\n");
                text = text.Replace("\\n", "\n");
                txt_list[i].text = text;

                #region 《跳出來就表示為動態物件，所以需要事先啟用物件》

                // Slots without content stay hidden from the previous Hide.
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
            btn_Close.onClick.AddListener(() => Hide());

            #region 《設定動態物件》

            // Collects slots by child name in child order, appending after any inspector-assigned
            // entries.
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
            // All three settings are needed: alpha hides the box, while interactable and
            // blocksRaycasts stop the invisible box from taking input.
            canvasGroup.alpha = 0;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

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
