/*
 * Drives the lobby's player profile panel, which shows either the local player or another player
 * and their per-mode score statistics. Event handlers do the routing. A LobbyEvent targeting
 * UserProfile fills the panel from CacheData's self info and shows it. A FriendDetailEvent
 * switches to friend mode, requests that player's statistics from the server, and shows the panel.
 * Statistics replies then fill the loop scroll list. `_isSelf`, `_viewAccount` and `_canBlacklist`
 * are shared across these paths: they decide which buttons are visible and which statistics
 * replies are accepted. Closing plays the character out-movement, waits `QuitAnimationDelayMs`,
 * then restores the lobby or the position saved before the friend view.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility;
using UnityEngine.UI;
using Utility.Event;
using Utility.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// Listens to five event types. The public handlers only dispatch, and the work happens in the
    /// private methods below.
    /// </summary>
    public class CanvasUserProfile : BaseUIController, IEventListener<UserProfileEvent>, IEventListener<LobbyEvent>, IEventListener<BackEvent>, IEventListener<ScoreRankStatisticsEvent>, IEventListener<FriendDetailEvent>
    {
        private const string TxtNickNameNodeName = "txt_NickName";
        private const string TxtAccountNodeName = "txt_Account";
        private const string TxtLevelNodeName = "txt_Level";
        private const string SliderLevelNodeName = "slider_Level";
        private const string ImgLevelNodeName = "img_level";
        private const string TxtExpNodeName = "txt_Exp";
        private const string ImgUserIconNodeName = "img_UserIcon";
        private const string BtnInfoIconNodeName = "btn_infoDetail";
        private const string BtnAddBlackNodeName = "btn_AddBlack";
        private const string BtnCloseNodeName = "btn_CloseView";
        /// <summary>
        /// Passed as the third argument of ScoreRankStatistics when requesting another player's
        /// statistics from this panel.
        /// </summary>
        private const string FriendScoreRankSource = "FriendDetail";
        private const string BtnEditorNodeName = "btn_Editor";
        private const string BtnCopyNodeName = "btn_Copy";
        private const string BtnLevelSwitchNodeName = "btn_LevelSwitch";
        private const string BtnLevelNodeName = "btn_Level";
        private const string InfoLoopScrollNodeName = "LoopScrollRect";
        private const string TxtInfoDetailsTitleNodeName = "img_info_details_title_info_details_txt";
        private const string AccountPrefix = "ID:";
        private const string LevelPrefix = "Lv.";
        private const string EmptyValue = "-";
        private const string LocKeyCopySuccess = "457";
        /// <summary>
        /// Delay in milliseconds between starting the character out-movement and hiding the canvas.
        /// Both close paths use it so the exit motion plays first.
        /// </summary>
        private const int QuitAnimationDelayMs = 300;
        private Text _txtNickName;
        private Text _txtAccount;
        private Text _txtLevel;
        private Slider _sliderLevel;
        private Image _imgLevel;
        private Text _txtExp;
        private Text _txtInfoDetailsTitle;
        private Image _imgUserIcon;
        /// <summary>
        /// Selects which of `_levelValue` or `_levelPercent` `_txtExp` shows. Reset to false, with
        /// both strings cleared, when the self view closes.
        /// </summary>
        private bool _isLevelSwitch;
        private string _levelPercent = "";
        private string _levelValue = "";
        /// <summary>
        /// Set when result statistics arrive and consumed exactly once by CheckFinish, so a
        /// repeated CheckFinish call does not reopen the panel.
        /// </summary>
        private bool _isResultReady;
        /// <summary>
        /// Incremented for every icon load, and each load's callback compares its captured id.
        /// Example: load A gets id 1, then load B gets id 2. If A's sprite arrives after B's, 1 !=
        /// 2 and it is dropped.
        /// </summary>
        private int _iconRequestId;
        /// <summary>
        /// Blocks repeated OnClose calls while the close delay runs. It is cleared only in
        /// ShowCanvas.
        /// </summary>
        private bool _isClosing;
        private InfoLayoutScrollInitialize _infoScrollInitializer;
        // 全身立绘Y偏移
        internal static readonly System.Collections.Generic.Dictionary<int, float> FullBodyIconYBySkin = new System.Collections.Generic.Dictionary<int, float>
        {
            { 100101, -349 }, { 100201, -586 }, { 100301, -286 }, { 100401, -349 },
            { 100501, -260 }, { 100601, -425 }, { 100701, -349 }, { 100801, -475 },
            { 100901, -236 }, { 101001, -349 }, { 101101, -349 }, { 101201, -586 },
            { 101301, -349 }, { 101401, -425 }, { 101501, -275 }, { 101601, -325 }
        };
        /// <summary>
        /// Icon Y read once at initialization, before any repositioning. It is used for skins not
        /// listed in FullBodyIconYBySkin.
        /// </summary>
        private float _imgUserIconDefaultY;
        private GameObject _btnEditor;
        private GameObject _btnInfoDetail;
        private GameObject _btnAddBlack;
        private Text _txtAddBlack;

        /// <summary>
        /// Account currently displayed. It filters incoming friend statistics, is the copy target,
        /// and is what the blacklist button adds.
        /// </summary>
        private string _viewAccount;
        /// <summary>
        /// Position restored when leaving the friend view by closing or blacklisting. It stays
        /// Lobby until a friend view records something else.
        /// </summary>
        private NowPosition _friendViewPrevPosition = NowPosition.Lobby;
        private bool _isSelf = true;
        private bool _canBlacklist = true;

        /// <summary>
        /// The attribute lets Unity load data serialized under the name character into this field.
        /// </summary>
        [UnityEngine.Serialization.FormerlySerializedAs("character")]
        [SerializeField] private Character _character;
        
        public void OnEventTrigger(BackEvent events)
        {
            // The back event goes through the same guarded OnClose path as the close button.
            if (events.Type == BackEventType.CloseUserProfile)
            {
                OnClose();
            }
        }
        
        public void OnEventTrigger(UserProfileEvent events)
        {
            switch (events.Type)
            {
                case UserProfileEventType.SetUserProfile:
                    SetUserInformation(events.Data);
                    break;
                // The result data only ends the waiting overlay. The flag then lets CheckFinish
                // open the profile once.
                case UserProfileEventType.SetResultStatistics:
                    SetResultStatistics(events.ResultStatisticsInfo);
                    _isResultReady = true;
                    CheckFinish();
                    break;
            }
        }

        public void OnEventTrigger(ScoreRankStatisticsEvent events)
        {
            if (events.Type == ScoreRankStatisticsEventType.SetStatistics)
            {
                SetSelfModeStatistics(events.Info);
            }
        }

        public void OnEventTrigger(FriendDetailEvent events)
        {
            switch (events.Type)
            {
                case FriendDetailEventType.FriendResultStatistics:
                    ShowFriendProfile(events.ResultStatisticsInfo, events.CanBlacklist);
                    break;
                case FriendDetailEventType.FriendScoreRankStatistics:
                    // Only replies for the account on screen are applied, so a late reply for a
                    // previously viewed player cannot overwrite the list.
                    if (events.ScoreRankInfo != null && events.ScoreRankInfo.PlayerAccount == _viewAccount)
                    {
                        SetModeStatistics(events.ScoreRankInfo);
                    }
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.GoTo:
                    // Self data is refreshed before showing. Any other GoTo target hides this
                    // panel.
                    if (events.LobbyTarget == LobbyTarget.UserProfile)
                    {
                        UpdateProfile();
                        ShowCanvas();
                    }
                    else
                    {
                        HideCanvas();
                    }
                    break;
                case LobbyEventType.UpdateIcon:
                    UpdateIcon(CacheData.Inst.SelfInfo.Icon);
                    break;
                case LobbyEventType.UpdateNickName:
                    UpdateNickName();
                    break;
                case LobbyEventType.KickOut:
                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// Resets every CharacterMovement module so the next ShowCanvas starts its movement fresh.
        /// It also gives the list an empty bank so a previous player's rows are not shown on the
        /// next open.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();

            foreach (var t in _character.FindModules<CharacterMovement>())
            {
                t.ResetModule();
            }

            if (_infoScrollInitializer != null)
            {
                _infoScrollInitializer.SetListBank(new System.Collections.Generic.List<ScoreRankStatisticsItem>());
            }
        }
        /// <summary>
        /// Localized title and blacklist label are reapplied on each show. The current position is
        /// set to UserProfile, and the character in-movement is started.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _isClosing = false;
            _txtInfoDetailsTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8199");
            if (_txtAddBlack != null) _txtAddBlack.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8254");
            CacheData.Inst.SetNowPosition(NowPosition.UserProfile);
            foreach (var t in _character.FindModules<CharacterMovement>())
            {
                t.DoMovement();
            }
        }

        /// <summary>
        /// Self close path: start the out-movement, wait for it, send the lobby GoTo, then hide.
        /// The lobby target also reaches this class's own LobbyEvent handler, which hides the
        /// canvas too.
        /// </summary>
        public async UniTaskVoid OnQuitCanvas()
        {
            foreach (var t in _character.FindModules<CharacterMovement>())
            {
                t.DoOutMovement();
            }
            
            await UniTask.Delay(QuitAnimationDelayMs);
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            
            HideCanvas();
        }

        /// <summary>
        /// Each node is found by name through Utilities.Select with RootTransformCache. The scroll
        /// list and blacklist button are optional and stay null if absent. The character is
        /// initialized before anything else looks up its modules.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _character.Initialization();
            _txtNickName = Utilities.Select(RootTransformCache, this.transform, TxtNickNameNodeName)
                .GetComponent<Text>();
            _txtAccount = Utilities.Select(RootTransformCache, this.transform, TxtAccountNodeName)
                .GetComponent<Text>();
            _txtLevel = Utilities.Select(RootTransformCache, this.transform, TxtLevelNodeName)
                .GetComponent<Text>();
            _sliderLevel = Utilities.Select(RootTransformCache, this.transform, SliderLevelNodeName)
                .GetComponent<Slider>();
            _imgLevel = Utilities.Select(RootTransformCache, this.transform, ImgLevelNodeName).GetComponent<Image>();
            _txtExp = Utilities.Select(RootTransformCache, this.transform, TxtExpNodeName).GetComponent<Text>();
            _imgUserIcon = Utilities.Select(RootTransformCache, this.transform, ImgUserIconNodeName)
                .GetComponent<Image>();
            _txtInfoDetailsTitle = Utilities.Select(RootTransformCache, this.transform, TxtInfoDetailsTitleNodeName)
                .GetComponent<Text>();
            // Captured here, before UpdateIcon moves the image, so it holds the layout's own Y.
            if (_imgUserIcon != null) _imgUserIconDefaultY = _imgUserIcon.rectTransform.anchoredPosition.y;
            var infoScrollObject = Utilities.Select(RootTransformCache, this.transform, InfoLoopScrollNodeName);
            // Initialize runs once here, and SetListBank is called on the initializer later.
            _infoScrollInitializer = infoScrollObject != null
                ? infoScrollObject.GetComponent<InfoLayoutScrollInitialize>()
                : null;
            if (_infoScrollInitializer != null)
            {
                _infoScrollInitializer.Initialize();
            }

            _btnEditor = Utilities.Select(RootTransformCache, this.transform, BtnEditorNodeName);
            _btnInfoDetail = Utilities.Select(RootTransformCache, this.transform, BtnInfoIconNodeName);
            _btnAddBlack = Utilities.Select(RootTransformCache, this.transform, BtnAddBlackNodeName);
            // The true argument includes inactive children, so the label is found even while the
            // button is hidden.
            if (_btnAddBlack != null) _txtAddBlack = _btnAddBlack.GetComponentInChildren<Text>(true);
        }

        /// <summary>
        /// Each button gets a ClickEventWithSound forwarding to a handler. The close button's sound
        /// is set to Cancel. The blacklist button is wired only if it was found in InitializeUI.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            
            Utilities.Select(RootTransformCache, this.transform, BtnCloseNodeName).AddComponent<ClickEventWithSound>().OnClickCall += () => OnClose();
            Utilities.Select(RootTransformCache, this.transform, BtnCloseNodeName).GetOrAddComponent<ClickEventWithSound>().SoundType=SoundType.Cancel;
            Utilities.Select(RootTransformCache, this.transform, BtnInfoIconNodeName).AddComponent<ClickEventWithSound>().OnClickCall += () => ShowEditorIcon();
            Utilities.Select(RootTransformCache, this.transform, BtnEditorNodeName).AddComponent<ClickEventWithSound>().OnClickCall += () => ShowRename();
            Utilities.Select(RootTransformCache, this.transform, BtnCopyNodeName).AddComponent<ClickEventWithSound>().OnClickCall += () => OnCopy();
            Utilities.Select(RootTransformCache, this.transform, BtnLevelSwitchNodeName).AddComponent<ClickEventWithSound>().OnClickCall += () => OnLevelSwitch();
            Utilities.Select(RootTransformCache, this.transform, BtnLevelNodeName).AddComponent<ClickEventWithSound>().OnClickCall += () => OnLevel();
            if (_btnAddBlack != null) _btnAddBlack.AddComponent<ClickEventWithSound>().OnClickCall += () => OnAddBlack();
        }

        /// <summary>
        /// Subscribes to the same five event types that UnregisterEvent removes.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<UserProfileEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<ScoreRankStatisticsEvent>(this);
            EventMGR.Subscribe<FriendDetailEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<UserProfileEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<ScoreRankStatisticsEvent>(this);
            EventMGR.UnSubscribe<FriendDetailEvent>(this);
        }

        /// <summary>
        /// Level text, experience text and slider are hidden, and the canvas starts hidden until a
        /// GoTo or friend view shows it.
        /// </summary>
        protected override void InitializeData() {
            base.InitializeData();
            _txtLevel.gameObject.SetActive(false);
            _txtExp.gameObject.SetActive(false);
            _sliderLevel.gameObject.SetActive(false);
            HideCanvas();
        }

        /// <summary>
        /// Consumes the ready flag. With the academy feature on, CanvasAcademyInfo opens with null,
        /// i.e. the self view, instead of this panel. Otherwise this panel is opened through a
        /// lobby GoTo and the waiting overlay ends.
        /// </summary>
        private void CheckFinish()
        {
            if (_isResultReady)
            {
                _isResultReady = false;
                if (AcademyInfo.Enabled)
                {
                    CanvasAcademyInfo.OpenFromProfile(null, false);
                }
                else
                {
                    LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.UserProfile);
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                }
            }
        }


        /// <summary>
        /// In self mode, returns to Lobby, clears the level-switch state and runs the lobby quit
        /// sequence. In friend mode, it only animates out and restores the saved position.
        /// </summary>
        private void OnClose()
        {
            if (_isClosing) return;
            _isClosing = true;
            if (_isSelf)
            {
                CacheData.Inst.SetNowPosition(NowPosition.Lobby);
                _isLevelSwitch = false;
                _levelPercent = "";
                _levelValue = "";
                OnQuitCanvas();
            }
            else
            {
                CloseFriendViewAsync().Forget();
            }
        }

        /// <summary>
        /// Mirrors OnQuitCanvas but restores `_friendViewPrevPosition` instead of triggering a
        /// lobby GoTo.
        /// </summary>
        private async UniTaskVoid CloseFriendViewAsync()
        {
            foreach (var t in _character.FindModules<CharacterMovement>())
            {
                t.DoOutMovement();
            }
            await UniTask.Delay(QuitAnimationDelayMs);
            CacheData.Inst.SetNowPosition(_friendViewPrevPosition);
            HideCanvas();
        }

        /// <summary>
        /// Clones the icon editor and triggers OpenEditorIcon from the clone callback.
        /// </summary>
        private void ShowEditorIcon()
        {
            LobbyCreate.Inst.CloneEditorIcon(()=>UserProfileEvent.Trigger(UserProfileEventType.OpenEditorIcon));
        }

        private void ShowRename()
        {
            LobbyCreate.Inst.CloneEditorName(()=>UserProfileEvent.Trigger(UserProfileEventType.OpenEditorNickName));
        }


        /// <summary>
        /// The waiting overlay starts before the level-up panel is cloned, and the AccountUpLv
        /// request is sent from the clone callback.
        /// </summary>
        private void OnLevel()
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            LobbyCreate.Inst.CloneAccountUpLv(() =>
            {
                ClientSend.Inst.AccountUpLv("key");
            });
        }

        /// <summary>
        /// Copies the viewed account, falling back to the self account when `_viewAccount` is null
        /// or empty. The success tip is shown either way.
        /// </summary>
        private void OnCopy()
        {
            TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyCopySuccess));
            GUIUtility.systemCopyBuffer = string.IsNullOrEmpty(_viewAccount)
                ? CacheData.Inst.SelfInfo.Account : _viewAccount;
        }

        /// <summary>
        /// Example: if `_isLevelSwitch` was false it becomes true and `_txtExp` shows
        /// `_levelValue`. A second press shows `_levelPercent` again.
        /// </summary>
        private void OnLevelSwitch()
        {
            _isLevelSwitch = !_isLevelSwitch;
            _txtExp.text = _isLevelSwitch ? _levelValue : _levelPercent;
        }

        /// <summary>
        /// Returns early when FindSkinByID gives 0 or the image is missing. Otherwise the image is
        /// hidden while the full-body sprite loads and shown again in the callback.
        /// </summary>
        private void UpdateIcon(int icon)
        {
            if (CharacterTable.Inst.FindSkinByID(icon) == 0)
            {
                return;
            }

            if (_imgUserIcon == null)
            {
                return;
            }

            _imgUserIcon.gameObject.SetActive(false);
            int requestId = ++_iconRequestId;
            ResourceService.Inst.GetSkinFullBodySprite($"{icon}", (sprite) =>
            {
                if (_imgUserIcon == null || requestId != _iconRequestId)
                {
                    return;
                }
                _imgUserIcon.sprite = sprite;
                // Opaque white so the sprite is drawn without tint.
                _imgUserIcon.color = new Color32(255, 255, 255, 255);
                // Y comes from the skin table when present, e.g. skin 100201 gives -586. Skins
                // absent from the table use `_imgUserIconDefaultY`.
                var y = FullBodyIconYBySkin.TryGetValue(icon, out var off) ? off : _imgUserIconDefaultY;
                var rt = _imgUserIcon.rectTransform;
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, y);
                _imgUserIcon.gameObject.SetActive(true);
            });
        }

        private void UpdateNickName()
        {
            _txtNickName.text = CacheData.Inst.SelfInfo.NickName;
        }

        /// <summary>
        /// `_viewAccount` must be set before ApplyButtonsByMode because the blacklist check reads
        /// it.
        /// </summary>
        private void UpdateProfile()
        {
            _isSelf = true;
            _viewAccount = CacheData.Inst.SelfInfo.Account;
            ApplyButtonsByMode();
            UpdateNickName();
            UpdateIcon(CacheData.Inst.SelfInfo.Icon);
            _txtAccount.text = AccountPrefix + CacheData.Inst.SelfInfo.Account;
            _txtLevel.text = $"{LevelPrefix}{CacheData.Inst.SelfInfo.Level}";
        }

        /// <summary>
        /// Null info is ignored. With the academy feature on, the request is forwarded to
        /// CanvasAcademyInfo: own account passes null info and no blacklist option. Otherwise the
        /// panel switches to friend mode and requests that player's statistics, which return as
        /// FriendScoreRankStatistics.
        /// </summary>
        private void ShowFriendProfile(ResultStatisticsInfo info, bool canBlacklist = true)
        {
            if (info == null)
            {
                return;
            }
            if (AcademyInfo.Enabled)
            {
                bool selfProfile = info.PlayerAccount == CacheData.Inst.SelfInfo.Account;
                CanvasAcademyInfo.OpenFromProfile(selfProfile ? null : info, canBlacklist && !selfProfile);
                return;
            }
            _isSelf = false;
            _canBlacklist = canBlacklist;
            _viewAccount = info.PlayerAccount;
            ApplyButtonsByMode();
            if (_txtNickName != null) _txtNickName.text = info.PlayerNickname;
            if (_txtAccount != null) _txtAccount.text = AccountPrefix + info.PlayerAccount;
            UpdateIcon(info.PlayerIcon);

            ClientSend.Inst.ScoreRankStatistics(info.PlayerAccount, 0, FriendScoreRankSource);

            // The previous position is saved only when not already on UserProfile. Opening a
            // second player from inside the profile keeps the original return point.
            var nowPosition = CacheData.Inst.GetNowPosition();
            if (nowPosition != NowPosition.UserProfile)
            {
                _friendViewPrevPosition = nowPosition;
            }
            ShowCanvas();
        }

        /// <summary>
        /// Editor and info-detail buttons appear only for self. The blacklist button appears only
        /// for another player who may be blacklisted and is not already on the list.
        /// </summary>
        private void ApplyButtonsByMode()
        {
            if (_btnEditor != null) _btnEditor.SetActive(_isSelf);
            if (_btnInfoDetail != null) _btnInfoDetail.SetActive(_isSelf);
            if (_btnAddBlack != null)
            {
                _btnAddBlack.SetActive(!_isSelf && _canBlacklist && !IsViewAccountBlacklisted());
            }
        }

        /// <summary>
        /// Returns false for an empty account or a null BlackList, otherwise whether any entry has
        /// the same account.
        /// </summary>
        private bool IsViewAccountBlacklisted()
        {
            if (string.IsNullOrEmpty(_viewAccount)) return false;
            return CacheData.Inst.BlackList?.Exists(b => b.Account == _viewAccount) ?? false;
        }

        /// <summary>
        /// Sends the blacklist request, restores the saved position and hides at once, without the
        /// out-movement delay.
        /// </summary>
        private void OnAddBlack()
        {
            if (string.IsNullOrEmpty(_viewAccount)) return;
            ClientSend.Inst.BlacklistAdd(_viewAccount);
            CacheData.Inst.SetNowPosition(_friendViewPrevPosition);
            HideCanvas();
        }

        private void SetUserInformation(UserProfileInfo info)
        {
        }

        private void SetResultStatistics(ResultStatisticsInfo info)
        {
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
        }

        /// <summary>
        /// Drops statistics belonging to anyone other than the local player. It also drops them
        /// while the panel is showing another player, so the friend list is not replaced. When the
        /// canvas is hidden, they are applied.
        /// </summary>
        private void SetSelfModeStatistics(ScoreRankStatisticsInfo info)
        {
            if (info == null || info.PlayerAccount != CacheData.Inst.SelfInfo.Account)
            {
                return;
            }
            if (IsShow && !_isSelf)
            {
                return;
            }
            SetModeStatistics(info);
        }

        /// <summary>
        /// Copies Statistics into a new list, or uses an empty one when info or Statistics is null,
        /// so the list is always cleared or replaced.
        /// </summary>
        private void SetModeStatistics(ScoreRankStatisticsInfo info)
        {
            if (_infoScrollInitializer == null)
            {
                return;
            }
            var statistics = info != null && info.Statistics != null
                ? new System.Collections.Generic.List<ScoreRankStatisticsItem>(info.Statistics)
                : new System.Collections.Generic.List<ScoreRankStatisticsItem>();
            _infoScrollInitializer.SetListBank(statistics);
        }
    }
}
