/*
 * Hosts the store's confirm, multi-quantity, skin and item-info boxes under one canvas and routes
 * StoreEvent types to them. A skin or plural box can open the shared confirm box; _isCheckBuySkin
 * and _isCheckBuyResource remember which one did, so a background close returns to that box
 * instead of hiding the group. Skin previews first load two Spine data sets and open only if the
 * player is still on a shop page. InitializeUI must run before InitializeUIClickEvent and
 * InitializeData, since both dereference the children it looks up.
 */
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Spine.Unity;

namespace Lobby
{
    /// <summary>
    /// 商城的確認/提示視窗群組。
    /// 依 <c>StoreEvent</c> 開啟確認窗、多數量購買窗、造型窗與道具資訊窗；
    /// 並實作 <c>IEventListener&lt;LobbyEvent&gt;</c>，於回到主頁（<c>LobbyEventType.BackToMainPage</c>）時關閉確認窗。
    /// </summary>
    public class CanvasStoreMessageBox : BaseUIController, IEventListener<StoreEvent>, IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Child node names resolved through Utilities.Select with the inherited
        /// RootTransformCache; they must match the hierarchy names exactly as written.
        /// </summary>
        private const string UiNameSpecialMessageBox = "SpecialMessageBox";
        private const string UiNameMessageBox = "MessageBox";
        private const string UiNameSkinMessageBox = "SkinMessageBox";
        private const string UiNamePluralMessageBox = "PluralMessageBox";
        private const string UiNameBackgroundCloseFullScreenScaler = "BackgroundCloseFullScreenScaler";

        /// <summary>
        /// Suffixes appended to the character id from TARGET_ID; for example, 12 gives the keys
        /// "12_FullBody" and "12_character".
        /// </summary>
        private const string SpineDataKeyFullBody = "_FullBody";
        private const string SpineDataKeyCharacter = "_character";

        /// <summary>
        /// A purchase count equal to this skips the plural box and goes straight to the confirm
        /// box.
        /// </summary>
        private const int SkinCheckBuyCount = 1;

        private const string UiNameTxtPluralTitle = "txt_PluralTilte";
        private const string UiNameTxtPluralCancel = "txt_PluralCancel";
        private const string UiNameTxtPluralConfirm = "txt_PluralConfirm";
        private const string UiNameTxtMessageTitle = "txt_MessageTilte";
        private const string UiNameTxtMessageCancel = "txt_MessageCancel";
        private const string UiNameTxtMessageConfirm = "txt_MessageConfirm";
        private const string UiNameTxtSpecialTitle = "txt_SpecialTilte";

        /// <summary>
        /// Localization keys; 8184 titles both the plural and the confirm box.
        /// </summary>
        private const string LocalizationKeyCancel = "14";
        private const string LocalizationKeyConfirm = "71";
        private const string LocalizationKeyBuyConfirm = "8184";
        private const string LocalizationKeyItemList = "8185";

        private SkinMessageBox skinMessageBox;
        private PluralMessageBox pluralMessageBox;
        private CheckBuyMessageBox messageBox;
        private SpecialMessageBox specialMessageBox;
        private BackgroundCloseActor backgroundCloseActor;

        /// <summary>
        /// Set when the confirm box was opened from the skin or plural box; CloseCallback reads
        /// them to decide where to return.
        /// </summary>
        private bool _isCheckBuySkin;
        private bool _isCheckBuyResource;

        /// <summary>
        /// These stay null when their node is absent, because the lookups below use ?.;
        /// SetLocalizedText checks each one.
        /// </summary>
        private Text _txtPluralTitle;
        private Text _txtPluralCancel;
        private Text _txtPluralConfirm;
        private Text _txtMessageTitle;
        private Text _txtMessageCancel;
        private Text _txtMessageConfirm;
        private Text _txtSpecialTitle;

        public void OnEventTrigger(StoreEvent events)
        {
            switch (events.Type)
            {
                case StoreType.OpenCheckBuy:
                    ShowCanvas();
                    messageBox.SetData(events.ProductsInfo);
                    messageBox.ShowCanvas();
                    break;

                case StoreType.OpenPlural:
                    ShowCanvas();
                    // With a count of 1, the confirm box opens directly and no return flag is set,
                    // so closing it hides the whole group.
                    if (events.ProductsInfo.PurchaseCount == SkinCheckBuyCount)
                    {
                        messageBox.SetData(events.ProductsInfo);
                        messageBox.SetCount(SkinCheckBuyCount);
                        messageBox.ShowCanvas();
                    }
                    else
                    {
                        pluralMessageBox.SetData(events.ProductsInfo, events.IsShowTip);
                        // The confirm box is primed now so OpenResourceMessageBox can show it
                        // later with the count chosen in the plural box.
                        messageBox.SetData(events.ProductsInfo);
                        pluralMessageBox.ShowCanvas();
                    }
                    break;

                case StoreType.OpenPropInfo:
                    ShowCanvas();
                    specialMessageBox.SetData(events.ProductsInfo, events.SpecialBoxMode, () => { });
                    break;

                case StoreType.OpenSkin:
                    var foundSkinRow = Singleton<ItemTable>.Inst.FindDataByName(events.ProductsInfo.ItemName);
                    if (foundSkinRow != null)
                    {
                        // TARGET_ID must be "<character>-<level>" with both parts integers; for
                        // example, "12-3" gives characterSkin 12 and skinLevel 3. Parts after the
                        // second are ignored.
                        var foundSkinTargetId = foundSkinRow.TARGET_ID.Split('-');
                        if (foundSkinTargetId.Length < 2
                            || !int.TryParse(foundSkinTargetId[0], out var characterSkin)
                            || !int.TryParse(foundSkinTargetId[1], out var skinLevel))
                        {
                            UnityEngine.Debug.LogError(
                                $"[CanvasStoreMessageBox] OpenSkin TARGET_ID 格式異常: {foundSkinRow.TARGET_ID}");
                            // The return leaves the whole event handler, so nothing is shown for a
                            // malformed row. A name with no ItemTable row likewise opens nothing.
                            return;
                        }

                        // The character data is requested only after the full-body data arrives,
                        // and the canvas appears only when both are available for SetData.
                        Singleton<SpineCacheData>.Inst.LoadData($"{characterSkin}{SpineDataKeyFullBody}", fullbody =>
                        {
                            Singleton<SpineCacheData>.Inst.LoadData($"{characterSkin}{SpineDataKeyCharacter}", dataQ =>
                            {
                                // 等待 Spine 資料載入期間可能已離開商城主畫面；此時不再開啟子面板。
                                if (this == null)
                                {
                                    return;
                                }

                                var nowPosition = Singleton<CacheData>.Inst.GetNowPosition();
                                // Only ShopDefault and ShopSkin allow the skin box; any other
                                // position silently drops the request.
                                if (nowPosition != NowPosition.ShopDefault
                                    && nowPosition != NowPosition.ShopSkin)
                                {
                                    return;
                                }

                                ShowCanvas();
                                skinMessageBox.SetData(events.ProductsInfo, fullbody, dataQ, events.IsShowTip);
                                messageBox.SetData(events.ProductsInfo);
                                skinMessageBox.ShowCanvas();
                            });
                        });
                    }

                    break;

                case StoreType.StoreuserCheckout:
                    // A completed checkout clears both return flags and hides every box.
                    CloseMessageBox();
                    break;

                case StoreType.StoreuserSelectFail:
                    // A failed selection only re-enables the confirm buttons and leaves the open
                    // windows as they are.
                    messageBox.ResetButtonStatus();
                    break;
            }
        }

        /// <summary>
        /// 回到主頁時關閉確認窗。
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.BackToMainPage)
            {
                CloseMessageBox();
            }
        }

        public override void ShowCanvas()
        {
            // StopWatting is sent on every open, before the group becomes visible.
            StoreEvent.Trigger(StoreType.StopWatting);
            base.ShowCanvas();
            backgroundCloseActor.OpenBackgroundClose();
            // Labels are refreshed on each open rather than once, so they follow the current
            // language.
            SetLocalizedText();
        }

        /// <summary>
        /// Resets all four boxes and stops the background flash. InitializeData calls this, so the
        /// group starts hidden.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            specialMessageBox.HideCanvas();
            pluralMessageBox.Reset();
            skinMessageBox.Reset();
            messageBox.ResetData();
            backgroundCloseActor.StopFlash();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            // These five lookups have no null guard, so each node and component must exist or
            // initialization throws.
            specialMessageBox = Utilities.Select(RootTransformCache, this.transform, UiNameSpecialMessageBox).GetComponent<SpecialMessageBox>();
            messageBox = Utilities.Select(RootTransformCache, this.transform, UiNameMessageBox).GetComponent<CheckBuyMessageBox>();
            skinMessageBox = Utilities.Select(RootTransformCache, this.transform, UiNameSkinMessageBox).GetComponent<SkinMessageBox>();
            pluralMessageBox = Utilities.Select(RootTransformCache, this.transform, UiNamePluralMessageBox).GetComponent<PluralMessageBox>();
            backgroundCloseActor = Utilities.Select(RootTransformCache, this.transform, UiNameBackgroundCloseFullScreenScaler).GetComponent<BackgroundCloseActor>();
            _txtPluralTitle = Utilities.Select(RootTransformCache, this.transform, UiNameTxtPluralTitle)?.GetOrAddComponent<Text>();
            _txtPluralCancel = Utilities.Select(RootTransformCache, this.transform, UiNameTxtPluralCancel)?.GetOrAddComponent<Text>();
            _txtPluralConfirm = Utilities.Select(RootTransformCache, this.transform, UiNameTxtPluralConfirm)?.GetOrAddComponent<Text>();
            _txtMessageTitle = Utilities.Select(RootTransformCache, this.transform, UiNameTxtMessageTitle)?.GetOrAddComponent<Text>();
            _txtMessageCancel = Utilities.Select(RootTransformCache, this.transform, UiNameTxtMessageCancel)?.GetOrAddComponent<Text>();
            _txtMessageConfirm = Utilities.Select(RootTransformCache, this.transform, UiNameTxtMessageConfirm)?.GetOrAddComponent<Text>();
            _txtSpecialTitle = Utilities.Select(RootTransformCache, this.transform, UiNameTxtSpecialTitle)?.GetOrAddComponent<Text>();

            backgroundCloseActor.InitializeUI();
            pluralMessageBox.Initialize();
            skinMessageBox.Initialize();
            messageBox.Initialize();
            specialMessageBox.Initialize();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // The confirm box's own close hides everything through CloseMessageBox. Background,
            // plural and skin closes go through CloseCallback, which may return to a sub-box
            // instead.
            messageBox.CloseCallback = CloseMessageBox;
            backgroundCloseActor.CloseCallback = CloseCallback;
            pluralMessageBox.CloseCallback = CloseCallback;
            skinMessageBox.CloseCallback = CloseCallback;
            skinMessageBox.OpenMessageBox = OpenMessageBox;
            pluralMessageBox.OpenMessageBox = OpenResourceMessageBox;
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<StoreEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<StoreEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Example: after OpenMessageBox sets _isCheckBuySkin, a background click resets the
        /// confirm data, shows the skin box again and clears the flag. With neither flag set,
        /// StopWatting is sent and the group hides.
        /// </summary>
        private void CloseCallback()
        {
            if (_isCheckBuySkin)
            {
                messageBox.ResetData();
                skinMessageBox.ShowCanvas();
                _isCheckBuySkin = false;
            }
            else if (_isCheckBuyResource)
            {
                messageBox.ResetData();
                pluralMessageBox.ShowCanvas();
                _isCheckBuyResource = false;
            }
            else
            {
                StoreEvent.Trigger(StoreType.StopWatting);
                HideCanvas();
            }
        }

        /// <summary>
        /// The count comes from the plural box; the flag routes a later CloseCallback back to it.
        /// </summary>
        private void OpenResourceMessageBox(int count)
        {
            _isCheckBuyResource = true;
            messageBox.SetCount(count);
            messageBox.ShowCanvas();
        }

        private void OpenMessageBox()
        {
            _isCheckBuySkin = true;
            // A skin purchase from the skin box always uses a count of 1.
            messageBox.SetCount(1);
            messageBox.ShowCanvas();
        }

        private void CloseMessageBox()
        {
            // Flags are cleared before hiding, so a later CloseCallback cannot reopen a sub-box.
            _isCheckBuyResource = false;
            _isCheckBuySkin = false;
            messageBox.HideCanvas();
            HideCanvas();
        }

        private void SetLocalizedText()
        {
            if (_txtPluralTitle != null)
            {
                _txtPluralTitle.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyBuyConfirm);
            }

            if (_txtPluralCancel != null)
            {
                _txtPluralCancel.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyCancel);
            }

            if (_txtPluralConfirm != null)
            {
                _txtPluralConfirm.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyConfirm);
            }

            if (_txtMessageTitle != null)
            {
                _txtMessageTitle.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyBuyConfirm);
            }

            if (_txtMessageCancel != null)
            {
                _txtMessageCancel.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyCancel);
            }

            if (_txtMessageConfirm != null)
            {
                _txtMessageConfirm.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyConfirm);
            }

            if (_txtSpecialTitle != null)
            {
                _txtSpecialTitle.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyItemList);
            }
        }
    }
}
