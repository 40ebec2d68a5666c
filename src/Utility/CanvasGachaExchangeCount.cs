/*
 * Runs the quantity popup for one exchange row. An OnExchangeTarget event carries the row, and
 * ShowExchangeInput fills the title, icon and rarity backplate and opens the popup. OnExchange
 * checks the typed amount before sending the use request. An ExchangeUse reply updates the held
 * row's count and closes the popup. While open, the tracked position is GachaExchangeInput;
 * closing sets it back to GachaExchange, and the input falls back to 1.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using static Utility.Other.Utilities;

namespace Utility
{
    public class CanvasGachaExchangeCount : BaseUIController, IEventListener<GachaEvent>, IEventListener<BackEvent>, IEventListener<LobbyEvent>
    {
        //交換input
        private InputField _inputFieldExchangeCount;
        //佔位圖樣
        private Image _imgExchangeIcon;
        //資料內容
        private GachaExchangeClass _gachaExchangeClass;
        //交換名稱
        private Text _imgExchangeItemTitle;
        //背景背板
        private Image _imgExchangeinputShopCommodity;
        //背板-R
        [SerializeField] private Sprite _spriteR;
        //背板-SR
        [SerializeField] private Sprite _spriteSr;
        //背板-SSR
        [SerializeField] private Sprite _spriteSsr;
        //角色的圖片
        [SerializeField] private Character _character;
        //裁切背景
        private BackgroundCloseActor _backgroundCloseActor;
        public void OnEventTrigger(BackEvent events)
        {
            // Back navigation closes only this popup, not the exchange screen beneath it.
            if (events.Type == BackEventType.CloseGachaExchangeInput)
            {
                OnClose();
            }
        }
        public void OnEventTrigger(GachaEvent events)
        {
            switch (events.Type)
            {
                case GachaEventType.OnExchangeTarget:
                    // Keeps the row instance sent by the clicked ExchangeRankItem, so count
                    // changes made here are seen by that item too.
                    _gachaExchangeClass = events.GachaExchangeClass;
                    ShowExchangeInput();
                    break;
                case GachaEventType.ExchangeUse:
                    // Rows with EXCHANGE_COUNT 0 have no limit and are not counted. E.g. count 5
                    // with GetCount 3 and UseCount 2 reaches 5 and is marked capped. The popup
                    // closes in either case.
                    if (_gachaExchangeClass.EXCHANGE_COUNT != 0)
                    {
                        _gachaExchangeClass.GetCount += events.GachapooluserExchangeuseInfo.UseCount;
                        if (_gachaExchangeClass.GetCount >= _gachaExchangeClass.EXCHANGE_COUNT)
                        {
                            _gachaExchangeClass.IsUpperLimit = true;
                        }
                    }
                    OnClose();
                    break;
            }
        }
        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.HideAllPanel:
                    HideCanvas();
                    break;
            }
        }
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _character.Initialization();
            _inputFieldExchangeCount = Select(RootTransformCache, transform, "InputField_ExchangeCount").GetOrAddComponent<InputField>();
            _imgExchangeIcon = Select(RootTransformCache, transform, "img_ExchangeIcon").GetOrAddComponent<Image>();
            _imgExchangeinputShopCommodity = Select(RootTransformCache, transform, "img_exchangeinput_shop_commodity").GetOrAddComponent<Image>();
            _imgExchangeItemTitle = Select(RootTransformCache, transform, "img_exchange_item_title").GetOrAddComponent<Text>();
            // The full-screen background closes the popup through CloseCallback, using the same
            // OnClose.
            _backgroundCloseActor = Select(RootTransformCache, transform, "BackgroundCloseFullScreenScaler").GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = OnClose;
            // onEndEdit refills an emptied field with 1.
            _inputFieldExchangeCount.onEndEdit.AddListener(OnInputEnd);
        }
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Select(RootTransformCache, transform, "btn_Exchange").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnExchange;
        }
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<GachaEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<GachaEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }
        protected override void InitializeData()
        {
            base.InitializeData();
            // The field reads 1 before the popup is first shown.
            ResetInput();
            HideCanvas();
        }

        private void ShowExchangeInput()
        {
            CacheData.Inst.SetNowPosition(NowPosition.GachaExchangeInput);
            // Resolves the skill ID from TARGET_ID the same way ExchangeRankItem does; ITEM_NAME
            // must exist in ItemTable here.
            var targetID = ItemTable.Inst.FindDataByName(_gachaExchangeClass.ITEM_NAME).TARGET_ID.Split('-');
            var id = 0;
            if (targetID.Length != 0)
            {
                id = int.Parse(targetID[0]);
            }
            var data = SkillTable.Inst.FindDataByID(id);
            var name = LocalizationMGR.Inst.GetLocalizedString(ItemTable.Inst.FindDataByName(_gachaExchangeClass.ITEM_NAME).MESSAGE_ID ?? "");
            _imgExchangeItemTitle.text = name;
            var icon = ItemTable.Inst.FindDataByName(_gachaExchangeClass.ITEM_NAME).ICON;
            // SkillCurrency icons arrive through a ResourceService callback, while other items get
            // their icon by name directly.
            if (ItemTable.Inst.FindDataByName(_gachaExchangeClass.ITEM_NAME).PRIZE_TYPE == "SkillCurrency")
            {
                    ResourceService.Inst.GetSkillIconByID(_gachaExchangeClass.CHARACTER_ID,id,(sprite) =>
                    {
                        _imgExchangeIcon.sprite = sprite;
                    });
                
            }else
            {
                _imgExchangeIcon.sprite = ResourceService.Inst.GetItem(icon);
            }
            if (data != null)
            {
                // Rarities other than R, SR and SSR, or a missing skill, leave the previous row's
                // backplate.
                switch (data.RARITY)
                {
                    case "R":
                        _imgExchangeinputShopCommodity.sprite = _spriteR;
                        break;
                    case "SR":
                        _imgExchangeinputShopCommodity.sprite = _spriteSr;
                        break;
                    case "SSR":
                        _imgExchangeinputShopCommodity.sprite = _spriteSsr;
                        break;
                }
            }
            ShowCanvas();
            // After showing, opens the closing background and plays each CharacterScale module.
            _backgroundCloseActor.OpenBackgroundClose();
            foreach (var scale in _character.FindModules<CharacterScale>())
            {
                scale.DoScale();
            }
        }
        //送出交換
        private void OnExchange()
        {
            // Validation order: a blank field becomes 1, and capped rows stop silently.
            // Non-numeric or non-positive input resets to 1. The limit and currency checks each
            // show a tip.
            if (_inputFieldExchangeCount.text == "")
            {
                _inputFieldExchangeCount.text = "1";
            }

            if (_gachaExchangeClass.IsUpperLimit)
            {
                return;
            }
            if (!int.TryParse(_inputFieldExchangeCount.text, out var change) || change <= 0)
            {
                ResetInput();
                return;
            }
            // The remaining allowance is EXCHANGE_COUNT - GetCount, e.g. 5 - 3 leaves 2, so
            // entering 3 shows tip 389. EXCHANGE_COUNT 0 skips this check.
            if (_gachaExchangeClass.EXCHANGE_COUNT != 0 && change > _gachaExchangeClass.EXCHANGE_COUNT - _gachaExchangeClass.GetCount)
            {
                TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString("389"));
                return;
            }
            // The cost is computed in long so large amounts cannot overflow int: 100000 × 50000 is
            // 5,000,000,000, above int.MaxValue.
            if (ItemTool.Inst.GetItem("SkillEther", "0") < change * (long)_gachaExchangeClass.EXCHANGE_PRICE)
            {
                TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString("388"));
                return;
            }
            // Nothing changes locally until the ExchangeUse event comes back.
            ClientSend.Inst.GachaPoolUserExchangeUse(_gachaExchangeClass.EXCHANGE_ID, _gachaExchangeClass.ResetTime, change);
        }
        //input變動時
        private void OnInputEnd(string msg)
        {
            if (_inputFieldExchangeCount.text == "")
            {
                _inputFieldExchangeCount.text = "1";
            }
        }
        //重置輸入欄
        private void ResetInput()
        {
            _inputFieldExchangeCount.text = "1";
        }
        private void OnClose()
        {
            // Sets the tracked position back to the exchange screen, which this method leaves
            // open.
            CacheData.Inst.SetNowPosition(NowPosition.GachaExchange);
            ResetInput();
            HideCanvas();
        }
    }
}
