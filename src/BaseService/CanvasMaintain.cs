/*
 * Shows a maintenance screen. InitializeUI binds the message text, InitializeUIClickEvent wires
 * the OK button and InitializeData hides the canvas. Show fills the text from an end time and
 * shows the canvas, and confirming hides it and quits the application.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Other;
using Utility.UI;

namespace BaseService
{
    /// <summary>
    /// 維護畫面：顯示維護訊息（含預計結束時間），確認後關閉遊戲。
    /// </summary>
    public class CanvasMaintain : BaseUIController
    {
        const string TXT_MESSAGE = "txt_Message";
        const string BTN_OK = "btn_OK";

        private Text txt_Message;

        /// <summary>Shows the maintenance message for an end time in Unix ms (0 = no end time).</summary>
        public void Show(long endTime)
        {
            // Relies on InitializeUI having already bound txt_Message.
            txt_Message.text = KickCustomerComment.MaintainMessage(endTime);
            ShowCanvas();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            txt_Message = Utilities.Select(RootTransformCache, transform, TXT_MESSAGE).GetOrAddComponent<Text>();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Utilities.Select(RootTransformCache, transform, BTN_OK).GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickOK;
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The screen starts hidden, so it appears only through Show.
            HideCanvas();
        }

        private void OnClickOK()
        {
            // OK offers no way back into the game: the canvas hides and the application quits.
            HideCanvas();
            Application.Quit();
        }
    }
}
