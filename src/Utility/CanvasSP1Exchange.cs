/*
 * Drives a modal panel for exchanging activity coins for one SP1 reward. An SP1Event of type
 * Exchange, raised when a list cell is clicked, passes an SP1ExchangeClass to SetData, which fills
 * the icon, name and rarity frame and resets the chosen amount to 1, and then the panel is shown.
 * The add, delete and Max buttons move _currentCount within the bound from GetMaxCount. That bound
 * combines the remaining limit count, what the player's coins can pay for, and a cap of one for
 * prize entries. Confirming sends the request once and hides the panel, and hiding clears the held
 * entry and restores the empty-hint look.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;
using Utilities =Utility.Other.Utilities;
using Utility.Event;
using Utility.Localization;
using Utility.Extensions;
using Utility.UI;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Opens with data on SP1Event and closes on LobbyEvent; both subscriptions are held between
    /// RegisterEvent and UnregisterEvent.
    /// </summary>
    public class CanvasSP1Exchange : BaseUIController, IEventListener<SP1Event>,IEventListener<LobbyEvent>
    {
        private Image Img_Icon;
        private Text txt_Name, txt_Limit;
        /// <summary>
        /// Entry being exchanged, null after HideCanvas; the logic methods either check it
        /// themselves or are reached only through a caller that does.
        /// </summary>
        SP1ExchangeClass _exchangeData=null;
        #region UI
        GameObject _objBG;
        GameObject _objHint;
        RectTransform _rectIcon;
        Image _imgHint;
        Image _imgBG;
        /// <summary>
        /// Frame sprites picked by the item's RARITY in SetData.
        /// </summary>
        [SerializeField]
        Sprite _spriteR;
        [SerializeField]
        Sprite _spriteSR;
        [SerializeField]
        Sprite _spriteSSR;
        Text _txtLevel;
        Button _btnAdd;
        Button _btnDel;
        Button _btnMax;
        #endregion

        /// <summary>
        /// Ceiling used when an entry has no exchange limit (EXCHANGE_COUNT 0) or a price of zero
        /// or less, so the amount stays finite.
        /// </summary>
        const long MaxCountUnlimited = 999;
        /// <summary>
        /// Set when a request is sent and cleared only in ShowCanvas, so repeated OK clicks before
        /// the panel reopens send a single request.
        /// </summary>
        private bool _sending = false;
        #region Unity Flow

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // Img_Icon and Img_BG are each looked up twice because each one feeds two fields
            // below.
            CloseHintFlash.Attach(Utilities.Select(RootTransformCache, transform, "img_frame"));
            Img_Icon = Utilities.Select(RootTransformCache, transform, "Img_Icon").GetComponent<Image>();
            txt_Name = Utilities.Select(RootTransformCache, transform, "txt_Name").GetComponent<Text>();
            txt_Limit = Utilities.Select(RootTransformCache, transform, "txt_Limit").GetComponent<Text>();
            _txtLevel = Utilities.Select(RootTransformCache, transform, "txt_Level").GetComponent<Text>();
            _rectIcon = Utilities.Select(RootTransformCache, transform, "Img_Icon").GetComponent<RectTransform>();
            _imgHint = Utilities.Select(RootTransformCache, transform, "Img_Hint").GetComponent<Image>();
            _imgBG = Utilities.Select(RootTransformCache, transform, "Img_BG").GetComponent<Image>();
            _objBG = Utilities.Select(RootTransformCache, transform, "Img_BG").gameObject;
            _objHint = Utilities.Select(RootTransformCache, transform, "Img_Hint").gameObject;
            _btnAdd = Utilities.Select(RootTransformCache, transform, "btn_add").GetComponent<Button>();
            _btnDel = Utilities.Select(RootTransformCache, transform, "btn_del").GetComponent<Button>();
            _btnMax = Utilities.Select(RootTransformCache, transform, "btn_Max").GetComponent<Button>();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // 关闭
            Utilities.Select(RootTransformCache, transform, "img_blockBG").GetOrAddComponent<ClickEventWithSound>().OnClickCall = HideCanvas;

            // 兑换
            Utilities.Select(RootTransformCache, transform, "btn_OK").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnExchange;

            // 取消
            Utilities.Select(RootTransformCache, transform, "btn_Cancel").GetOrAddComponent<ClickEventWithSound>().OnClickCall = HideCanvas;
            Utilities.Select(RootTransformCache, transform, "btn_Max").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickMax;
            Utilities.Select(RootTransformCache, transform, "btn_add").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickAdd;
            Utilities.Select(RootTransformCache, transform, "btn_del").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickDel;
            // GetOrAddComponent returns the components attached just above, so these lines only
            // add a scene type and sound names to the Max, add and delete buttons.
            Utilities.Select(RootTransformCache, transform, "btn_Max").GetOrAddComponent<ClickEventWithSound>().SceneType = SceneType.GachaShop;
            Utilities.Select(RootTransformCache, transform, "btn_add").GetOrAddComponent<ClickEventWithSound>().SceneType = SceneType.GachaShop;
            Utilities.Select(RootTransformCache, transform, "btn_del").GetOrAddComponent<ClickEventWithSound>().SceneType = SceneType.GachaShop;
            Utilities.Select(RootTransformCache, transform, "btn_add").GetOrAddComponent<ClickEventWithSound>().SoundName = "click_amount";
            Utilities.Select(RootTransformCache, transform, "btn_del").GetOrAddComponent<ClickEventWithSound>().SoundName = "click_amount";
            Utilities.Select(RootTransformCache, transform, "btn_Max").GetOrAddComponent<ClickEventWithSound>().SoundName = "Max";
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SP1Event>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SP1Event>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }
        protected override void InitializeData()
        {
            base.InitializeData();
            // Starts hidden and cleared, so nothing shows until an Exchange event supplies data.
            HideCanvas();
        }
        #endregion

        #region Logic

        /// <summary>
        /// Amount the player has chosen; SetData and Reset put it back to 1.
        /// </summary>
        private int _currentCount = 1;
        /// <summary>
        /// Example: EXCHANGE_COUNT 5 with ExchangeGet 2 leaves 3, and a price of 100 with 250 coins
        /// affords 2, so the result is 2. With EXCHANGE_COUNT 0 the limit side is 999 and only
        /// coins bound it. Prize entries are capped at 1, and results below zero come back as 0.
        /// </summary>
        private int GetMaxCount()
        {
            if (_exchangeData == null || _exchangeData.GachaExchangeClass == null)
            {
                return 0;
            }

            long limitCount = _exchangeData.GachaExchangeClass.EXCHANGE_COUNT;
            long exchangedCount = _exchangeData.ActivityExchangeData != null
                ? _exchangeData.ActivityExchangeData.ExchangeGet
                : 0;
            long countByLimit = limitCount == 0 ? MaxCountUnlimited : limitCount - exchangedCount;

            long countByCost = GetAffordableCount();

            if (countByCost < countByLimit)
            {
                countByLimit = countByCost;
            }

            if (IsPrizeExchange() && countByLimit > 1)
            {
                countByLimit = 1;
            }

            return (int)System.Math.Max(0, countByLimit);
        }

        /// <summary>
        /// A prize entry here is one whose exchange row has a non-zero PRIZE_ID, which is a
        /// separate check from the isPrize flag SetData uses for the name.
        /// </summary>
        private bool IsPrizeExchange()
        {
            return _exchangeData != null
                && _exchangeData.GachaExchangeClass != null
                && _exchangeData.GachaExchangeClass.PRIZE_ID != 0;
        }

        /// <summary>
        /// SetData disables all three buttons for prize entries, whose amount is capped at 1.
        /// </summary>
        private void SetCountButtonsInteractable(bool interactable)
        {
            if (_btnAdd != null)
            {
                _btnAdd.interactable = interactable;
            }

            if (_btnDel != null)
            {
                _btnDel.interactable = interactable;
            }

            if (_btnMax != null)
            {
                _btnMax.interactable = interactable;
            }
        }

        /// <summary>
        /// Needs _exchangeData and its GachaExchangeClass to be set, and callers check this first.
        /// Integer division rounds down, e.g. 250 coins at price 100 gives 2. A price of zero or
        /// less counts as unlimited.
        /// </summary>
        private long GetAffordableCount()
        {
            long cost = _exchangeData.GachaExchangeClass.EXCHANGE_PRICE;
            if (cost <= 0)
            {
                return MaxCountUnlimited;
            }

            return ItemTool.Inst.GetItem("ActivityCoin", "1") / cost;
        }
        void OnClickMax()
        {
            _currentCount = GetMaxCount();
            SetAmount(_currentCount);
        }

        /// <summary>
        /// Increments, then clamps to a freshly computed GetMaxCount. When the maximum is 0, an
        /// amount of 1 goes to 2 and is clamped to 0.
        /// </summary>
        void OnClickAdd()
        {
            _currentCount++;
            if (_currentCount >= GetMaxCount())
            {
                _currentCount = GetMaxCount();
            }
            SetAmount(_currentCount);
        }
        /// <summary>
        /// Never goes below 1, even when the maximum is 0, so the text can read 1/0.
        /// </summary>
        void OnClickDel()
        {
            _currentCount--;
            if (_currentCount <= 0)
            {
                _currentCount = 1;
            }
            SetAmount(_currentCount);
        }
        /// <summary>
        /// Shows chosen/maximum, e.g. 2/3, and recomputes the maximum on every call.
        /// </summary>
        void SetAmount(int value)
        {
            txt_Limit.text = $"{value}/{GetMaxCount()}";
        }
        /// <summary>
        /// Restores the empty look: frame hidden, hint shown, amount back to 1.
        /// </summary>
        void Reset()
        {

            _objBG.SetActive(false);
            _objHint.SetActive(true);
            _currentCount = 1;
        }
        /// <summary>
        /// Entries without an ItemClass are ignored, leaving the widgets and _exchangeData as they
        /// were.
        /// </summary>
        void SetData(SP1ExchangeClass info)
        {
            if(info== null || info.ItemClass == null)
            {
                return;
            }
            _objHint.SetActive(false);
            _objBG.SetActive(true);
            _txtLevel.gameObject.SetActive(false);
            // Rarities other than R, SR and SSR keep the previous frame sprite.
            switch (info.ItemClass.RARITY)
            {
                case "R":
                    _imgBG.sprite = _spriteR;
                    break;
                case "SR":
                    _imgBG.sprite = _spriteSR;
                    break;
                case "SSR":
                    _imgBG.sprite = _spriteSSR;
                    break;
            }

            // Stored before the count logic below, because IsPrizeExchange and GetMaxCount read
            // it.
            _exchangeData = info;
            // The prize name is used only when the flag is set and PrizeInfo exists; otherwise the
            // item's MESSAGE_ID is localized.
            bool isPrize = info.isPrize && info.PrizeInfo != null;
            txt_Name.text = LocalizationMGR.Inst.GetLocalizedString(isPrize ? $"{info.PrizeInfo.NAME_ID}" : (info.ItemClass.MESSAGE_ID ?? ""));
            if (!isPrize && info.ItemClass.PRIZE_TYPE == "SkillCurrency")
            {
                // TARGET_ID is read as skill id, then index, e.g. "12-3" gives skillId 12 and
                // index 3. The sprite is assigned in the callback, and skill icons get a larger
                // 220 by 230 frame.
                string[] targetIdParts = info.ItemClass.TARGET_ID.Split("-");
                int index= int.Parse(targetIdParts[1]);
                int skillId = int.Parse(targetIdParts[0]);
                SkillTextureCacheData.Inst.LoadSkillLeftSprite(index, skillId, spr =>
                {
                    Img_Icon.sprite = spr;
                });
                _rectIcon.sizeDelta = new Vector2(220,230);
            }
            else
            {
                Img_Icon.sprite = info.Sprite;
                _rectIcon.sizeDelta = new Vector2(150, 150);
            }
            // New data always restarts at 1, then refreshes the buttons and the count text.
            _currentCount = 1;
            SetCountButtonsInteractable(!IsPrizeExchange());
            SetAmount(_currentCount);
        }

        /// <summary>
        /// Guards run in order. A pending send, no entry, or no activity record stops silently,
        /// while an amount out of range shows a fade tip.
        /// </summary>
        void OnExchange()
        {
            if (_sending)
            {
                return;
            }

            if (_exchangeData == null)
            {
                return;
            }

            if (_exchangeData.ActivityExchangeData == null)
            {
                return;
            }

            if (_currentCount <= 0 || _currentCount > GetMaxCount())
            {
                // Compares against at least 1 so that a zero amount still tests whether one unit
                // is affordable. The first key is shown when coins fall short, the other key
                // otherwise.
                bool affordFailed = _exchangeData.GachaExchangeClass != null
                    && GetAffordableCount() < System.Math.Max(1, _currentCount);
                TipEvent.Trigger(TipEventType.Fade,
                    LocalizationMGR.Inst.GetLocalizedString(affordFailed ? "388" : "389"));
                return;
            }

            ActivityExchangeData data = _exchangeData.ActivityExchangeData;
            // Set before sending so the guard above blocks repeats until the panel is shown again.
            _sending = true;
            ClientSend.Inst.ActivityExchangeget(_exchangeData.ActivityID, data.ExchangeID, data.ResetTime, _currentCount, "SP1");

            HideCanvas();
        }
        #endregion

        #region Override
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            // Reopening allows a new send.
            _sending = false;
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            // With the entry cleared, later count and exchange calls see no data until SetData
            // runs again.
            _exchangeData = null;
            Reset();
        }
        public void OnEventTrigger(SP1Event events)
        {
            if (events.Type == SP1EventType.Exchange)
            {
                // SetData runs before ShowCanvas, which then clears _sending.
                SetData(events.ExchangeData);
                ShowCanvas();
            }
        }

        /// <summary>
        /// Returning to the lobby closes and clears the panel.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.BackToLobby)
            {
                HideCanvas();
            }
        }

        #endregion
    }
}
