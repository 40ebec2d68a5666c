/*
 * Drives the lobby panel where a character's skins and other appearance items are browsed,
 * previewed, tried out in a fight and equipped. Events from EventMGR set the character and
 * equipped skin, open the panel and reload ownership or appearance data. Each of these paths
 * re-reads CharacterTable's skin list, rebinds a fixed pool of reused SkinItemActor cells through
 * SetSkinData or RefreshAppearanceTab, and turns a SkinSelectionController result into the action
 * button's state. The active tab decides which of these paths runs, because every tab shares the
 * same cells. Unowned skins are routed through GoAcquire and LeaveForAcquire, which can record a
 * return target, while owned skins are equipped by a server request.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// Handles three event types, but only while subscribed: RegisterEvent adds the subscriptions
    /// and UnregisterEvent removes them, so none of the OnEventTrigger handlers run outside that
    /// window.
    /// </summary>
    public class CanvasSetSkin : BaseUIController
        , IEventListener<LobbyCharacterEvent>
        , IEventListener<LobbyEvent>
        , IEventListener<BackEvent>
    {
        /// <summary>
        /// The SkinItemActor components under this scroll view, inactive ones included, form the
        /// cell pool collected in InitializeUI. The pool size caps how many skins or items can be
        /// shown at once.
        /// </summary>
        [SerializeField] private ScrollRect _skinScrollView;

        #region Fields
        /// <summary>
        /// Zero means no character has been set yet; selection, tab switching and both reload paths
        /// return early in that state.
        /// </summary>
        private int _characterID;
        /// <summary>
        /// Holds the equipped skin id. It is set by SetCharacterSkin and ReloadCharacterList, and
        /// OnSetSkin also sets it just before sending the equip request.
        /// </summary>
        private int _skinID;
        /// <summary>
        /// Holds an index into CHARACTERS_SKINS, not a skin id. OnSetSkin, OnTryOut and
        /// RestoreEquippedSkinPreview check it against the list bounds before reading.
        /// </summary>
        private int _selectedSkinID;
        /// <summary>
        /// Holds the skin id to focus when the panel is opened by ShowSkinSet. TryFocusTrialSkin
        /// uses it only when CacheData has no trial skin, and it is cleared by a manual selection
        /// or by HideCanvas.
        /// </summary>
        private int _returnFocusSkinID;
        /// <summary>
        /// Set by OpenSkinPanel. HideCanvas then clears the cached trial skin, unless a try-out
        /// fight is being entered.
        /// </summary>
        private bool _isOpenSkinInfo;
        /// <summary>
        /// Counts CloseSetSkinBlock events since the last hide. The cell layout group is switched
        /// back on when this count reaches the skin count minus one.
        /// </summary>
        private int _currentSkinListCount;
        /// <summary>
        /// The last result applied on the skin tab. OnSetSkin acts only while its SelectedSkinId
        /// still equals the skin at _selectedSkinID.
        /// </summary>
        private SkinSelectionController.SelectionResult _skinResult;
        /// <summary>
        /// Together with _enterTryOutTime, this ignores try-out presses for TryOutGuardTimeout
        /// seconds after a try-out starts. After that window presses work again even though the
        /// flag stays set; ShowCanvas clears it.
        /// </summary>
        private bool _isEnteringTryOut;
        private SkinListInfo _skinListInfo = new SkinListInfo();
        /// <summary>
        /// Starts at float.MinValue, so the elapsed-time check would fall outside the guard window
        /// even if the flag were set.
        /// </summary>
        private float _enterTryOutTime = float.MinValue;
        /// <summary>
        /// Milliseconds that DelayHideBlockAsync waits after ShowCanvas before it sends HideBlock.
        /// </summary>
        const int ShowCanvasBlockDelayMs = 700;
        /// <summary>
        /// Measured against Time.unscaledTime, so changes to Time.timeScale do not stretch or
        /// shrink the guard.
        /// </summary>
        const float TryOutGuardTimeout = 5f;

        /// <summary>
        /// Its CharacterMovement modules play the entry movement in ShowCanvas, are reset in
        /// HideCanvas and play the exit movement in DoClose.
        /// </summary>
        [SerializeField] private Character _character;
        /// <summary>
        /// Each cell receives both sprites once, through CreateMarks in InitializeUI.
        /// </summary>
        [SerializeField] private Sprite _equippedMarkSprite;
        [SerializeField] private Sprite _lockMarkSprite;
        #endregion

        #region UI Strings
        /// <summary>
        /// Localization key for the title. FallbackSkinTitle is shown when the lookup returns null
        /// or empty.
        /// </summary>
        const string LocKeySkinTitle = "8402";
        const string FallbackSkinTitle = "皮膚";
        /// <summary>
        /// Localization key for the tip shown when the try-out deck is empty or holds a
        /// non-positive skill id.
        /// </summary>
        const string LocKeyMinCards = "4";
        #endregion

        #region Extended state & dependencies
        /// <summary>
        /// ShowCanvas creates a new source and HideCanvas cancels and disposes it, so a pending
        /// DelayHideBlockAsync from an earlier opening cannot send HideBlock late.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Filled once in InitializeUI. Position i in this list is cell index i for skins and
        /// appearance items alike.
        /// </summary>
        private readonly List<SkinItemActor> _skinItemList = new List<SkinItemActor>();
        /// <summary>
        /// Built in InitializeUI with the acquire resolver and the character-ownership check passed
        /// in as delegates.
        /// </summary>
        private SkinSelectionController _selection;

        private CanvasSetSkinView _view;
        /// <summary>
        /// Stays null when AppearanceTabBar.Enabled is false, which is why every use of it is
        /// null-conditional.
        /// </summary>
        private AppearanceTabBar _tabBar;
        /// <summary>
        /// Decides whether the cells show skins or appearance items, and where OnSelectionChanged
        /// and OnSetSkin route. HideCanvas resets it to Skin.
        /// </summary>
        private AppearanceTab _tab = AppearanceTab.Skin;
        /// <summary>
        /// Items of the current non-skin tab. _appearanceSelectedIndex is checked against this
        /// list's count before every read.
        /// </summary>
        private List<AppearanceItemData> _appearanceItems = new List<AppearanceItemData>();
        private int _appearanceSelectedIndex;
        /// <summary>
        /// Localization key for the label on the action button when the selected appearance item is
        /// not owned.
        /// </summary>
        private const string LocKeyNotOwned = "8160";
        #endregion

        // Fallbacks when the localizer has no translated text.
        private static string TextAppearanceEquip      => FallbackText.Get("裝備", "裝備", "装备", "Equip");
        private static string TextAppearanceUnequip    => FallbackText.Get("卸下", "卸下", "卸下", "Unequip");
        private static string TextAppearanceEquipped   => FallbackText.Get("已裝備", "已裝備", "已装备", "Equipped");
        
        /// <summary>
        /// Only CloseCharacterSkin is handled, and it runs the same path as the close button.
        /// </summary>
        public void OnEventTrigger(BackEvent e)
        {
            if (e.Type == BackEventType.CloseCharacterSkin)
            {
                DoClose();
            }
        }

        public void OnEventTrigger(LobbyCharacterEvent e)
        {
            // Most cases re-read CHARACTERS_SKINS from CharacterTable and run the selection again,
            // so the cells and the action button follow the latest data.
            switch (e.Type)
            {
                case LobbyCharacterEventType.SetSkinListInfo:
                    // Replaces the local ownership data with the event's data and pushes it into
                    // the controller, so later IsOwnedByIndex calls see the new ownership.
                    _skinListInfo = e.SkinListInfo;
                    StoreSkinOwnedSync.Sync(_skinListInfo, _selection);
                    break;

                case LobbyCharacterEventType.ShowSkinSet:
                    Singleton<CacheData>.Inst.SetNowPosition(NowPosition.CharacterSkin);
                    _returnFocusSkinID = e.CharacterSkin;
                    OpenSkinPanel();
                    break;

                // This panel raises TrialSkin itself, in OnSelectionChanged and
                // FireTrialSkinNextFrameAsync, and ignores it here.
                case LobbyCharacterEventType.TrialSkin:
                    break;

                case LobbyCharacterEventType.SetCharacterSkin:
                {
                    _characterID = e.CharacterID;
                    _skinID = e.CharacterSkin;
                    // The controller gets the new character and equipped skin before ownership is
                    // synced and the list is selected, so both steps work on this character.
                    _selection.SetCharacter(_characterID, _skinID);
                    SyncOwnedSkinsFromCache();

                    List<int> skinData = Singleton<CharacterTable>.Inst.FindDataByID(_characterID).CHARACTERS_SKINS;
                    // usingID is the equipped skin's position in the list, or -1 when the skin is
                    // not listed. For example, with skins [101, 102, 103] and _skinID 102 it is 1.
                    // At -1 the cells are drawn with none highlighted and no result is applied.
                    int usingID = skinData.IndexOf(_skinID);

                    SetSkinData(skinData.Count, usingID);

                    if (usingID >= 0)
                    {
                        _selectedSkinID = usingID;
                        SkinSelectionController.SelectionResult result = _selection.Select(skinData, usingID);

                        if (result.IsValid)
                            ApplySelectionResult(result, skinData.Count);
                    }

                    // Runs after the default selection, so a pending trial skin or return-focus
                    // skin replaces it.
                    TryFocusTrialSkin();
                    break;
                }

                case LobbyCharacterEventType.CloseSetSkinBlock:
                {
                    // Each event counts one cell. With a table of 4 skins, the layout group that
                    // ShowCanvas disabled is re-enabled and rebuilt when the count reaches 3.
                    _currentSkinListCount++;

                    var curData = Singleton<CharacterTable>.Inst.FindDataByID(_characterID);
                    if (curData != null && _currentSkinListCount == curData.CHARACTERS_SKINS.Count - 1)
                    {
                        HorizontalLayoutGroup skinTransform =
                            _skinItemList[0].transform.parent.GetComponent<HorizontalLayoutGroup>();
                        skinTransform.enabled = true;

                        LayoutRebuilder.ForceRebuildLayoutImmediate(
                            skinTransform.GetComponent<RectTransform>()
                        );
                    }

                    break;
                }

                case LobbyCharacterEventType.ReloadCharacterSkin:
                    SyncOwnedSkinsFromCache();
                    break;

                case LobbyCharacterEventType.ReloadAppearance:
                    // Only the appearance tab refreshes from the server push. The skin
                    // tab stays driven by ReloadCharacterList. Empty CharacterID means
                    // the push targets the caller only.
                    if (_characterID != 0 && AppearanceService.IsServerTab(_tab)
                        && (e.CharacterID == 0 || e.CharacterID == _characterID))
                    {
                        // keepSelection keeps the highlighted item by id when it still exists in
                        // the refreshed list, and skips replaying its preview.
                        RefreshAppearanceTab(keepSelection: true);
                    }
                    break;

                case LobbyCharacterEventType.ReloadCharacterList:
                    if (_characterID != 0)
                    {
                        // Reads the equipped skin from the cached character list; nothing changes
                        // when the character is not in that list.
                        CharacterDataInfo currentCharacter = Singleton<CacheData>.Inst.CharacterListInfo.Characters
                            .Find(x => x.CharacterID == _characterID);

                        if (currentCharacter != null)
                        {
                            _skinID = currentCharacter.SkinID;
                            _selection.SetCharacter(_characterID, _skinID);
                            SyncOwnedSkinsFromCache();

                            CharacterClass character = Singleton<CharacterTable>.Inst.FindDataByID(_characterID);
                            if (character != null)
                            {
                                List<int> skinData = character.CHARACTERS_SKINS;
                                int usingID = skinData.IndexOf(_skinID);

                                SetSkinData(skinData.Count, usingID);

                                // Clamp turns a missing skin (-1) into index 0. In that case the
                                // cells are drawn with none highlighted, while the result is still
                                // built for index 0.
                                _selectedSkinID = Mathf.Clamp(usingID, 0, skinData.Count - 1);
                                SkinSelectionController.SelectionResult result =
                                    _selection.Select(skinData, _selectedSkinID);
                                if (result.IsValid)
                                    ApplySelectionResult(result, skinData.Count);
                            }
                        }
                    }

                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent e)
        {
            if (e.Type == LobbyEventType.GoTo || e.Type == LobbyEventType.OpenGift)
            {
                // Leaving for another lobby target or opening a gift only hides the panel. It does
                // not raise the character events that DoClose sends.
                HideCanvas();
            }
        }

        /// <summary>
        /// Builds one SkinItemData per skin, binds them to the first count cells and hides the
        /// remaining cells. usingID picks the highlighted cell, and -1 highlights none. skin[i] is
        /// read for each index below count, so count must not exceed the table's skin count. Data
        /// beyond the pool size is not shown.
        /// </summary>
        public void SetSkinData(int count, int usingID)
        {
            // The skin list only applies to the skin tab; appearance tabs use
            // their own item source via RefreshAppearanceTab.
            if (_tab != AppearanceTab.Skin) return;

            var skinData = Singleton<CharacterTable>.Inst.FindDataByID(_characterID);
            if (skinData == null) return;

            List<int> skin = skinData.CHARACTERS_SKINS;
            // Ownership per index comes from the controller, so it reflects the most recent
            // StoreSkinOwnedSync.
            SkinItemData[] skinItemDatas = Enumerable.Range(0, count)
                .Select(i => new SkinItemData($"Skin {i}", _selection.IsOwnedByIndex(skin, i), _characterID, skin[i]))
                .ToArray();

            for (var i = 0; i < _skinItemList.Count; i++)
            {
                if (i < skinItemDatas.Length)
                {
                    _skinItemList[i].gameObject.SetActive(true);
                    _skinItemList[i].Index = i;
                    _skinItemList[i].UpdateContent(skinItemDatas[i]);
                    _skinItemList[i].SelectCell(usingID == i, false);
                }
                else
                {
                    _skinItemList[i].gameObject.SetActive(false);
                }
            }

            // Equipped marks are set separately from highlighting, so a cell can be both
            // highlighted and marked.
            RefreshEquippedMarks();
        }
        
        public override void ShowCanvas()
        {
            // A new token comes first, so the delayed block hide started at the end belongs to
            // this opening only.
            ResetCts();
            _isEnteringTryOut = false;
            SyncOwnedSkinsFromCache();

            if (_view?.TxtTitle != null)
            {
                string title = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeySkinTitle);
                _view.TxtTitle.text = string.IsNullOrEmpty(title) ? FallbackSkinTitle : title;
            }

            // Both calls are skipped when the tab bar was not built.
            _tabBar?.RefreshLabels();
            _tabBar?.SetSelected(_tab);

            base.ShowCanvas();

            // Disables the cells' HorizontalLayoutGroup before the cells start DoMovement.
            // CloseSetSkinBlock re-enables and rebuilds it once enough cells have reported, and
            // EnsureCardLayoutEnabled does the same on a tab switch.
            if (_skinItemList.Count > 0)
            {
                HorizontalLayoutGroup rightLayoutGroup =
                    _skinItemList[0].transform.parent.GetComponent<HorizontalLayoutGroup>();

                if (rightLayoutGroup != null)
                {
                    rightLayoutGroup.enabled = false;
                }
            }

            var chars = _character.FindModules<CharacterMovement>();
            foreach (CharacterMovement t in chars)
            {
                t.DoMovement();
            }

            foreach (SkinItemActor item in _skinItemList)
            {
                item.DoMovement();
            }

            // Fire-and-forget; cancelling _cts ends the task without sending HideBlock.
            DelayHideBlockAsync(_cts.Token).Forget();
        }

        /// <summary>
        /// Waits ShowCanvasBlockDelayMs, which is 700 ms, then hides the block. A cancel from
        /// HideCanvas or from a new ShowCanvas throws OperationCanceledException, which is caught
        /// here so nothing else happens.
        /// </summary>
        async UniTaskVoid DelayHideBlockAsync(CancellationToken token)
        {
            try
            {
                await UniTask.Delay(ShowCanvasBlockDelayMs, cancellationToken: token);
                BlockEvent.Trigger(BlockEventType.HideBlock);
            }
            catch (OperationCanceledException)
            {
            }
        }

        public override void HideCanvas()
        {
            // Cancels the pending block hide before anything else. This method is also reached
            // from InitializeData, DoClose, LeaveForAcquire and the LobbyEvent handler.
            CancelCts();
            base.HideCanvas();

            _view.SetBlockVisible(false);

            // A trial skin chosen while the panel was open is kept only when a try-out fight is
            // being entered, which OnTryOut signals through IsEnterSkinTryFight.
            if (_isOpenSkinInfo && !Singleton<CacheData>.Inst.IsEnterSkinTryFight)
            {
                Singleton<CacheData>.Inst.TrialSkinID = 0;
            }

            _currentSkinListCount = 0;
            _isOpenSkinInfo = false;
            _returnFocusSkinID = 0;

            // Leave the page on the skin tab so it opens fresh next time.
            if (_tab != AppearanceTab.Skin)
            {
                _tab = AppearanceTab.Skin;
                _tabBar?.SetSelected(_tab);
                _view.BtnTryOut.SetActive(true);
                // A PlaySkinPreviewAction with no animations is also what OnSelectTab raises when
                // it switches back to the skin tab.
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.PlaySkinPreviewAction, 0, 0, null, null, null, null,
                    0, 0, CharacterMode.None, 0, SkillEditorType.TrailEditor, false, false, false, null, null, null, null);
            }

            var chars = _character.FindModules<CharacterMovement>();
            foreach (CharacterMovement t in chars)
            {
                t.ResetModule();
            }

            foreach (SkinItemActor item in _skinItemList)
            {
                item.DoResetMoudle();
            }
        }

        protected override void InitializeUI()
        {
            // Binds the view, wires close, equip and try-out to the three buttons, builds the
            // optional tab bar beside the title, and collects the cell pool.
            base.InitializeUI();

            _view = new CanvasSetSkinView();
            _view.Bind(transform, RootTransformCache);
            _view.BindButtons(DoClose, OnSetSkin, OnTryOut);

            if (AppearanceTabBar.Enabled)
            {
                _tabBar = new AppearanceTabBar();
                _tabBar.Build(_view.TxtTitle, OnSelectTab);
            }

            _character.Initialization();
            // Clearing first means a repeated call does not add each cell twice.
            _skinItemList.Clear();
            foreach (SkinItemActor item in _skinScrollView.GetComponentsInChildren<SkinItemActor>(true))
            {
                item.Initialize();
                item.CreateMarks(_equippedMarkSprite, _lockMarkSprite);
                item.OnSelectionChanged(OnSelectionChanged);
                _skinItemList.Add(item);
            }

            // Created last, after the cells are collected and wired.
            _selection = new SkinSelectionController(SkinAcquireResolver.Resolve, IsCharacterOwned);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<LobbyCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();

            // The panel starts hidden, with the equip button off and the try-out button on.
            // HideCanvas runs here before any ShowCanvas, so CancelCts finds no token.
            _view.BtnSetSkin.SetActive(false);
            _view.BtnTryOut.SetActive(true);

            HideCanvas();
        }

        private void OnSelectionChanged(int index)
        {
            // Cell click handler for every tab. On the skin tab it asks the controller for a
            // result, previews the skin with a TrialSkin event, highlights only that cell and
            // applies the result. An invalid result changes nothing.
            if (_characterID == 0)
                return;

            if (_tab != AppearanceTab.Skin)
            {
                OnAppearanceSelected(index);
                return;
            }

            CharacterClass character = Singleton<CharacterTable>.Inst.FindDataByID(_characterID);
            if (character == null)
                return;

            List<int> skinData = character.CHARACTERS_SKINS;
            SkinSelectionController.SelectionResult result = _selection.Select(skinData, index);
            if (!result.IsValid)
                return;

            _selectedSkinID = result.SelectedIndex;
            // Clearing the return focus makes a pending FireTrialSkinNextFrameAsync for that skin
            // drop its preview, unless CacheData's trial skin names the same skin.
            _returnFocusSkinID = 0;
            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.TrialSkin, 0, 0, null, null, null, null,
                0, result.SelectedSkinId, CharacterMode.None, 0, SkillEditorType.TrailEditor, false, false, false, null, null, null, null);

            for (int i = 0; i < _skinItemList.Count; i++)
            {
                _skinItemList[i].SelectCell(i == index, false);
            }

            ApplySelectionResult(result, skinData.Count);
        }

        private void ApplySelectionResult(SkinSelectionController.SelectionResult result, int count)
        {
            // Stores the result for OnSetSkin and sets the action button from it.
            if (_tab != AppearanceTab.Skin) return;

            _skinResult = result;
            _view.SetActionButton(
                result.ShowActionButton,
                result.ActionText,
                result.IsActionInteractable,
                result.IsActionDimmed);

            // Scrolls only for index 0 or for index 3 and above. For example, selecting index 4 of
            // 6 scrolls, while indices 1 and 2 keep the current scroll position.
            if (result.SelectedIndex == 0 || result.SelectedIndex >= 3)
            {
                _view.SetScrollNormalizedByIndex(result.SelectedIndex, count);
            }
        }

        private static bool IsCharacterOwned(int characterId)
        {
            // Returns true when the cached character list contains the id; a null list counts as
            // not owned.
            List<CharacterDataInfo> characters = Singleton<CacheData>.Inst.CharacterListInfo?.Characters;
            return characters != null && characters.Exists(x => x.CharacterID == characterId);
        }

        private void DoClose()
        {
            // Shows the block, clears the trial skin, returns the character to its default move,
            // re-applies the equipped skin _skinID, goes back to character info, then hides the
            // panel and plays the exit movement.
            BlockEvent.Trigger(BlockEventType.ShowBlock);
            Singleton<CacheData>.Inst.TrialSkinID = 0;

            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SkinMoveDefual, 0, 0, null, null, null, null,
                0, 0, CharacterMode.None, 0, SkillEditorType.TrailEditor, false, false, false, null, null, null, null);
            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetCharacterSkin, 0, 0, null, null, null, null,
                _characterID, _skinID, CharacterMode.None, 0, SkillEditorType.TrailEditor, false, false, false, null, null, null, null);
            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.BackCharacterInfo, 0, 0, null, null, null, null,
                _characterID, 0, CharacterMode.None, 0, SkillEditorType.TrailEditor, false, false, true, null, null, null, null);
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.CharacterInfo);
            
            _view.ResetSwitchInteractable();
            _view.SetActionButton(false);

            HideCanvas();

            var chars = _character.FindModules<CharacterMovement>();
            foreach (CharacterMovement t in chars)
            {
                t.DoOutMovement();
            }
        }

        private void LeaveForAcquire(bool recordReturn, LobbyTarget destination)
        {
            // Both ids are read into locals before any navigation or hiding runs.
            int characterId = _characterID;
            int skinId = _skinResult.SelectedSkinId;

            // Drop any stale return record, then write one only when asked to.
            Singleton<CacheData>.Inst.ClearSkinAcquireReturn();

            Singleton<CacheData>.Inst.TrialSkinID = 0;
            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SkinMoveDefual, 0, 0, null, null, null, null,
                0, 0, CharacterMode.None, 0, SkillEditorType.TrailEditor, false, false, false, null, null, null, null);
            _view.ResetSwitchInteractable();
            _view.SetActionButton(false);

            // Uses the lobby canvas's own route home when that service exists. Otherwise it sets
            // the position and raises GoTo, which this class also receives and answers by hiding
            // itself.
            if (MonoSingleton<LobbyServiceLocator>.Inst.TryGetService<CanvasLobby>(out CanvasLobby canvasLobby))
            {
                canvasLobby.LeaveToLobbyHome();
            }
            else
            {
                Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            }

            // IsShow keeps HideCanvas from running a second time when the navigation above has
            // already hid the panel.
            if (IsShow)
            {
                HideCanvas();
            }
            // The return record is written last, only when requested and only when a character was
            // selected.
            if (recordReturn && characterId != 0)
            {
                Singleton<CacheData>.Inst.RecordSkinAcquireReturn(characterId, skinId, destination);
            }
        }

        private void OnSetSkin()
        {
            // On non-skin tabs the action button defers to OnAppearanceAction.
            if (_tab != AppearanceTab.Skin)
            {
                OnAppearanceAction();
                return;
            }

            CharacterClass character = Singleton<CharacterTable>.Inst.FindDataByID(_characterID);
            if (character == null)
                return;

            List<int> skinData = character.CHARACTERS_SKINS;
            if (_selectedSkinID < 0 || _selectedSkinID >= skinData.Count)
                return;

            // Rejects a stale result whose skin differs from the one at _selectedSkinID. An
            // unowned skin goes to GoAcquire instead of being equipped.
            if (!_skinResult.IsValid || _skinResult.SelectedSkinId != skinData[_selectedSkinID])
                return;

            if (!_skinResult.IsOwned)
            {
                GoAcquire(_skinResult.Acquire);
                return;
            }

            CharacterDataInfo currentCharacter = Singleton<CacheData>.Inst.CharacterListInfo.Characters
                .Find(x => x.CharacterID == _characterID);
            // Equipping requires the character to be in the player's list; otherwise a localized
            // tip is shown.
            if (currentCharacter == null)
            {
                TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("52"));
                return;
            }

            if (_selection.IsEquippedByIndex(skinData, _selectedSkinID))
                return;
            if (!_selection.IsOwnedByIndex(skinData, _selectedSkinID))
                return;

            // _skinID is updated and the button is hidden before the request is sent, with a
            // waiting overlay shown while it runs.
            _skinID = skinData[_selectedSkinID];
            _view.SetActionButton(false);
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            Singleton<ClientSend>.Inst.SetCharacterSkin(_characterID, skinData[_selectedSkinID]);
        }

        private void GoAcquire(SkinAcquireInfo acquire)
        {
            // Shop and ClubShop always leave with a return record. Navigation leaves only when
            // ThemeSeasonNavigation.Go invokes its callback, and whether it records a return
            // depends on TryGetAcquireReturnTarget. None only shows a tip and stays on the page.
            switch (acquire.Type)
            {
                case SkinAcquireType.Shop:
                    LeaveForAcquire(true, LobbyTarget.Shop);
                    WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
                    Singleton<UICreationService>.Inst.OpenStore(StoreTarget.BuyDiamondSkin);
                    break;
                case SkinAcquireType.ClubShop:
                    // The club shop returns to Society when the player has a club (MyClubID > 0),
                    // and to Lobby otherwise.
                    LeaveForAcquire(true, SocietiesDefine.MyClubID > 0 ? LobbyTarget.Society : LobbyTarget.Lobby);
                    OpenClubShop(acquire.ClubShopTab);
                    break;
                case SkinAcquireType.Navigation:
                    var navAcquireReturn = ThemeSeasonNavigation.TryGetAcquireReturnTarget(
                        acquire.Navigation, out LobbyTarget destination);
                    // The second callback turns any message from Go into a fade tip.
                    ThemeSeasonNavigation.Go(acquire.Navigation,
                        () => LeaveForAcquire(navAcquireReturn, destination),
                        msg => TipEvent.Trigger(TipEventType.Fade, msg));
                    break;
                case SkinAcquireType.None:
                    ShowSourceTip(acquire.SourceTipId);
                    break;
            }
        }

        /// <summary>Opens the Societies entry, then the shop on its Club or Race tab.</summary>
        private static void OpenClubShop(SocietiesShopTab tab)
        {
            // Without a club, only the Societies entry is opened.
            SocietiesEntry.Open();
            if (SocietiesDefine.MyClubID <= 0) return;

            if (tab == SocietiesShopTab.Race)
            {
                CanvasSocietiesRaceGroup.OpenRaceShop();
                return;
            }

            SocietiesShopRedDot.MarkSeen();
            // info is copied to a local before CloneSocietiesShop, and that local is what the
            // callback sends.
            SocietiesMyInfo info = SocietiesCache.MyInfo;
            Singleton<LobbyCreate>.Inst.CloneSocietiesShop(() =>
                SocietiesShopEvent.Trigger(SocietiesShopEventType.OpenShop, info, null, null, SocietiesShopTab.Club));
        }

        private static void ShowSourceTip(int sourceTipId)
        {
            // Zero or negative ids, and lookups that are empty or whitespace, show nothing.
            if (sourceTipId <= 0) return;
            string tip = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(sourceTipId.ToString());
            if (string.IsNullOrWhiteSpace(tip)) return;
            TipEvent.Trigger(TipEventType.Fade, tip);
        }

        private void OnTryOut()
        {
            // The checks run in order: the re-entry guard, the skin tab, a valid character and
            // index, then a usable deck. Only after all of them does it write trial state to
            // CacheData and open the fight-match screen.
            if (_isEnteringTryOut && Time.unscaledTime - _enterTryOutTime < TryOutGuardTimeout)
                return;

            if (_tab != AppearanceTab.Skin)
                return;

            CharacterClass character = Singleton<CharacterTable>.Inst.FindDataByID(_characterID);
            if (character == null)
                return;

            List<int> skinData = character.CHARACTERS_SKINS;
            if (_selectedSkinID < 0 || _selectedSkinID >= skinData.Count)
                return;

            List<int> deck = GetTryOutDeck();
            // Refuse a try-out with an empty deck or an invalid skill in it.
            if (deck.Count == 0 || deck.Exists(id => id <= 0))
            {
                TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyMinCards));
                return;
            }

            SoundEvent.Trigger(SoundEventType.PlayUI, SceneType.LoadingUI1, SoundStateType.OpenPage, "BattleButton");

            // IsEnterSkinTryFight is what stops HideCanvas from clearing TrialSkinID when this
            // panel hides on the way into the fight.
            Singleton<CacheData>.Inst.TrialSkinID = skinData[_selectedSkinID];
            Singleton<CacheData>.Inst.RecordTryFightCharacter = _characterID;
            Singleton<CacheData>.Inst.IsEnterSkinTryFight = true;
            Singleton<CacheData>.Inst.SetCardGameType(2);

            // Starts the guard window that the first check above tests.
            _isEnteringTryOut = true;
            _enterTryOutTime = Time.unscaledTime;

            // The callback reads the _characterID field when it runs and passes the deck that was
            // checked above.
            Singleton<BaseCreate>.Inst.CloneFightMatchCharacter(() =>
            {
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OpenFightMatchCharacter,
                    _characterID, false, false, true, 0, false, 0f, deck);
            });
        }
        
        private List<int> GetTryOutDeck()
        {
            // Uses a new list copied from the in-use remark's skills when it has at least one
            // entry. Otherwise it falls back to NewCharacterTool's default deck.
            RemarkShortCutData remark = Singleton<CharacterRemarkTool>.Inst
                .GetCharacterRemarkData(_characterID)?.SkillDatas?.Find(x => x.isUsing);

            return remark?.SkillList is { Count: > 0 } ? new List<int>(remark.SkillList) :
                Singleton<NewCharacterTool>.Inst.GetDefaultDeckSkills(_characterID);
        }

        private void TryFocusTrialSkin()
        {
            // CacheData's trial skin wins over _returnFocusSkinID. For example, with TrialSkinID
            // 0, _returnFocusSkinID 205 and skins [201, 205, 209], index 1 is selected and
            // highlighted.
            int focusSkinID = Singleton<CacheData>.Inst.TrialSkinID != 0 ? Singleton<CacheData>.Inst.TrialSkinID : _returnFocusSkinID;
            if (focusSkinID == 0 || _characterID == 0 || _tab != AppearanceTab.Skin)
                return;

            CharacterClass character = Singleton<CharacterTable>.Inst.FindDataByID(_characterID);
            if (character == null)
                return;

            List<int> skinData = character.CHARACTERS_SKINS;
            int index = skinData.IndexOf(focusSkinID);
            if (index < 0)
                return;

            _selectedSkinID = index;
            for (int i = 0; i < _skinItemList.Count; i++)
            {
                _skinItemList[i].SelectCell(i == index, false);
            }

            SkinSelectionController.SelectionResult result = _selection.Select(skinData, index);
            if (!result.IsValid)
                return;

            // The preview event goes out one frame later, while the result is applied now.
            FireTrialSkinNextFrameAsync(result.SelectedSkinId).Forget();

            ApplySelectionResult(result, skinData.Count);
        }

        async UniTaskVoid FireTrialSkinNextFrameAsync(int skinId)
        {
            // Unity's overloaded == null catches a destroyed component. The preview is also
            // dropped when neither the trial skin nor the return focus still names this skin, for
            // example after DoClose or HideCanvas has cleared them.
            await UniTask.NextFrame();
            if (this == null || (Singleton<CacheData>.Inst.TrialSkinID != skinId && _returnFocusSkinID != skinId))
                return;

            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.TrialSkin, 0, 0, null, null, null, null,
                0, skinId, CharacterMode.None, 0, SkillEditorType.TrailEditor, false, false, false, null, null, null, null);
        }

        // ─── Appearance page ───────────────────────────────────────────────────
        private void OnSelectTab(AppearanceTab tab)
        {
            // Ignored when there is no character or the tab is unchanged.
            if (_characterID == 0 || tab == _tab)
                return;

            AppearanceTab previousTab = _tab;
            _tab = tab;
            _tabBar?.SetSelected(tab);

            // The layout is switched back on before the cells are rebound for the new tab.
            EnsureCardLayoutEnabled();

            if (tab == AppearanceTab.Skin)
            {
                _view.BtnTryOut.SetActive(true);
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.PlaySkinPreviewAction, 0, 0, null, null, null, null,
                    0, 0, CharacterMode.None, 0, SkillEditorType.TrailEditor, false, false, false, null, null, null, null);
                RefreshSkinTab();
                return;
            }

            _view.BtnTryOut.SetActive(false);

            // Coming back from the skin tab may have left a non-equipped item
            // previewed on the character — put the equipped skin back on.
            if (previousTab == AppearanceTab.Skin)
                RestoreEquippedSkinPreview();

            RefreshAppearanceTab();

            // Server tabs also request the owned list; the ReloadAppearance push that follows
            // refreshes this tab with its selection kept.
            if (AppearanceService.IsServerTab(tab))
                AppearanceService.RequestOwnedList();
        }

        private void RefreshSkinTab()
        {
            // Redraws the skin cells around the equipped skin. If the skin is not in the table,
            // the cells are drawn unhighlighted and the previous result and button are left
            // unchanged.
            CharacterClass character = Singleton<CharacterTable>.Inst.FindDataByID(_characterID);
            if (character == null)
                return;

            List<int> skinData = character.CHARACTERS_SKINS;
            int index = skinData.IndexOf(_skinID);

            SetSkinData(skinData.Count, index);

            if (index < 0)
                return;

            _selectedSkinID = index;
            SkinSelectionController.SelectionResult result = _selection.Select(skinData, index);

            if (result.IsValid)
                ApplySelectionResult(result, skinData.Count);
        }

        /// <summary>
        /// Puts the character back into its equipped skin. Only fires when the
        /// selected card was a different skin.
        /// </summary>
        private void RestoreEquippedSkinPreview()
        {
            // Compares the skin at _selectedSkinID with _skinID; when they are equal, no event is
            // needed.
            CharacterClass character = Singleton<CharacterTable>.Inst.FindDataByID(_characterID);
            if (character == null)
                return;

            List<int> skinData = character.CHARACTERS_SKINS;
            if (_selectedSkinID < 0 || _selectedSkinID >= skinData.Count)
                return;

            if (skinData[_selectedSkinID] == _skinID)
                return;

            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.TrialSkin, 0, 0, null, null, null, null,
                0, _skinID, CharacterMode.None, 0, SkillEditorType.TrailEditor, false, false, false, null, null, null, null);
        }

        /// <summary>
        /// Rebuilds the cell list from the active tab's items, reusing the skin cells.
        /// </summary>
        private void RefreshAppearanceTab(bool keepSelection = false)
        {
            // keepId holds the item's id, not its index, so the selection survives items being
            // inserted. For example, with [A1, B2, C3] and index 1 selected, keepId is 2; in a new
            // list [X5, A1, B2, C3] it is found at index 2.
            int keepId = keepSelection && _appearanceSelectedIndex >= 0 && _appearanceSelectedIndex < _appearanceItems.Count
                ? _appearanceItems[_appearanceSelectedIndex].Id : -1;

            _appearanceItems = AppearanceService.GetItems(_tab, _characterID);
            int equippedId = AppearanceService.GetEquippedId(_tab, _characterID);

            int keepIndex = keepId < 0 ? -1 : _appearanceItems.FindIndex(x => x.Id == keepId);
            bool keptSelection = keepIndex >= 0;
            // Without a kept item, the equipped item is selected. If the equipped id is absent,
            // FindIndex gives -1 and Max turns it into 0.
            _appearanceSelectedIndex = keptSelection
                ? keepIndex
                : Mathf.Max(0, _appearanceItems.FindIndex(x => x.Id == equippedId));

            for (int i = 0; i < _skinItemList.Count; i++)
            {
                if (i < _appearanceItems.Count)
                {
                    _skinItemList[i].gameObject.SetActive(true);
                    _skinItemList[i].Index = i;
                    _skinItemList[i].UpdateAppearanceContent(_appearanceItems[i], _characterID, _skinID);
                    _skinItemList[i].SelectCell(i == _appearanceSelectedIndex, false);
                }
                else
                {
                    _skinItemList[i].gameObject.SetActive(false);
                }
            }

            RefreshEquippedMarks();
            ApplyAppearanceSelection();
            // A kept selection means the selected item is still shown; no new preview.
            if (!keptSelection) PlayAppearancePreview();
        }

        private void RefreshEquippedMarks()
        {
            // On the skin tab the controller marks each index, and none are marked when the table
            // row is missing.
            if (_tab == AppearanceTab.Skin)
            {
                List<int> skinData = Singleton<CharacterTable>.Inst.FindDataByID(_characterID)?.CHARACTERS_SKINS;
                for (int i = 0; i < _skinItemList.Count; i++)
                {
                    _skinItemList[i].SetEquipped(skinData != null && _selection.IsEquippedByIndex(skinData, i));
                }
                return;
            }

            // On other tabs only the item with the equipped id is marked, or the default item as a
            // fallback. If neither exists, the index stays -1 and no cell is marked.
            int equippedId = AppearanceService.GetEquippedId(_tab, _characterID);
            int equippedIndex = _appearanceItems.FindIndex(x => x.Id == equippedId);
            // An unknown equipped id falls back to the default item.
            if (equippedIndex < 0)
                equippedIndex = _appearanceItems.FindIndex(x => x.IsDefault);

            for (int i = 0; i < _skinItemList.Count; i++)
            {
                _skinItemList[i].SetEquipped(i == equippedIndex);
            }
        }

        private void OnAppearanceSelected(int index)
        {
            // Ignores indices outside the item list, such as cells beyond its end.
            if (index < 0 || index >= _appearanceItems.Count)
                return;

            _appearanceSelectedIndex = index;

            for (int i = 0; i < _skinItemList.Count; i++)
            {
                _skinItemList[i].SelectCell(i == index, false);
            }

            ApplyAppearanceSelection();
            PlayAppearancePreview();
        }

        private void ApplyAppearanceSelection()
        {
            // With no valid selection, the action button is hidden.
            if (_appearanceSelectedIndex < 0 || _appearanceSelectedIndex >= _appearanceItems.Count)
            {
                _view.SetActionButton(false);
                return;
            }

            AppearanceItemData item = _appearanceItems[_appearanceSelectedIndex];
            int equippedId = AppearanceService.GetEquippedId(_tab, _characterID);

            // An unowned item shows a label that cannot be pressed. An equipped default item shows
            // the "equipped" label, also not pressable. An equipped non-default item offers
            // unequip, and any other owned item offers equip.
            if (!item.Owned)
            {
                _view.SetActionButton(true,
                    MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyNotOwned), false);
            }
            else if (item.Id == equippedId)
            {
                _view.SetActionButton(true,
                    item.IsDefault ? TextAppearanceEquipped : TextAppearanceUnequip,
                    !item.IsDefault);
            }
            else
            {
                _view.SetActionButton(true, TextAppearanceEquip);
            }

            // Uses the same scroll rule as ApplySelectionResult on the skin tab.
            if (_appearanceSelectedIndex == 0 || _appearanceSelectedIndex >= 3)
            {
                _view.SetScrollNormalizedByIndex(_appearanceSelectedIndex, _appearanceItems.Count);
            }
        }

        /// <summary>
        /// Server tabs send the change and wait for the server push to refresh.
        /// Local tabs commit here and refresh the marks and the action button.
        /// </summary>
        private void OnAppearanceAction()
        {
            // Does nothing when the selection is invalid or the item is not owned.
            if (_appearanceSelectedIndex < 0 || _appearanceSelectedIndex >= _appearanceItems.Count)
                return;

            AppearanceItemData item = _appearanceItems[_appearanceSelectedIndex];
            if (!item.Owned)
                return;

            int equippedId = AppearanceService.GetEquippedId(_tab, _characterID);

            // The default item stands for both "show the base skin" and "no appearance
            // equipped" — re-applying it would only replay the default animation.
            if (item.Id == equippedId && item.IsDefault)
                return;

            // For example, with equipped id 7, pressing on item 7 (not default) sends 0, while
            // pressing on item 9 sends 9.
            int updateId = item.Id == equippedId ? 0 : item.Id; // 0 = unequip

            if (AppearanceService.IsServerTab(_tab))
            {
                WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
                AppearanceService.Equip(_tab, _characterID, updateId);
                return;
            }

            // Marks and the button are refreshed only when the local Equip call returns true.
            if (!AppearanceService.Equip(_tab, _characterID, updateId))
                return;

            RefreshEquippedMarks();
            ApplyAppearanceSelection();
        }

        /// <summary>
        /// Plays the selected item's preview animations on the character.
        /// </summary>
        private void PlayAppearancePreview()
        {
            // The item's two preview animations go in the trailing arguments of
            // PlaySkinPreviewAction, which the skin-tab calls leave out.
            if (_appearanceSelectedIndex < 0 || _appearanceSelectedIndex >= _appearanceItems.Count)
                return;

            AppearanceItemData item = _appearanceItems[_appearanceSelectedIndex];
            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.PlaySkinPreviewAction, 0, 0, null, null, null, null,
                0, 0, CharacterMode.None, 0, SkillEditorType.TrailEditor, false, false, false, null, null, null, null,
                0, null, item.PreviewAnimation, item.PreviewLoopAnimation);
        }

        /// <summary>
        /// Re-enables the layout group that ShowCanvas turned off and rebuilds it at once, so the
        /// rebound cells are laid out in the same frame. It does nothing when there are no cells,
        /// the group is missing or it is already enabled.
        /// </summary>
        private void EnsureCardLayoutEnabled()
        {
            if (_skinItemList.Count == 0)
                return;

            HorizontalLayoutGroup layout =
                _skinItemList[0].transform.parent.GetComponent<HorizontalLayoutGroup>();
            if (layout == null || layout.enabled)
                return;

            layout.enabled = true;
            LayoutRebuilder.ForceRebuildLayoutImmediate(layout.GetComponent<RectTransform>());
        }

        private void OpenSkinPanel()
        {
            // ShowCanvas runs first and resets the per-opening state. The flag is then set for
            // HideCanvas, and the focus step runs last so it is not undone.
            ShowCanvas();
            _isOpenSkinInfo = true;
            TryFocusTrialSkin();
        }

        private void SyncOwnedSkinsFromCache()
        {
            // Takes ownership from CacheData rather than from the last event, then passes it to
            // the controller.
            _skinListInfo = Singleton<CacheData>.Inst.SkinListInfo;
            StoreSkinOwnedSync.Sync(_skinListInfo, _selection);
        }

        private void ResetCts()
        {
            // Cancels any previous source, so only the newest opening's delay can still complete.
            CancelCts();
            _cts = new CancellationTokenSource();
        }

        private void CancelCts()
        {
            // Cancel comes before Dispose so pending delays observe the cancellation. Setting the
            // field to null lets this run again safely, as it does on the first HideCanvas from
            // InitializeData.
            if (_cts is not null)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
        }
    }
}
