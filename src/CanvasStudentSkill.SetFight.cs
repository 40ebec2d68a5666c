/*
 * Drives the set-fight button of the student skill canvas for the current character, and the flows
 * behind it: the deck's replace mode and the skill level-up reply. ResolveSetFightState picks a
 * state from trial mode, ownership, acquisition source, store affordability and the current fight
 * character, and GetSetFightLabel turns that state into the button text. For an unowned character,
 * OnClickSetFight either goes to the acquisition source or starts a purchase. A purchase runs
 * BuyCharacter, then ConfirmPurchaseAsync, then StartPurchaseSelect. The server's select reply
 * then either buys directly with currency or hands off to the platform store, and the finish, fail
 * and reconnect handlers close the cycle. The purchase handlers share _isPurchasingCharacter,
 * _isAwaitingIapResult, _purchaseStoreID and _purchaseProductCode, and replace mode shares
 * _replaceRank, _replaceFromSlot and _replaceSkillID, whose idle values are 0, -1 and 0.
 */
using Utility.Singleton;
using System;
using System.Collections.Generic;
using System.Globalization;
using Cysharp.Threading.Tasks;
using Lobby;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.UI;
using Object = UnityEngine.Object;

/// <summary>
/// 美少女手帳 — 學生技能面板
/// Three-part layout:
///   confirmed-deck (top, 3 slots for ranked skills 1~3)
///   skill-pool (middle, scrollable, 4-column grid)
///   skill detail (bottom-left, with level-up button bottom-right)
/// </summary>
public partial class CanvasStudentSkill : BaseUIController,
    IEventListener<StudentSkillEvent>,
    IEventListener<LobbyCharacterEvent>,
    IEventListener<LobbyEvent>,
    IEventListener<BackEvent>,
    IEventListener<StoreEvent>,
    IEventListener<BaseService.BaseServiceEvent>
{
    #region SetFight — set fight / drill / acquire / unlock

    /// <summary>
    /// The order of the checks matters: trial mode wins over everything, and an unowned character
    /// with any acquisition source resolves to Get before store affordability is looked at. For
    /// example, an owned character whose ID equals FightCharacterID resolves to InBattle, and any
    /// other owned character resolves to ChooseBattle.
    /// </summary>
    private SetFightState ResolveSetFightState()
    {
        if (_isTrialMode)
        {
            return SetFightState.Drill;
        }
        if (!IsCharacterOwned(_characterID))
        {
            // get-source first: story / other-source acquire flow
            if (Singleton<GetCharacterSource>.Inst.CheckGetCharacterSource(_characterID)
                    .GetCharacterSource != GetCharacterSourceEnum.NotSource)
            {
                return SetFightState.Get;
            }
            // else: currency purchase (buy) vs not purchasable with current store
            return CanUnlockCharacterByStore(_characterID) ? SetFightState.Unlock : SetFightState.NotUnlock;
        }
        return Singleton<UserEditorHandler>.Inst.FightCharacterID != _characterID
            ? SetFightState.ChooseBattle
            : SetFightState.InBattle;
    }

    /// <summary>
    /// Unlock and NotUnlock share the buy label, because BuyCharacter later decides between
    /// purchasing and prompting a top-up. ChooseBattle, and any state not listed, falls through to
    /// the set-fight label.
    /// </summary>
    private static string GetSetFightLabel(SetFightState state, int characterID)
    {
        switch (state)
        {
            case SetFightState.Drill:
                return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_DRILL);
            case SetFightState.InBattle:
                return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_IN_BATTLE);
            case SetFightState.Get:
                return GetGetSourceLabel(characterID);
            case SetFightState.Unlock:
            case SetFightState.NotUnlock:
                return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_BUY);
        }
        return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_SET_FIGHT);
    }

    /// <summary>
    /// The deck is editable in trial mode or when the character is owned; IsDefaultDeckPreview is
    /// simply the inverse.
    /// </summary>
    private bool CanEditDeck => _isTrialMode || IsCharacterOwned(_characterID);

    private bool IsDefaultDeckPreview => !CanEditDeck;

    /// <summary>
    /// Returns false without touching NewCharacterTool in trial mode or for an unowned character.
    /// Otherwise it returns the tool's result for the default-skill remark context.
    /// </summary>
    private bool EnsureDefaultRemark()
    {
        if (_isTrialMode || !IsCharacterOwned(_characterID))
        {
            return false;
        }
        return Singleton<NewCharacterTool>.Inst.EnsureDefaultRemark(_characterID, REMARK_CONTEXT_DEFAULT_SKILL);
    }

    /// <summary>
    /// Does a linear scan of the cached character list. A missing list or null entries count as not
    /// owned, and the first entry with a matching ID returns true.
    /// </summary>
    private static bool IsCharacterOwned(int characterID)
    {
        List<CharacterDataInfo> owned = Singleton<CacheData>.Inst.CharacterListInfo?.Characters;
        if (owned == null)
        {
            return false;
        }
        for (int i = 0; i < owned.Count; i++)
        {
            if (owned[i] != null && owned[i].CharacterID == characterID)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The store row's PRICE_UNIT string picks which balance is compared with ITEM_PRICE, and any
    /// other unit, like a missing row, returns false. For example, with the 鑽石 unit, GammaCoin "1"
    /// = 300 and "2" = 200 sum to 500, which is at least a price of 450, so the result is true.
    /// </summary>
    private static bool CanUnlockCharacterByStore(int characterID)
    {
        StoreClass store = Singleton<StoreTable>.Inst.FindCharacter(characterID);
        if (store == null)
        {
            return false;
        }

        long owned;
        switch (store.PRICE_UNIT)
        {
            case "鑽石":
                // Both GammaCoin entries are summed into one long balance for the 鑽石 price unit.
                owned = Singleton<ItemTool>.Inst.GetItem("GammaCoin", "1")
                      + Singleton<ItemTool>.Inst.GetItem("GammaCoin", "2");
                break;
            case "金幣":
                owned = Singleton<ItemTool>.Inst.GetItem("GoldCoin", "0");
                break;
            default:
                return false;
        }

        // An exact balance counts as affordable, because the comparison is greater-or-equal.
        return owned >= store.ITEM_PRICE;
    }

    /// <summary>
    /// Trial mode ignores the click. For an unowned character, the state is resolved again here, so
    /// it can only be Get, Unlock or NotUnlock, and every non-Get state goes to BuyCharacter.
    /// </summary>
    private void OnClickSetFight()
    {
        if (_isTrialMode)
        {
            return;
        }

        if (!IsCharacterOwned(_characterID))
        {
            SoundEvent.Trigger(SoundEventType.SE, SceneType.None, SoundStateType.Normal, "SwithClick",
                false, false, 0f, 0f, false, null, false, null, false);

            if (ResolveSetFightState() == SetFightState.Get)
            {
                GoGetCharacterSource();
            }
            else
            {
                BuyCharacter();
            }
            return;
        }

        // Owned path: the character becomes the fight character even if it already is one, and a
        // block is shown before the FightDeploy event is raised. This method never hides that
        // block.
        SoundEvent.Trigger(SoundEventType.SE, SceneType.Battle, SoundStateType.Normal, "select_player",
            false, false, 0f, 0f, false, null, false, null, true);
        Singleton<UserEditorHandler>.Inst.SetFightCharacterID(_characterID);
        BlockEvent.Trigger(BlockEventType.ShowBlock);
        LobbyCharacterEvent.Trigger(LobbyCharacterEventType.FightDeploy, 0, 0, null, null, null, null, _characterID);
    }

    /// <summary>
    /// _isPurchasingCharacter blocks a second purchase while one is in flight. An affordable store
    /// row opens the purchase confirmation; otherwise the top-up prompt is shown instead.
    /// </summary>
    private void BuyCharacter()
    {
        if (_isPurchasingCharacter)
        {
            return;
        }

        StoreClass store = Singleton<StoreTable>.Inst.FindCharacter(_characterID);
        if (store == null)
        {
            return;
        }

        if (CanUnlockCharacterByStore(_characterID))
        {
            ConfirmPurchaseAsync(store).Forget();
            return;
        }

        ConfirmTopUpAsync().Forget();
    }

    /// <summary>
    /// The dialog is awaited first, and nothing is cached until the user confirms.
    /// </summary>
    private async UniTaskVoid ConfirmPurchaseAsync(StoreClass store)
    {
        CanvasMessageBox messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
        if (messageBox == null)
        {
            return;
        }

        // 【notice：收費確認與返回】
        MessageBox.BoxResult result = await messageBox.ShowSubmitWindowResult(
            string.Empty,
            MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_PURCHASE_CONFIRM),
            string.Empty,
            string.Empty);

        // The Unity object may be destroyed while the dialog is open; its overloaded == makes a
        // destroyed component compare equal to null, so the method stops.
        if (this == null || result != MessageBox.BoxResult.Confirm)
        {
            return;
        }

        // Purchase flow: PurchaseSelect returns the veto decision and, on real money, the OrderID
        _purchaseStoreID = store.STORE_ID;
        // iOS store maps to the Apple product ID — never send an Android product code on iOS.
        _purchaseProductCode = ResolveProductCode(store.ANDROID_PRODUCT_CODE, store.GetIosProductCode());
        // The order ID is cleared here and filled only from the select reply on the real-money
        // path.
        _purchaseOrderID = string.Empty;
        _waitCharacterListAfterPurchase = false;

        // Guest bind reminder: may pop a prompt first; the purchase then continues through
        // the same entry.
        if (GuestBindReminder.Intercept(store.STORE_ID, StartPurchaseSelect))
        {
            return;
        }

        StartPurchaseSelect();
    }

    /// <summary>Guest-bind-safe purchase entry (also the reminder continuation).</summary>
    private void StartPurchaseSelect()
    {
        // The purchasing flag must be set before the request goes out; the reply matchers reject
        // every reply while it is false. Clearing _isAwaitingIapResult drops any value left from
        // an earlier cycle.
        _isPurchasingCharacter = true;
        _isAwaitingIapResult = false;
        SendPurchaseSelect();
    }

    private void SendPurchaseSelect()
    {
        // The transaction block goes up before the request and is lowered by the veto, finish,
        // IAP-cancel or reconnect handlers. Quantity is 1, and the source key lets the replies be
        // told apart from other sections' requests.
        BlockEvent.Trigger(BlockEventType.ShowTransactionBlock);
        Singleton<ClientSend>.Inst.StorePurchaseSelect(_purchaseStoreID, 1,
            _providerType, PURCHASE_SELECT_SOURCE_KEY);
    }

    /// <summary>
    /// Only the purchasing flag and the block are reset; the cached store ID and product code stay
    /// until the next ConfirmPurchaseAsync overwrites them.
    /// </summary>
    private void OnStorePurchaseSelectFail(StoreEvent events)
    {
        if (!IsOwnPurchaseSelectFail(events.StorePurchaseSelectInfo))
        {
            return;
        }

        // Purchase vetoed — the block drops here and the cached purchase state is reset
        _isPurchasingCharacter = false;
        BlockEvent.Trigger(BlockEventType.HideTransactionBlock);
    }

    /// <summary>
    /// This matcher is lenient: while a purchase is active, a null info is taken as this page's
    /// veto. An empty echo passes, and StoreID 0 matches any store. For example, s equal to
    /// PURCHASE_SELECT_SOURCE_KEY with StoreID 0 returns true, while any other non-empty s returns
    /// false.
    /// </summary>
    private bool IsOwnPurchaseSelectFail(StorePurchaseSelectInfo info)
    {
        if (!_isPurchasingCharacter)
        {
            return false;
        }

        // The response echoes the send id `s` — require the echo to match this page's
        // purchase_select + StoreID, so another section's veto cannot trip this purchase
        if (info == null)
        {
            return true;
        }

        if (!string.IsNullOrEmpty(info.s) && info.s != PURCHASE_SELECT_SOURCE_KEY)
        {
            return false;
        }

        return info.StoreID == 0 || info.StoreID == _purchaseStoreID;
    }

    private string ResolveProductCode(string androidCode, string iosCode)
    {
        // Any provider other than PROVIDER_GOOGLE gets the iOS code.
        return _providerType == PROVIDER_GOOGLE ? androidCode : iosCode;
    }

    private void OnStorePurchaseSelectInfo(StoreEvent events)
    {
        // IsOwnPurchaseResponse rejects a null info, so StorePurchaseSelectInfo can be read below
        // without a null check.
        if (!IsOwnPurchaseResponse(events.StorePurchaseSelectInfo))
        {
            return;
        }

        if (string.IsNullOrEmpty(_purchaseProductCode))
        {
            // Gem/currency purchase (empty product code): purchase directly, no store SDK involved.
            Singleton<ClientSend>.Inst.StorePurchase(_purchaseStoreID, 1,
                string.Empty, string.Empty, PURCHASE_SOURCE_KEY);
            return;
        }

        // Real-money purchase: continue into the platform store SDK with the server OrderID
        _purchaseOrderID = events.StorePurchaseSelectInfo.OrderID;
        // Setting the awaiting flag before BuyProduct lets a RoomReconnect during the native store
        // flow keep the purchase alive.
        _isAwaitingIapResult = true;
        _store.BuyProduct(_purchaseProductCode, _purchaseStoreID, _purchaseOrderID, OnIapBuyResult);
    }

    /// <summary>
    /// The flag is read and cleared first, so only the first callback of a cycle can act. Success
    /// changes nothing here: _isPurchasingCharacter stays set so the later finish reply still
    /// matches this purchase.
    /// </summary>
    private void OnIapBuyResult(bool isSuccess)
    {
        bool wasAwaiting = _isAwaitingIapResult;
        _isAwaitingIapResult = false;

        if (isSuccess)
        {
            return;
        }

        // A failure that arrives when no callback was expected, such as a second callback, changes
        // no state.
        if (!wasAwaiting)
        {
            return;
        }

        // User cancel / interrupt: drop the block early
        _isPurchasingCharacter = false;
        _waitCharacterListAfterPurchase = false;
        BlockEvent.Trigger(BlockEventType.HideTransactionBlock);
    }

    private void OnStorePurchaseFinish(StoreEvent events)
    {
        if (!IsOwnPurchaseFinish(events.StorePurchaseInfo))
        {
            return;
        }

        // This is the only place in this file that sets _waitCharacterListAfterPurchase to true;
        // every other path clears it.
        _isPurchasingCharacter = false;
        _waitCharacterListAfterPurchase = true;
        BlockEvent.Trigger(BlockEventType.HideTransactionBlock);

        // The pending product is confirmed only after the purchase success reply
        if (IsRealMoneyPurchase())
        {
            // A currency purchase has no pending product, so ConfirmPending runs only when a store
            // exists and a product code was cached.
            _store.ConfirmPending();
        }
    }

    private void OnStorePurchaseFail(StoreEvent events)
    {
        if (!IsOwnPurchaseFinish(events.StorePurchaseInfo))
        {
            return;
        }

        // Purchase failed: the pending product is released here — never confirmed
        _isPurchasingCharacter = false;
        _waitCharacterListAfterPurchase = false;
        _store?.ClearPendingPurchase();
    }

    /// <summary>
    /// Only RoomReconnect is handled. Pending level-ups are reset first, whatever the purchase
    /// state.
    /// </summary>
    public void OnEventTrigger(BaseService.BaseServiceEvent events)
    {
        if (events.Type != BaseService.BaseServiceEventType.RoomReconnect)
        {
            return;
        }

        ResetPendingLevelUpsAfterReconnect();

        if (!_isPurchasingCharacter)
        {
            return;
        }

        // An IAP native callback is in flight: keep the block so its result can still
        // resolve this purchase
        if (_isAwaitingIapResult)
        {
            return;
        }

        // Otherwise reset the purchase cycle and release the pending confirm
        if (IsRealMoneyPurchase())
        {
            // A currency purchase has nothing pending in the store, so only a real-money purchase
            // releases its pending confirm.
            _store.ClearPendingPurchase();
        }
        _isPurchasingCharacter = false;
        _waitCharacterListAfterPurchase = false;
        BlockEvent.Trigger(BlockEventType.HideTransactionBlock);
    }

    /// <summary>
    /// A purchase counts as real-money only when a platform store exists and the cached product
    /// code is non-empty.
    /// </summary>
    private bool IsRealMoneyPurchase()
    {
        return _store != null && !string.IsNullOrEmpty(_purchaseProductCode);
    }

    /// <summary>
    /// This matcher is stricter than the veto matcher: a null info is rejected, and StoreID 0 is no
    /// wildcard. For example, with _purchaseStoreID 12, a reply with StoreID 0 fails here but would
    /// pass IsOwnPurchaseSelectFail.
    /// </summary>
    private bool IsOwnPurchaseResponse(StorePurchaseSelectInfo info)
    {
        if (!_isPurchasingCharacter || info == null)
        {
            return false;
        }

        // Require the echo to match this page's purchase_select + StoreID
        if (!string.IsNullOrEmpty(info.s) && info.s != PURCHASE_SELECT_SOURCE_KEY)
        {
            return false;
        }

        return info.StoreID == _purchaseStoreID;
    }

    /// <summary>
    /// Uses the same lenient rules as the veto matcher (null info accepted, StoreID 0 matches any),
    /// but checks the echo against PURCHASE_SOURCE_KEY.
    /// </summary>
    private bool IsOwnPurchaseFinish(StorePurchaseInfo info)
    {
        if (!_isPurchasingCharacter)
        {
            return false;
        }

        if (info == null)
        {
            return true;
        }

        if (!string.IsNullOrEmpty(info.s) && info.s != PURCHASE_SOURCE_KEY)
        {
            return false;
        }

        return info.StoreID == 0 || info.StoreID == _purchaseStoreID;
    }

    /// <summary>
    /// Shown when the balance is short. Confirming starts the waiting indicator and opens the store
    /// at the discount-currency target; cancelling, or a destroyed canvas, does nothing.
    /// </summary>
    private async UniTaskVoid ConfirmTopUpAsync()
    {
        CanvasMessageBox messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
        if (messageBox == null)
        {
            return;
        }

        // Insufficient currency — message box jumps to the 交易所 (diamond) store
        MessageBox.BoxResult result = await messageBox.ShowSubmitWindowResult(
            MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_RESOURCE_NOT_ENOUGH),
            MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_CURRENCY_NOT_ENOUGH),
            string.Empty,
            string.Empty);

        if (this == null || result != MessageBox.BoxResult.Confirm)
        {
            return;
        }

        WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
        Singleton<UICreationService>.Inst.OpenStore(StoreTarget.BuyDiscountCurrecy);
    }

    /// <summary>
    /// Sources without a key of their own, NotSource included, return FALLBACK_GET at once, and an
    /// empty localized string falls back the same way.
    /// </summary>
    private static string GetGetSourceLabel(int characterID)
    {
        string key;
        switch (Singleton<GetCharacterSource>.Inst.CheckGetCharacterSource(characterID).GetCharacterSource)
        {
            case GetCharacterSourceEnum.MainStory:
                key = LOC_KEY_GET_FROM_STORY;
                break;
            case GetCharacterSourceEnum.FirstReserve:
                key = LOC_KEY_GET_FROM_FIRST_RESERVE;
                break;
            case GetCharacterSourceEnum.Activities7DayEvent:
                key = LOC_KEY_GET_FROM_EVENT;
                break;
            default:
                return FALLBACK_GET;
        }

        string label = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key);
        return string.IsNullOrEmpty(label) ? FALLBACK_GET : label;
    }

    private void GoGetCharacterSource()
    {
        // The source is queried again at click time rather than taken from the resolved state.
        GetCharacterSourceInfo sourceInfo = Singleton<GetCharacterSource>.Inst.CheckGetCharacterSource(_characterID);
        if (sourceInfo.GetCharacterSource == GetCharacterSourceEnum.NotSource)
        {
            return;
        }

        // A disabled system shows its error text instead; ShowMessageAsync skips an empty message.
        if (!sourceInfo.EnableSystem)
        {
            ShowMessageAsync(sourceInfo.ErrorMessage).Forget();
            return;
        }

        // The waiting indicator starts before the target UI is created; the FirstReserve and
        // Activities7DayEvent callbacks end it once their canvas is shown.
        WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);

        switch (sourceInfo.GetCharacterSource)
        {
            case GetCharacterSourceEnum.MainStory:
                // The callback runs once the main story UI exists. It moves the lobby to
                // MainStory, leaves this page, marks the lobby bottom button, and then shows the
                // go-to-story message.
                Singleton<UICreationService>.Inst.OpenMainStory(() =>
                {
                    MainStoryEvent.Trigger(MainStoryEventType.ShowMainStory, 0);
                    Singleton<CacheData>.Inst.SetNowPosition(NowPosition.MainStory);
                    LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.MainStory, StoreTarget.None, null, null, null);
                    LeaveForGetSource();
                    if (MonoSingleton<LobbyServiceLocator>.Inst.TryGetService<CanvasLobby>(out CanvasLobby lobby))
                    {
                        lobby.SetBottomButtonStatus(LobbyTarget.MainStory);
                    }
                    ShowMessageAsync(MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_GO_MAIN_STORY)).Forget();
                });
                break;

            case GetCharacterSourceEnum.FirstReserve:
                // The page is left first, then the position is set to Lobby and the beginner gift
                // canvas is shown.
                Singleton<LobbyCreate>.Inst.CloneBeginnerGift(() =>
                {
                    LeaveForGetSource();
                    Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
                    LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby, StoreTarget.None, null, null, null);
                    BeginnerGiftEvent.Trigger(BeginnerGiftEventType.ShowCanvas);
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                });
                break;

            case GetCharacterSourceEnum.Activities7DayEvent:
                // Same sequence as FirstReserve, but ending with the Tiro canvas.
                Singleton<LobbyCreate>.Inst.CloneTiroFrame(() =>
                {
                    LeaveForGetSource();
                    Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
                    LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby, StoreTarget.None, null, null, null);
                    TiroEvent.Trigger(TiroEventType.ShowCanvas);
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                });
                break;
        }
    }

    private void LeaveForGetSource()
    {
        // _onBack is cleared, the lobby bottom bar is shown, and then this canvas is hidden.
        _onBack = null;
        LobbyEvent.Trigger(LobbyEventType.ShowLobbyBottom, LobbyTarget.None, StoreTarget.None, null, null, null);
        HideCanvas();
    }

    /// <summary>Show an OK message box, skipped when the message is empty.</summary>
    private async UniTaskVoid ShowMessageAsync(string message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return;
        }

        CanvasMessageBox messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
        if (messageBox == null)
        {
            return;
        }

        await messageBox.ShowOKWindowResult(string.Empty, message);
    }

    #endregion

    #region Button handlers

    private void OnClickSkillTypeHint()
    {
        if (_skillTypeTipView == null)
        {
            return;
        }
        // The tip is anchored to the hint button's cached RectTransform; a missing tip view
        // ignores the click.
        _skillTypeTipView.SetData(this.GetCachedComponent<RectTransform>(UI_BTN_SKILL_TYPE_HINT)).Forget();
    }

    private void OnCloseSkillTypeHint()
    {
        if (_skillTypeTipView != null)
        {
            _skillTypeTipView.OnClose();
        }
    }

    private void OnCloseBuffTip()
    {
        if (_buffTipView != null)
        {
            _buffTipView.OnClose();
        }
    }

    /// <summary>開 表情編輯介面</summary>
    private void OnClickEmoji()
    {
        // Blocked in trial mode. The block stays up until the emoji UI has been created, and then
        // the canvas is shown for this character.
        if (_isTrialMode)
        {
            return;
        }
        BlockEvent.Trigger(BlockEventType.ShowBlock);
        Singleton<LobbyCreate>.Inst.CloneEmoji(() =>
        {
            BlockEvent.Trigger(BlockEventType.HideBlock);
            EmojiSettingEvent.Trigger(EmojiSettingEventType.ShowCanvas, _characterID);
        });
    }

    /// <summary>開 屬性提示</summary>
    private void OnClickProperty()
    {
        // The block covers the tip creation, and the tip is shown only if the service can be
        // found.
        BlockEvent.Trigger(BlockEventType.ShowBlock);
        Singleton<LobbyCreate>.Inst.ClonePropertyTip(() =>
        {
            BlockEvent.Trigger(BlockEventType.HideBlock);
            if (MonoSingleton<LobbyServiceLocator>.Inst.TryGetService<CanvasPropertyTip>(out CanvasPropertyTip propertyTip))
            {
                propertyTip.ShowCanvas();
            }
        });
    }

    /// <summary>切換臨時換裝預覽</summary>
    private void OnClickSkin()
    {
        // Passes 0 as the skin to focus.
        OpenSkinPage(0);
    }

    private void OpenSkinPage(int focusSkinID)
    {
        // Trial mode opens no skin page. The block shown below is not hidden in this method.
        if (_isTrialMode)
        {
            return;
        }

        BlockEvent.Trigger(BlockEventType.ShowBlock);
        if (MonoSingleton<LobbyServiceLocator>.Inst.TryGetService<CanvasSkin>(out CanvasSkin skin))
        {
            skin.ShowCanvas();
        }
        // ResolveSkinID picks the skin applied to the lobby character before the skin set is shown
        // with the requested focus; this canvas hides last.
        CharacterClass character = Singleton<CharacterTable>.Inst.FindDataByID(_characterID);
        int skinID = ResolveSkinID(character);
        LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetCharacterSkin, 0, 0, null, null, null, null, _characterID, skinID);
        LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SkinMoveMidder);
        LobbyCharacterEvent.Trigger(LobbyCharacterEventType.ShowSkinSet, 0, 0, null, null, null, null, 0, focusSkinID);
        HideCanvas();
    }

    #endregion

    #region Replace mode

    /// <summary>
    /// Any active replace mode ends first, so each tap starts from idle. Null, locked and already
    /// equipped cards are ignored.
    /// </summary>
    private void BeginReplaceFromPool(SkillEntry entry)
    {
        ExitReplaceMode();
        if (entry == null || !entry.IsUnlocked)
        {
            return;
        }
        if (IsEquipped(entry.SkillID))
        {
            return;  // already equipped elsewhere; tap does nothing
        }

        // The tapped pool card's rank drives the slot
        int emptyIndex = FindEmptySlotIndex(entry.Rank);
        if (emptyIndex >= 0)
        {
            EquipToSlot(entry.SkillID, entry.Rank, emptyIndex);
            SelectSkill(entry.SkillID, true);
            return;
        }

        // Choosing-new with no empty slot: glow all of that rank's slot backgrounds
        _replaceRank = entry.Rank;
        // -1 marks the replacement as coming from the pool, and _replaceSkillID holds the incoming
        // skill.
        _replaceFromSlot = -1;
        _replaceSkillID = entry.SkillID;
        SetRankSlotsGlow(entry.Rank, true);
        RefreshFooter();
    }

    /// <summary>
    /// Entered from a filled slot, so no incoming skill exists yet: _replaceSkillID is 0, and the
    /// slot index is kept so its source highlight can be undone. For example, rank 2 and slot 1
    /// give _replaceRank 2, _replaceFromSlot 1 and _replaceSkillID 0.
    /// </summary>
    private void BeginReplaceFromSlot(int rank, int slotIndex, int skillID)
    {
        ExitReplaceMode();
        SelectRank(rank, false);
        SelectSkill(skillID, true);
        _replaceRank = rank;
        _replaceFromSlot = slotIndex;
        _replaceSkillID = 0;
        SetSlotSourceHighlight(rank, slotIndex, true);
        RefreshFooter();
    }

    private void OnClickBlankArea()
    {
        // A positive _replaceRank means replace mode is active; otherwise, or when CanClick
        // refuses, a blank tap does nothing.
        if (_replaceRank <= 0)
        {
            return;
        }
        if (!CanClick())
        {
            return;
        }
        ExitReplaceMode();
    }

    private void ExitReplaceMode()
    {
        // Returns early when idle, so repeated calls change nothing. The rank glow is always
        // undone, and the source highlight only for a slot-origin replacement.
        if (_replaceRank <= 0)
        {
            return;
        }
        SetRankSlotsGlow(_replaceRank, false);
        if (_replaceFromSlot >= 0)
        {
            SetSlotSourceHighlight(_replaceRank, _replaceFromSlot, false);
        }
        _replaceRank = 0;
        _replaceFromSlot = -1;
        _replaceSkillID = 0;
        RefreshFooter();
    }

    /// <summary>
    /// The arguments are used after ExitReplaceMode has reset the replace fields, so the values
    /// must come in as parameters. A non-positive skill ID only cancels replace mode.
    /// </summary>
    private void FinishReplace(int skillID, int rank, int slotIndex)
    {
        if (skillID <= 0)
        {
            ExitReplaceMode();
            return;
        }
        ExitReplaceMode();
        EquipToSlot(skillID, rank, slotIndex);
        SelectSkill(skillID, true);
    }

    /// <summary>
    /// A candidate must have a positive ID, an entry in the pool, the given rank and an unlocked
    /// state, and must not already be equipped.
    /// </summary>
    private bool IsReplaceCandidate(int skillID, int rank)
    {
        if (skillID <= 0)
        {
            return false;
        }
        SkillEntry entry = FindEntry(skillID);
        if (entry == null || entry.Rank != rank || !entry.IsUnlocked)
        {
            return false;
        }
        return !IsEquipped(skillID);
    }

    private void EquipToSlot(int skillID, int rank, int slotIndex)
    {
        // The deck is written and saved before the deck, pool and footer views refresh, so they
        // show the saved state.
        WriteDeckSlot(rank, slotIndex, skillID);
        SaveDeck();
        RefreshDeck();
        RefreshPool();
        RefreshFooter();
    }

    #endregion

    #region Level-up flow

    private void OnClickLevelUp()
    {
        SkillEntry entry = GetSelectedEntry();
        if (entry == null || !entry.IsUnlocked)
        {
            return;
        }
        // Pending level-ups are requests already sent but not yet answered. If MAX_SKILL_LEVEL
        // were 10, Level 8 with 1 pending gives 9 and proceeds, while 2 pending gives 10 and
        // returns.
        int pendingCount = GetPendingLevelUpCount(entry.SkillID);
        if (entry.Level + pendingCount >= MAX_SKILL_LEVEL)
        {
            return;
        }
        // _affordableCount less the pending count is what remains affordable; for example 3
        // affordable with 3 pending leaves 0, and the shortage prompt is shown instead.
        if (_affordableCount - pendingCount <= 0)
        {
            // 素材不足 — prompt for the shortage
            // (金幣: also 跳轉 to the 金幣販售 store tab)
            switch (GetLevelUpShortage(entry, pendingCount))
            {
                case LevelUpShortage.Shard: ShowShardNotEnoughTip(); break;
                case LevelUpShortage.Gold: ShowGoldNotEnoughTipAndGoStore(); break;
            }
            return;
        }

        // The pending count rises before the request is sent, so rapid taps are checked against
        // it.
        AddPendingLevelUp(entry.SkillID);
        SendSkillLevelUp(entry.SkillID);
        RefreshLevelUpButton(entry);
    }

    /// <summary>Reply handler: show the upgrade result, then refresh display.</summary>
    private void OnSkillLevelUpPacket(SkillUpLvInfo info)
    {
        // A reply is a success only when it is non-null, has e == 0 and has an empty ErrString.
        // Failed replies still reach OnSkillLevelUpResult, with false.
        bool success = info != null && info.e == 0 && string.IsNullOrEmpty(info.ErrString);
        bool tutorExpTipShown = false;

        if (success)
        {
            CharacterExpUp character = info.UpdataSkills?.Character;
            // True only when the packet's character level changed and the update is for the shown
            // character.
            tutorExpTipShown = character != null && character.AfterLv != 0 && character.AfterLv != character.BeforeLv && info.UpdataSkills.CharacterID == _characterID;
            // PresentUpgradeFx runs only for an update to this character, because of short-circuit
            // evaluation. The exp tip is filled only when the FX was not presented and the packet
            // carries a character level.
            if (!(info.UpdataSkills != null && info.UpdataSkills.CharacterID == _characterID && PresentUpgradeFx(info.UpdataSkills)) && _expTip != null && character != null && character.AfterLv != 0 && info.UpdataSkills.CharacterID == _characterID)
            {
                CharacterLevelClass beforeLevel = Singleton<CharacterLevelTable>.Inst.FindDataByID(_characterID, character.BeforeLv);
                CharacterLevelClass afterLevel = Singleton<CharacterLevelTable>.Inst.FindDataByID(_characterID, character.AfterLv);
                _expTip.SetName(_characterID);
                _expTip.SetData(character.AfterExp, character.BeforeExp,
                    character.AfterLv, character.BeforeLv,
                    levelup: character.AfterLv != character.BeforeLv,
                    beforeLevel, afterLevel);
            }
        }

        OnSkillLevelUpResult(tutorExpTipShown);
    }

    /// <summary>
    /// Returns false when the FX view or the skill data is missing. When the packet has no
    /// character data, or AfterLv is 0, the current level and exp serve as both the before and
    /// after figures.
    /// </summary>
    private bool PresentUpgradeFx(UpdataSkillsInfo update)
    {
        if (_upgradeFx == null || update?.Datas == null || update.Datas.Count == 0)
        {
            return false;
        }

        CharacterExpUp ce = update.Character;
        bool hasChar = ce != null && ce.AfterLv != 0;
        int cl = hasChar ? 0 : GetCharacterLevel(_characterID), currentExp = hasChar ? 0 : GetCharacterExp();
        int bl = hasChar ? ce.BeforeLv : cl, be = hasChar ? ce.BeforeExp : currentExp, al = hasChar ? ce.AfterLv : cl, ae = hasChar ? ce.AfterExp : currentExp;
        // A non-positive after-level, for example no level row for the character, aborts the FX.
        if (al <= 0)
        {
            return false;
        }

        // The packet's character level/exp are the FX's post-upgrade figures — straight fill.
        UpdataSkillsDatasInfo first = update.Datas[0];
        int toLevel = first.Level, fromLevel = toLevel - 1;
        SkillEntry entry = FindEntry(first.ID);
        SkillClass before = Singleton<SkillTable>.Inst.FindDataByIDLevel(first.ID, fromLevel);
        SkillClass after = Singleton<SkillTable>.Inst.FindDataByIDLevel(first.ID, toLevel);
        if (entry == null || fromLevel < 1 || before == null || after == null)
        {
            return false;
        }

        CharacterLevelClass level = Singleton<CharacterLevelTable>.Inst.FindDataByID(_characterID, al);
        // ATTACK and HEALING from the after-level row are divided by 100; a missing row gives 0
        // for both.
        float atk = (level?.ATTACK ?? 0) / 100f, hp = (level?.HEALING ?? 0) / 100f;
        StudentSkillUpgradeFx.Result result = new StudentSkillUpgradeFx.Result
        {
            CharacterID = _characterID,
            SkillID = first.ID,
            SkillName = Singleton<SkillTipTable>.Inst.FindName(first.ID, toLevel),
            Rarity = entry.Rarity,
            FromLevel = fromLevel,
            ToLevel = toLevel,
            MaxSkillLevel = MAX_SKILL_LEVEL,
            BeforeCharacterLevel = bl,
            BeforeCharacterExp = be,
            AfterCharacterLevel = al,
            AfterCharacterExp = ae,
            DescriptionRichText = StudentSkillUpgradeFx.HighlightChangedNumbers(
                BuildSkillTipText(first.ID, fromLevel, before, atk, hp), BuildSkillTipText(first.ID, toLevel, after, atk, hp)),
            Source = GetUpgradeFxSource(first.ID)
        };

        FillUpgradeFxEffect(result, before, after, atk, hp);
        LoadUpgradeFxIcon(entry);
        return _upgradeFx.Present(result);
    }

    /// <summary>
    /// The label follows the after-skill's type, and a SPECIAL_EFFECT containing 7 shows ∞ with no
    /// delta. Otherwise each value is floor(stat × BASE_VALUE / BASE_VALUE_SCALE). For example,
    /// stat 12.5 with BASE_VALUE 200 then 300 and a scale of 100 gives 25 and 37, so the delta
    /// reads "+12".
    /// </summary>
    private static void FillUpgradeFxEffect(StudentSkillUpgradeFx.Result result, SkillClass before, SkillClass after, float atk, float hp)
    {
        result.EffectLabel = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(GetAtkTitleKey(after.SKILL_TYPE));
        if (after.SPECIAL_EFFECT != null && after.SPECIAL_EFFECT.Contains(7))
        {
            result.EffectBefore = "∞"; result.EffectAfter = "∞"; result.EffectDelta = string.Empty; return;
        }

        // Attack skills scale with the attack figure; every other type uses the healing figure.
        float stat = after.SKILL_TYPE == SkillType.Attack ? atk : hp;
        float oldValue = Mathf.Floor(stat * (before.BASE_VALUE / BASE_VALUE_SCALE));
        float newValue = Mathf.Floor(stat * (after.BASE_VALUE / BASE_VALUE_SCALE));
        float delta = newValue - oldValue;
        result.EffectBefore = oldValue.ToString("0", CultureInfo.InvariantCulture) + GetHitCountSuffix(before);
        result.EffectAfter = newValue.ToString("0", CultureInfo.InvariantCulture) + GetHitCountSuffix(after);
        // A delta of zero or less shows no text.
        result.EffectDelta = delta > 0f ? "+" + delta.ToString("0", CultureInfo.InvariantCulture) : string.Empty;
    }

    private void LoadUpgradeFxIcon(SkillEntry entry)
    {
        // The IDs are copied into locals, so the callbacks use the values from call time even if
        // _characterID changes before the sprites load.
        int characterID = _characterID, skillID = entry.SkillID;
        // A non-SSR skill loads the left sprite only and passes false as the last flag.
        if (entry.Rarity != RARITY_SSR)
        {
            Singleton<SkillTextureCacheData>.Inst.LoadSkillLeftSprite(characterID, skillID, sprite => _upgradeFx?.SetIcon(characterID, skillID, sprite, false));
            return;
        }

        // For SSR the left sprite loads first, then the foreground. The flag is true only when a
        // foreground exists and differs from the left sprite, and ?. skips the icon if the FX view
        // is gone.
        Singleton<SkillTextureCacheData>.Inst.LoadSkillLeftSprite(characterID, skillID, left =>
            Singleton<SkillTextureCacheData>.Inst.LoadSkillFgSprite(characterID, skillID, sprite =>
                _upgradeFx?.SetIcon(characterID, skillID, sprite, sprite != null && sprite != left)));
    }

    private RectTransform GetUpgradeFxSource(int skillID)
    {
        // Uses the visible pool cell when there is one, and falls back to the large icon's
        // RectTransform.
        RectTransform source = GetVisibleSkillCellRect(skillID);
        return source != null ? source : this.GetCachedComponent<RectTransform>(UI_LARGE_ICON);
    }

    #endregion
}
