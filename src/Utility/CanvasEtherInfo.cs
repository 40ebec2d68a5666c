/*
 * Shows a static Ether workshop info popup when an OpenInfo workshop event arrives and hides it
 * when the lobby base-create screen hides. Its titles are re-localized on each show, and the OK
 * button and the blocking background both close it.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.UI;

namespace Utility
{
    public class CanvasEtherInfo : BaseUIController, IEventListener<EtherWorkshopEvent>, IEventListener<LobbyEvent>
    {
        private Text txt_InfoTitle;
        private Text txt_okTitle;

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.BaseCreateHide)
            {
                HideCanvas();
            }
        }

        public void OnEventTrigger(EtherWorkshopEvent events)
        {
            // All other workshop event types are ignored here. The exchange popup handles them.
            if (events.Type == EtherWorkshopEventType.OpenInfo)
            {
                ShowCanvas();
            }
        }

        /// <summary>
        /// The texts are set before base.ShowCanvas on every show, so a language change appears the
        /// next time the popup opens.
        /// </summary>
        public override void ShowCanvas()
        {
            txt_InfoTitle.text = LocalizationMGR.Inst.GetLocalizedString("8192");
            txt_okTitle.text = LocalizationMGR.Inst.GetLocalizedString("71");
            base.ShowCanvas();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            CloseHintFlash.Attach(Utilities.Select(RootTransformCache, transform, "img_frame"));
            // GetOrAddComponent adds a Text component if the node has none, so these fields are
            // never null after init.
            txt_InfoTitle = Utilities.Select(RootTransformCache, transform, "txt_InfoTitle").GetOrAddComponent<Text>();
            txt_okTitle = Utilities.Select(RootTransformCache, transform, "txt_okTitle").GetOrAddComponent<Text>();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Utilities.Select(RootTransformCache, transform, "img_blockBG").GetOrAddComponent<ClickEventWithSound>().OnClickCall = HideCanvas;
            Utilities.Select(RootTransformCache, transform, "btn_OK").GetOrAddComponent<ClickEventWithSound>().OnClickCall = HideCanvas;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<EtherWorkshopEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<EtherWorkshopEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Starts the popup hidden.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();

            HideCanvas();
        }
    }
}
