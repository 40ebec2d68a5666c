/*
 * Account panel that shows the current player's nickname, ID and level, opened and closed through
 * AccountStatusEvent. InitializeUI finds the text fields by child name, InitializeUIClickEvent
 * wires the close button, and the panel listens for the event while it is registered. Each
 * ShowCanvas reads CacheData.SelfInfo again, so the texts match the cache at the moment of
 * opening.
 */
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// 帳號狀態：顯示目前帳號的暱稱、ID 與等級，由 AccountStatusEvent 開關。
    /// </summary>
    public class CanvasAccountStatus : BaseUIController, IEventListener<AccountStatusEvent>
    {
        /// <summary>
        /// These are the child names passed to Utilities.Select, so renaming a child in the
        /// hierarchy needs the same change here.
        /// </summary>
        const string TXT_NICKNAME = "txt_NickName";
        const string TXT_ID = "txt_ID";
        const string TXT_LEVEL = "txt_Level";
        const string BTN_CLOSE = "btn_Close";

        private Text txt_NickName;
        private Text txt_ID;
        private Text txt_Level;

        public void OnEventTrigger(AccountStatusEvent events)
        {
            switch (events.Type)
            {
                case AccountStatusEventType.ShowCanvas:
                    ShowCanvas();
                    break;
                case AccountStatusEventType.HideCanvas:
                    HideCanvas();
                    break;
            }
        }

        public override void ShowCanvas()
        {
            var info = Singleton<CacheData>.Inst.SelfInfo;
            // Without SelfInfo every text is set to empty, so nothing from an earlier player is
            // left showing.
            txt_NickName.text = info?.NickName ?? string.Empty;
            txt_ID.text = info != null ? info.ID.ToString() : string.Empty;
            txt_Level.text = info != null ? info.Level.ToString() : string.Empty;
            // The texts are filled before the base call shows the panel.
            base.ShowCanvas();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            txt_NickName = Utilities.Select(RootTransformCache, transform, TXT_NICKNAME).GetOrAddComponent<Text>();
            txt_ID = Utilities.Select(RootTransformCache, transform, TXT_ID).GetOrAddComponent<Text>();
            txt_Level = Utilities.Select(RootTransformCache, transform, TXT_LEVEL).GetOrAddComponent<Text>();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Utilities.Select(RootTransformCache, transform, BTN_CLOSE).GetOrAddComponent<ClickEventWithSound>().OnClickCall = HideCanvas;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<AccountStatusEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            // This pairs with the subscription in RegisterEvent so the event manager drops this
            // listener.
            EventMGR.UnSubscribe<AccountStatusEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The panel starts hidden until it is shown.
            HideCanvas();
        }
    }
}
