/*
 * Drives the one-spin and ten-spin buttons of a gacha pool panel: it finds its child widgets by
 * name, colours the costs from the wallet's ticket count, and sends spin requests to the server.
 * InitializeUI must run before SetPoolInformation, which writes to the widgets InitializeUI
 * resolves and then calls UpdatePoolInfo to set the shortage flags that Gacha1 and Gacha10 read.
 * When tickets are short, the player gets a diamond top-up dialog (SpinMsg), or a store dialog
 * (MoneyMsg) if diamonds are short too; both share one open flag so only one shows at a time.
 * Update polls the end time and raises OnPoolExpired when spinning becomes locked.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using Utility.Extensions;
using Utility.UI;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace Utility {
    public class GachaSpinInformationActor : MonoBehaviour {
        private const string PoolTypeActivity="活動池";
        private const string PoolTypeGeneral="常駐池";
        private const string SpriteEventTicket="system_item_event_lottery_ticket";
        private const string SpriteGeneralTicket="system_item_lottery_ticket";
        Text _txtTime;
        Color _colorRed=Color.red;
        Color _colorGray=Color.gray;
        Color _colorWhite=Color.white;
        Color _colorBlack=new Color32 (255, 255, 255, 255);
        RectTransform _imgTimeBk;
        Text _txtGachaCost1;
        Text _txtGachaCost10;
        Button _btnGacha1;
        Button _btnGacha10;
        Image _imgGacha1;
        Image _imgGacha10;
        Image _imgIconCost1;
        Image _imgIconCost10;
        int _poolID;
        /// <summary>
        /// True when the wallet held fewer than 1 ticket at the last UpdatePoolInfo; Gacha1 then
        /// takes the diamond path instead of spending a ticket.
        /// </summary>
        bool _isFailTicket1;
        /// <summary>
        /// Same as the flag above for the ten-spin button, with a threshold of 10 tickets.
        /// </summary>
        bool _isFailTicket10;
        /// <summary>
        /// Seeded from the pool info and cleared by UpdatePoolInfo when the countdown text comes
        /// back empty; once it is false, Update stops polling.
        /// </summary>
        bool _isCanSpin;
        int _oneSpinCost;
        int _tenSpinCost;
        string _poolType;
        /// <summary>
        /// Set while either confirmation dialog is waiting for an answer, so repeated taps cannot
        /// stack dialogs.
        /// </summary>
        bool _isSpinMsgOpen;
        [SerializeField] GachaWalletActor _gachaWalletActor;
        /// <summary>
        /// Passed, together with this transform, to every Utilities.Select lookup in InitializeUI.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject> ();
        GachaInformationPoolInfo _poolInfo;
        const float ExpireCheckInterval=1f;
        /// <summary>
        /// Counts down to the next expiry check; because it starts at zero, the first eligible
        /// frame checks at once.
        /// </summary>
        float _expireCheckTimer;

        /// <summary>
        /// Raised by RefreshExpired only on the refresh where spinning changes from allowed to
        /// locked.
        /// </summary>
        public Action OnPoolExpired;

        void Update () {
            // An EndTime of 0 is a pool with no deadline, and a locked pool has nothing left to
            // expire, so polling stops in both cases.
            if (!_isCanSpin || _poolInfo == null || _poolInfo.EndTime == 0) {
                return;
            }
            // Unscaled time keeps the check running while Time.timeScale is zero.
            _expireCheckTimer-=Time.unscaledDeltaTime;
            if (_expireCheckTimer>0f) {
                return;
            }
            // Limits the remaining-time query to once per ExpireCheckInterval.
            _expireCheckTimer=ExpireCheckInterval;
            // Less than one second left counts as ended; for example, 0.4 s remaining triggers a
            // refresh that may lock the buttons.
            if (GachaTimeFormatter.GetRemain (_poolInfo.EndTime).TotalSeconds<1) {
                RefreshExpired ();
            }
        }

        /// <summary>
        /// Resolves every widget by child name and wires the click handlers; it must run before
        /// SetPoolInformation or UpdatePoolInfo, which dereference these fields. Text labels are
        /// added if absent, while buttons and images are fetched with GetComponent.
        /// </summary>
        public void InitializeUI () {
            _txtTime = Utilities.Select (RootTransformCache, transform, "txt_time").GetOrAddComponent<Text> ();
            _imgTimeBk = Utilities.Select (RootTransformCache, transform, "img_time_bk").GetComponent<RectTransform> ();
            _txtGachaCost1 = Utilities.Select (RootTransformCache, transform, "txt_GachaCost_1").GetOrAddComponent<Text> ();
            _txtGachaCost10 = Utilities.Select (RootTransformCache, transform, "txt_GachaCost_10").GetOrAddComponent<Text> ();
            _btnGacha1 = Utilities.Select (RootTransformCache, transform, "btn_Gacha1").GetComponent<Button> ();
            _btnGacha10 = Utilities.Select (RootTransformCache, transform, "btn_Gacha10").GetComponent<Button> ();
            _imgGacha1 = Utilities.Select (RootTransformCache, transform, "img_Gacha1").GetComponent<Image> ();
            _imgGacha10 = Utilities.Select (RootTransformCache, transform, "img_Gacha10").GetComponent<Image> ();
            _imgIconCost1 = Utilities.Select (RootTransformCache, transform, "img_icon_cost_1").GetComponent<Image> ();
            _imgIconCost10 = Utilities.Select (RootTransformCache, transform, "img_icon_cost_10").GetComponent<Image> ();
            var txtTen = Utilities.Select (RootTransformCache, transform, "txt_Gacha1").GetOrAddComponent<Text> ();
            var txtOne = Utilities.Select (RootTransformCache, transform, "txt_Gacha10").GetOrAddComponent<Text> ();
            txtTen.text = LocalizationMGR.Inst.GetLocalizedString ("8225");
            txtOne.text = LocalizationMGR.Inst.GetLocalizedString ("8226");
            // Assignment replaces any earlier OnClickCall, so calling InitializeUI again does not
            // register a second handler.
            Utilities.Select (RootTransformCache, transform, "btn_Gacha1").GetOrAddComponent<ClickEventWithSound> ().OnClickCall = Gacha1;
            Utilities.Select (RootTransformCache, transform, "btn_Gacha10").GetOrAddComponent<ClickEventWithSound> ().OnClickCall = Gacha10;
        }
        /// <summary>
        /// Recomputes the shortage flags and colours from the current ticket count, then applies
        /// the expiry lock; RefreshExpired detects expiry by comparing _isCanSpin before and after
        /// this call.
        /// </summary>
        public void UpdatePoolInfo () {
            if (_isCanSpin) {
                _imgGacha1.color=_colorWhite;
                _imgGacha10.color=_colorWhite;
                // With 4 tickets, for example, the one-spin cost keeps its normal colour while the
                // ten-spin cost turns red and _isFailTicket10 is set.
                if (_gachaWalletActor.GetTicket ()<1) {
                    _isFailTicket1=true;
                    _txtGachaCost1.text=string.Format ("{0}", 1);
                    _txtGachaCost1.color=_colorRed;
                } else {
                    _isFailTicket1=false;
                    _txtGachaCost1.text=string.Format ("{0}", 1);
                    _txtGachaCost1.color=_colorBlack;
                }
                if (_gachaWalletActor.GetTicket ()<10) {
                    _isFailTicket10=true;
                    _txtGachaCost10.text=string.Format ("{0}", 10);
                    _txtGachaCost10.color=_colorRed;
                } else {
                    _isFailTicket10=false;
                    _txtGachaCost10.text=string.Format ("{0}", 10);
                    _txtGachaCost10.color=_colorBlack;
                }
            } else {
                // A locked pool is greyed out, and the shortage flags keep their last values.
                _txtGachaCost1.color=_colorGray;
                _txtGachaCost10.color=_colorGray;
                _imgGacha1.color=_colorGray;
                _imgGacha10.color=_colorGray;
            }
            if (_poolInfo!=null) {
                if (_poolInfo.EndTime==0) {
                    _txtTime.text="";
                } else {
                    // Null or empty countdown text locks spinning: both buttons turn red and their
                    // Button components are disabled, overriding the colours set above.
                    if (string.IsNullOrEmpty (GachaTimeFormatter.BuildRemainText (_poolInfo.EndTime))) {
                        _isCanSpin=false;
                        _txtGachaCost1.color=_colorRed;
                        _imgGacha1.color=_colorRed;
                        _btnGacha1.enabled=false;
                        _txtGachaCost10.color=_colorRed;
                        _imgGacha10.color=_colorRed;
                        _btnGacha10.enabled=false;
                    }
                }
            }
        }

        /// <summary>
        /// Binds the panel to a pool. _poolType is stored before ApplyTicketSprite, which branches
        /// on it, and the shortage flags are reset before UpdatePoolInfo recomputes them.
        /// </summary>
        public void SetPoolInformation (GachaInformationPoolInfo poolInfo, int poolID) {
            _poolInfo=poolInfo;
            _poolID=poolID;
            _poolType=poolInfo.PoolType;
            _isFailTicket1=false;
            _isFailTicket10=false;
            _oneSpinCost=poolInfo.OneSpinCost;
            _tenSpinCost=poolInfo.TenSpinCost;
            _isCanSpin=poolInfo.IsCanSpin;
            // If the new pool allows spinning, this re-enables buttons that an earlier expiry lock
            // disabled.
            _btnGacha1.enabled=poolInfo.IsCanSpin;
            _btnGacha10.enabled=poolInfo.IsCanSpin;
            ApplyTicketSprite (_imgIconCost1);
            ApplyTicketSprite (_imgIconCost10);
            UpdatePoolInfo ();
        }

        /// <summary>
        /// The same check Update makes, but with no side effects: false with no pool or no
        /// deadline, true once less than one second remains.
        /// </summary>
        public bool IsPoolExpired () {
            if (_poolInfo == null || _poolInfo.EndTime == 0) {
                return false;
            }
            return GachaTimeFormatter.GetRemain (_poolInfo.EndTime).TotalSeconds<1;
        }

        /// <summary>
        /// Pool types other than the two constants leave the icon's current sprite unchanged.
        /// </summary>
        void ApplyTicketSprite (Image icon) {
            if (_poolType==PoolTypeActivity) {
                icon.sprite=ResourceService.Inst.GetItem (SpriteEventTicket);
            }
            if (_poolType==PoolTypeGeneral) {
                icon.sprite=ResourceService.Inst.GetItem (SpriteGeneralTicket);
            }
        }

        /// <summary>
        /// Returns true only when this refresh moved _isCanSpin from true to false, and fires
        /// OnPoolExpired in that case; a pool that was already locked returns false, so the event
        /// fires once per lock.
        /// </summary>
        bool RefreshExpired () {
            bool wasCanSpin=_isCanSpin;
            UpdatePoolInfo ();
            if (!wasCanSpin || _isCanSpin) {
                return false;
            }
            if (OnPoolExpired!=null) {
                OnPoolExpired ();
            }
            return true;
        }

        void Gacha1 () {
            // While CacheData.Inst.IsGuideGachaSpin is set the button does nothing, before any
            // other check runs.
            if (CacheData.Inst.IsGuideGachaSpin) {
                return;
            }
            // UI 文字/顏色/按鈕仍由 Update/UpdatePoolInfo 輪詢刷新，但這裡自己
            // 強制判定一次，確保過期當幀即可阻擋。
            if (RefreshExpired ()) {
                return;
            }
            // If the pool is locked but did not just expire, the localized tip is shown instead.
            if (!_isCanSpin) {
                TipEvent.Trigger (TipEventType.Fade, (LocalizationMGR.Inst.GetLocalizedString ("125")));
                return;
            }
            // Short on tickets: compare one spin's diamond cost with the combined diamond balance
            // before offering to pay.
            if (_isFailTicket1) {
                if (_oneSpinCost>_gachaWalletActor.GetMoney ()) {
                    MoneyMsg (LocalizationMGR.Inst.GetLocalizedString ("45")).Forget ();
                    return;
                }
                // The dialog text depends on the pool type, with {#Diamond} replaced by the
                // diamond amount.
                var msgType=_poolType==PoolTypeActivity ? LocalizationMGR.Inst.GetLocalizedString ("124") : LocalizationMGR.Inst.GetLocalizedString ("123");
                msgType=msgType.Replace ("{#Diamond}", string.Format ("{0}", _oneSpinCost));
                // Asks to pay for 1 spin with 0 tickets and _oneSpinCost diamonds; the request is
                // sent only if the dialog is confirmed.
                SpinMsg (msgType, 1, 0, _oneSpinCost).Forget ();
                return;
            }
            // The client-side spin event is raised before the request goes to the server, carrying
            // both costs, the pool type and the pool ID.
            int id=(int)GachaEventType.GachaUserSpin;
            int showType=(int)GachaShowType.GachaPanel;
            GachaEvent.Trigger ((GachaEventType)id, null, null, null, showType, null, null, null, null, _oneSpinCost, _tenSpinCost, _poolType,_poolID);
            // Paid entirely with one ticket; the arguments are pool, spin count, tickets and
            // diamonds, in the same order as SpinMsg passes them.
            ClientSend.Inst.GachaUserSpin (_poolID, 1, 1, 0);
        }

        void Gacha10 () {
            if (CacheData.Inst.IsGuideGachaSpin) {
                return;
            }
            // UI 文字/顏色/按鈕仍由 Update/UpdatePoolInfo 輪詢刷新，但這裡自己
            // 強制判定一次，確保過期當幀即可阻擋。
            if (RefreshExpired ()) {
                return;
            }
            if (!_isCanSpin) {
                TipEvent.Trigger (TipEventType.Fade, (LocalizationMGR.Inst.GetLocalizedString ("125")));
                return;
            }
            // Only the missing tickets are paid in diamonds, each at the one-spin price; for
            // example, 7 tickets and a cost of 50 give a discrepancy of 3 and 150 diamonds, sent
            // as count 10, ticket 7, diamond 150.
            if (_isFailTicket10) {
                // The ticket count is read again here, so it reflects the wallet now rather than
                // at the last UpdatePoolInfo.
                long discrepancy=10-_gachaWalletActor.GetTicket ();
                if ((discrepancy*_oneSpinCost)>_gachaWalletActor.GetMoney ()) {
                    MoneyMsg (LocalizationMGR.Inst.GetLocalizedString ("45")).Forget ();
                    return;
                }
                var msgType=_poolType==PoolTypeActivity ? LocalizationMGR.Inst.GetLocalizedString ("124") : LocalizationMGR.Inst.GetLocalizedString ("123");
                msgType=msgType.Replace ("{#Diamond}", string.Format ("{0}", discrepancy*_oneSpinCost));
                SpinMsg (msgType, 10, _gachaWalletActor.GetTicket (), discrepancy*_oneSpinCost).Forget ();
                return;
            }
            int id=(int)GachaEventType.GachaUserSpin;
            int showType=(int)GachaShowType.GachaPanel;
            GachaEvent.Trigger ((GachaEventType)id, null, null, null, showType, null, null, null, null, _oneSpinCost, _tenSpinCost, _poolType,_poolID);
            // With ten or more tickets, the spin is paid with exactly 10 tickets.
            ClientSend.Inst.GachaUserSpin (_poolID, 10, 10, 0);
        }

        /// <summary>
        /// Shows the top-up confirmation and, on Confirm, sends the spin with the given tickets and
        /// diamonds.
        /// </summary>
        async UniTaskVoid SpinMsg (string msg, long count, long ticket, long diamond) {
            if (_isSpinMsgOpen) {
                return;
            }
            _isSpinMsgOpen = true;
            try {
                // The pool ID is captured before the await, so a SetPoolInformation call while the
                // dialog is open cancels this spin.
                int openedPoolID=_poolID;
                if (await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowSubmitWindowResult (LocalizationMGR.Inst.GetLocalizedString ("8324"), msg, "", "", false, false, false, true, "", true, false) == MessageBox.BoxResult.Confirm) {
                    // Time passes while the dialog is open, so expiry and the lock are checked
                    // again after Confirm.
                    if (openedPoolID!=_poolID || RefreshExpired () || !_isCanSpin) {
                        TipEvent.Trigger (TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString ("125"));
                        return;
                    }
                    int id=(int)GachaEventType.GachaUserSpin;
                    int showType=(int)GachaShowType.GachaPanel;
                    GachaEvent.Trigger ((GachaEventType)id, null, null, null, showType, null, null, null, null, _oneSpinCost, _tenSpinCost, _poolType,_poolID);
                    ClientSend.Inst.GachaUserSpin (_poolID, count, ticket, diamond);
                }
            } finally {
                // Cleared in finally so that an exception thrown while awaiting does not leave
                // every later dialog blocked.
                _isSpinMsgOpen = false;
            }
        }

        /// <summary>
        /// Offers the store when diamonds are short, sharing _isSpinMsgOpen with SpinMsg.
        /// </summary>
        async UniTaskVoid MoneyMsg (string msg) {
            if (_isSpinMsgOpen) {
                return;
            }
            _isSpinMsgOpen = true;
            try {
                if (await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowSubmitWindowResult (LocalizationMGR.Inst.GetLocalizedString ("8324"), msg, "", "", true, false, false, true, "", true, false) == MessageBox.BoxResult.Confirm) {
                    // On Confirm, starts the waiting indicator and then opens the store with the
                    // BuyDiamond target.
                    WaitingEvent.Trigger (WaitingEventType.StartWaiting, false);
                    UICreationService.Inst.OpenStore (StoreTarget.BuyDiamond, null, true);
                }
            } finally {
                _isSpinMsgOpen = false;
            }
        }
    }
}
