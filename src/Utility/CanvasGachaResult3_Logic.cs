/*
 * Handles re-spinning from the result screen and reacts to gacha, wallet and lobby events.
 * SpinInfo records the pool's id, type and per-spin cost and sets the ticket icons, and
 * UpdatePoolInfo reads ticket and currency balances to recolor the cost labels. A spin button
 * either sends a ticket-only request, or works out the diamonds needed for the ticket shortfall
 * and asks for confirmation first; both paths hide the canvas and raise SpinAgain. SpinResult
 * builds the rows and ResultDetail shows the canvas and starts playback, so the rows exist only if
 * SpinResult arrives before ResultDetail.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    public partial class CanvasGachaResult3 : BaseUIController,
        Event.IEventListener<GachaEvent>,
        Event.IEventListener<LobbyEvent>,
        Event.IEventListener<WalletEvent>
    {
        #region 內部類別

        /// <summary>
        /// One result row: BuildGroups fills either Center alone, or Left with an optional Right.
        /// </summary>
        private class ItemSlotData
        {
            public GachaUserSpinAwardsSkillInfo Left;
            public GachaUserSpinAwardsSkillInfo Right;
            public GachaUserSpinAwardsSkillInfo Center;
        }

        #endregion

        #region 抽卡

        private const string LangNotEnoughMoney = "45";      // 「金額不足」本地化 ID
        private const string LangSpinMsgGeneral = "123";     // 常駐池抽卡確認訊息
        private const string LangSpinMsgActivity = "124";    // 活動池抽卡確認訊息
        private const string LangGachaLabel1 = "8225";     // 抽 1 次按鈕文字
        private const string LangGachaLabel10 = "8226";    // 抽 10 次按鈕文字
        private const string PlaceholderDiamond = "{#Diamond}";
        private const string GammaCoinAccount1 = "1";
        private const string GammaCoinAccount2 = "2";
        private const string TicketItemID = "0";
        private const string GachaCostText1 = "1";
        private const string GachaCostText10 = "10";
        private const string SpriteEventTicket = "system_item_event_lottery_ticket";
        private const string SpriteGeneralTicket = "system_item_lottery_ticket";
        private const int ExtraDelayBeforeCharacterMs = 500;

        private void Gacha1()
        {
            TrySpin(1);
        }

        private void Gacha10()
        {
            TrySpin(10);
        }

        /// <summary>
        /// Balances are refreshed first so the ticket check uses current values.
        /// </summary>
        private void TrySpin(long spinCount)
        {
            UpdatePoolInfo();

            bool isFail = spinCount == 1 ? _isFailTicket1 : _isFailTicket10;
            if (!isFail)
            {
                DestroyGroups();
                // A ticket-only request passes spinCount as the ticket count and 0 diamonds.
                ClientSend.Inst.GachaUserSpin(_poolID, spinCount, spinCount, 0);
                SpinAgain();
                return;
            }

            long ticket = _ticket > 0 ? _ticket : 0;
            // Negative ticket balances count as zero. For example, 10 spins with 3 tickets at a
            // cost of 160 need (10 − 3) × 160 = 1120 diamonds.
            long costDiamond = (spinCount - ticket) * _oneSpinCost;

            // Checked against the sum of both GammaCoin accounts gathered by UpdatePoolInfo.
            if (costDiamond > _money)
            {
                MoneyMsg(LocalizationMGR.Inst.GetLocalizedString(LangNotEnoughMoney)).Forget();
                return;
            }

            string spinMsg = _poolType == PoolTypeActivity
                ? LocalizationMGR.Inst.GetLocalizedString(LangSpinMsgActivity)
                : LocalizationMGR.Inst.GetLocalizedString(LangSpinMsgGeneral);
            // The placeholder in the localized text is replaced with the computed diamond cost.
            spinMsg = spinMsg.Replace(PlaceholderDiamond, $"{costDiamond}");

            SpinMsg(spinMsg, spinCount, ticket, costDiamond).Forget();
        }

        private void UpdatePoolInfo()
        {
            // Nothing is updated until SpinInfo has set a pool type, so the ticket flags keep
            // their previous values.
            if (string.IsNullOrEmpty(_poolType)) return;

            // 原石
            long coin1 = ItemTool.Inst.GetItem("GammaCoin", GammaCoinAccount1);
            long coin2 = ItemTool.Inst.GetItem("GammaCoin", GammaCoinAccount2);
            _money = coin1 + coin2;
            if (_poolType == PoolTypeActivity)
            {
                _ticket = ItemTool.Inst.GetItem("EventTicket", TicketItemID);
            }
            else if (_poolType == PoolTypeGeneral)
            {
                _ticket = ItemTool.Inst.GetItem("GeneralTicket", TicketItemID);
            }

            _txtGacha1.text = LocalizationMGR.Inst.GetLocalizedString(LangGachaLabel1);
            _txtGacha10.text = LocalizationMGR.Inst.GetLocalizedString(LangGachaLabel10);

            // Cost labels turn red when tickets cannot cover the spin, matching the flags TrySpin
            // reads.
            _isFailTicket1 = _ticket < 1;
            _txtGachaCost1.text = GachaCostText1;
            _txtGachaCost1.color = _isFailTicket1 ? _colorRed : _colorWhite;

            _isFailTicket10 = _ticket < 10;
            _txtGachaCost10.text = GachaCostText10;
            _txtGachaCost10.color = _isFailTicket10 ? _colorRed : _colorWhite;
        }

        private async UniTaskVoid SpinMsg(string msg, long count, long ticket, long diamond)
        {
            // _isSpinMsgOpen is shared with MoneyMsg so only one of the two dialogs is open at a
            // time. The finally block resets it even if the dialog throws.
            if (_isSpinMsgOpen) return;
            _isSpinMsgOpen = true;

            try
            {
                var messager = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
                var result = await messager.ShowSubmitWindowResult(
                    LocalizationMGR.Inst.GetLocalizedString("8324"),
                    msg, "", "",
                    false, false, false, true, "", true, false);

                if (result == MessageBox.BoxResult.Confirm)
                {
                    // The request is sent only on Confirm, with the ticket and diamond amounts
                    // computed in TrySpin.
                    ClientSend.Inst.GachaUserSpin(_poolID, count, ticket, diamond);
                    SpinAgain();
                }
            }
            finally
            {
                _isSpinMsgOpen = false;
            }
        }

        private void SpinAgain()
        {
            // Hiding first cancels playback and pools the rows before the next spin is announced.
            HideCanvas();
            GachaEvent.Trigger(GachaEventType.SpinAgain);
        }

        private async UniTaskVoid MoneyMsg(string msg)
        {
            if (_isSpinMsgOpen) return;
            _isSpinMsgOpen = true;

            try
            {
                var messager = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
                await messager.ShowSubmitWindowResult(
                    LocalizationMGR.Inst.GetLocalizedString("8324"),
                    msg, "", "",
                    true, false, false, true, "", true, false);
            }
            finally
            {
                _isSpinMsgOpen = false;
            }
        }
        #endregion

        #region Event 實作

        public void OnEventTrigger(GachaEvent events)
        {
            switch (events.Type)
            {
                case GachaEventType.SpinResult:
                    // Rows are built here as soon as results arrive, possibly while the canvas is
                    // still hidden; ResultDetail later shows and plays them.
                    _listInfo = events.GachaUserSpinInfo.SpinAwards;
                    BuildGroups();
                    break;
                case GachaEventType.ResultDetail:
                    ShowCanvas();
                    StartPlaySequence();
                    break;
                
                case GachaEventType.ResultFinish:
                    // Sets the position marker for the pool type, then hides; an unknown pool type
                    // only hides.
                    if (_poolType == PoolTypeActivity)
                    {
                        CacheData.Inst.SetNowPosition(NowPosition.GachaEvent);
                    }

                    if (_poolType == PoolTypeGeneral)
                    {
                        CacheData.Inst.SetNowPosition(NowPosition.GachaDefault);
                    }

                    HideCanvas();
                    break;
                case GachaEventType.SpinInfo:
                    _poolID = events.PoolID;
                    _poolType = events.PoolType;
                    _oneSpinCost = events.OneSpinCost;
                    _tenSpinCost = events.TenSpinCost;
                    // Icons follow the pool type; any other type keeps the previous sprites.
                    if (_poolType == PoolTypeActivity)
                    {
                        _imgIconCost1.sprite = ResourceService.Inst.GetItem(SpriteEventTicket);
                        _imgIconCost10.sprite = ResourceService.Inst.GetItem(SpriteEventTicket);
                    }

                    if (_poolType == PoolTypeGeneral)
                    {
                        _imgIconCost1.sprite = ResourceService.Inst.GetItem(SpriteGeneralTicket);
                        _imgIconCost10.sprite = ResourceService.Inst.GetItem(SpriteGeneralTicket);
                    }

                    UpdatePoolInfo();
                    break;
            }
        }

        public void OnEventTrigger(WalletEvent events)
        {
            if (events.Type == WalletEventType.CurrencyUpdated)
                UpdatePoolInfo();
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.GoTo:
                    // Navigating to the gacha target keeps this canvas; any other destination, or
                    // Back, hides it.
                    if (events.LobbyTarget == LobbyTarget.Gacha) return;
                    HideCanvas();
                    break;
                case LobbyEventType.Back:
                    HideCanvas();
                    break;
            }
        }
        #endregion
    }
}
