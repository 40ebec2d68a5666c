/*
 * Shows a currency description tooltip on a Unity canvas in response to CurrencyHintEvent
 * notifications. InitializeUI finds the tooltip, text and background-close nodes by name and
 * caches them. RegisterEvent subscribes this canvas, and OnEventTrigger routes show and hide
 * requests. Showing fills the text, picks the arrow sprite and moves the tooltip horizontally
 * before the base canvas appears. The canvas starts hidden, and a background tap closes it.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;


namespace Lobby
{
    /// <summary>
    /// 貨幣提示 Canvas。
    /// </summary>
    public class CanvasCurrencyHint : BaseUIController, IEventListener<CurrencyHintEvent>
    {
        /// <summary>
        /// These are filled only in InitializeUI, so SetData and SetTooltipPosition depend on that
        /// having run first.
        /// </summary>
        private RectTransform _rect_Tooltip;
        private Text          _txt_Desc;
        private RectTransform _rect_Desc;

        private BackgroundCloseActor _backgroundCloseActor;

        [SerializeField] private TopUISafeAreaActor _topSafeAreaActor;

        // Arrow=置中 / Arrow2=置右。
        [SerializeField] private Sprite _spriteArrowCenter;
        [SerializeField] private Sprite _spriteArrowRight;

        private Image _img_Tooltip;

        /// <summary>
        /// These are the tooltip's anchored X values. Position ids 2 and 3 use 240, and every other
        /// id uses 55.
        /// </summary>
        private const float PositionXLeft  = 55f;
        private const float PositionXRight = 240f;
        private const float DescWidth      = 400f;

        /// <summary>
        /// This is the default position id, and it is the only id that selects the centred arrow
        /// sprite.
        /// </summary>
        private const int PositionIdArrowCenter = 1;

        private const string TooltipNodeName        = "Tooltip";
        private const string TxtDescNodeName        = "txt_desc";
        private const string BackgroundCloseNodeName = "BackgroundCloseFullScreenScaler";

        public void OnEventTrigger(CurrencyHintEvent events)
        {
            // Event types other than ShowCanvas and HideCanvas are ignored.
            switch (events.Type)
            {
                case CurrencyHintEventType.ShowCanvas:
                    ShowCanvas(events.Description, events.PositionId);
                    break;
                case CurrencyHintEventType.HideCanvas:
                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// 開啟貨幣提示，並依畫面位置顯示對應提示框。
        /// </summary>
        public void ShowCanvas(string description, int positionId = PositionIdArrowCenter)
        {
            // The content and placement are set before base.ShowCanvas, so the tooltip first
            // appears already filled and positioned.
            SetData(description, positionId);
            base.ShowCanvas();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _rect_Tooltip        = Utilities.Select(RootTransformCache, this.transform, TooltipNodeName).GetComponent<RectTransform>();
            _txt_Desc            = Utilities.Select(RootTransformCache, this.transform, TxtDescNodeName).GetComponent<Text>();
            _rect_Desc           = Utilities.Select(RootTransformCache, this.transform, TxtDescNodeName).GetComponent<RectTransform>();
            // GetOrAddComponent makes sure the actor exists even if the node was built without it.
            _backgroundCloseActor = Utilities.Select(RootTransformCache, this.transform, BackgroundCloseNodeName).GetOrAddComponent<BackgroundCloseActor>();
            _img_Tooltip         = _rect_Tooltip.GetComponent<Image>();

            _backgroundCloseActor.InitializeUI();
            // A tap on the full-screen background hides the canvas through the same path as a
            // HideCanvas event.
            _backgroundCloseActor.CloseCallback = HideCanvas;
            _topSafeAreaActor.ApplyNotchOffsetToUserFrame();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CurrencyHintEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CurrencyHintEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Hiding here keeps the tooltip invisible until the first ShowCanvas event.
            HideCanvas();
        }

        private void SetData(string description, int positionId)
        {
            // The width is reset to 400 and the current height is kept.
            _rect_Desc.sizeDelta = new Vector2(DescWidth, _rect_Desc.sizeDelta.y);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_rect_Desc);

            _txt_Desc.text = description;
            SetBgSprite(positionId);
            SetTooltipPosition(positionId);
        }

        private void SetBgSprite(int positionId)
        {
            // If the Tooltip node has no Image, the sprite is left unchanged.
            if (_img_Tooltip == null)
            {
                return;
            }

            // For example, id 1 gives the centre arrow, while 2, 3, 0 or 4 give the right arrow. A
            // sprite that is not assigned keeps the current one.
            Sprite targetSprite = positionId == PositionIdArrowCenter ? _spriteArrowCenter : _spriteArrowRight;
            if (targetSprite != null)
            {
                _img_Tooltip.sprite = targetSprite;
            }
        }

        private void SetTooltipPosition(int positionId)
        {
            // For example, id 2 gives X = 240 and id 1 gives 55. Id 4 therefore gets the right
            // sprite but the left X.
            float targetPositionX = (positionId == 2 || positionId == 3)
                                  ? PositionXRight
                                  : PositionXLeft;

            // anchoredPosition is a Vector2 value, so it is copied, edited and assigned back, and
            // Y keeps its previous value.
            Vector2 anchoredPosition = _rect_Tooltip.anchoredPosition;
            anchoredPosition.x = targetPositionX;
            _rect_Tooltip.anchoredPosition = anchoredPosition;
            LayoutRebuilder.ForceRebuildLayoutImmediate(_rect_Tooltip);
        }
    }
}
