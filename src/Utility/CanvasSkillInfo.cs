/*
 * Drives a lobby skill detail panel. It listens for character, lobby and back events and fills a
 * shared view from the character's cached skill level and the skill table. Upgrade input goes to a
 * presenter that works with a level-up animator on the same view. InitializeUIClickEvent relies on
 * InitializeUI having run, because the buttons it binds route to the presenter created there.
 * Showing is deferred through a request counter that every close or hide increments, so a delayed
 * show that resolves afterwards is dropped. A character level-up hides a visible panel, and the
 * finish event shows it again.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility.Event;
using UnityEngine.U2D;
using Spine.Unity;
using Utility;

namespace Utility
{
public class CanvasSkillInfo : BaseUIController, Utility.Event.IEventListener<LobbyCharacterEvent>,
    Utility.Event.IEventListener<LobbyEvent>, Utility.Event.IEventListener<BackEvent>
{
    [SerializeField] private List<Sprite> _rankTypeSprite = new();
    [SerializeField] private Sprite _upgradeUpSprite;
    [SerializeField] private Sprite _upgradeNoSprite;
    [SerializeField] private MaxInfoActor _maxInfoActor;
    [SerializeField] private SpriteAtlas _spriteAtlasBuff;
    [SerializeField] private SkeletonGraphic _selectLvUpSpine;
    [SerializeField] private SkeletonGraphic _selectExpMaxSpine;
    [SerializeField] private Sprite _spriteAtk;
    [SerializeField] private Sprite _spriteDef;
    [SerializeField] private Sprite _spriteBarrier;
    [SerializeField] private Sprite _spriteHeal;

    private SkillInfoView _view;
    private SkillInfoUpgradePresenter _upgradePresenter;
    private SkillInfoLevelUpAnimator _animator;

    private SkillEditorType _editorType;
    private int _characterID;
    private int _skillID;
    /// <summary>
    /// True only while the panel is hidden because a character level-up started, so the matching
    /// finish event knows to re-show it; every close path clears it.
    /// </summary>
    private bool _hiddenForLevelUp;
    /// <summary>
    /// Each show request increments this and captures the result, and each close or hide increments
    /// it too; a delayed show proceeds only if the value is still the one it captured.
    /// </summary>
    private int _showRequestId;

    /// <summary>
    /// Frames a skill info request waits before the canvas becomes visible; the re-show after a
    /// level-up waits zero frames.
    /// </summary>
    private const int SHOW_CANVAS_DELAY_FRAMES = 3;

    public void OnEventTrigger(BackEvent events)
    {
        if (events.Type == BackEventType.CloseCharacterSkillInfo)
            OnClose();
    }

    public void OnEventTrigger(LobbyEvent events)
    {
        switch (events.Type)
        {
            case LobbyEventType.CloseHomeBuildingCharacter:
            case LobbyEventType.CloseLobbyAllScene:
                _hiddenForLevelUp = false;
                // Incrementing invalidates any show still waiting in DoShowCanvasWait, so a closed
                // scene does not get the panel back.
                _showRequestId++;
                HideCanvas();
                break;
        }
    }

    public void OnEventTrigger(LobbyCharacterEvent events)
    {
        switch (events.Type)
        {
            case LobbyCharacterEventType.SetSkillListInfo:
                _editorType = events.SkillEditorType;
                // The upgrade and max buttons are active only when an editor type other than None
                // is set.
                bool isEditorActionMode = _editorType != SkillEditorType.None;
                _view.GoBtnMax.SetActive(isEditorActionMode);
                _view.BtnUpgrade.gameObject.SetActive(isEditorActionMode);
                // Only the default editor with visible action buttons records this panel as the
                // current position; OnClose steps it back to CharacterInfo.
                if (_editorType == SkillEditorType.DefaultEditor && !events.HideActionButtons)
                    CacheData.Inst.SetNowPosition(NowPosition.CharacterSkillInfo);
                SetSkillInfo(events.CharacterID, events.SkillID, events.IsUsingIndex);
                // Hiding works through CanvasGroup alpha, so the active state set above for the
                // upgrade button is kept.
                SetActionButtonsHidden(events.HideActionButtons);
                _view.BackgroundCloseActor.OpenBackgroundClose();
                DoShowCanvasWait(SHOW_CANVAS_DELAY_FRAMES);
                break;

            case LobbyCharacterEventType.PlayCharacterLevelUpStart:
                // Only a visible panel is hidden and flagged, so the finish event never brings up
                // a panel that was already closed.
                if (IsShow)
                {
                    _view.CharacterExpTip.Reset();
                    _view.MultipleLevelUpView.Reset();
                    _hiddenForLevelUp = true;
                    HideCanvas();
                }
                break;

            case LobbyCharacterEventType.PlayCharacterLevelUpFinish:
                if (_hiddenForLevelUp)
                {
                    _hiddenForLevelUp = false;
                    // The zero-frame re-show still takes a new request id, so a close before it
                    // resolves wins.
                    DoShowCanvasWait();
                }
                break;

            case LobbyCharacterEventType.SkillLevelUp:
                // Ignored while hidden, including while hidden for a level-up.
                if (IsShow) _upgradePresenter.HandleSkillLevelUp(events.SkillUpLvInfo, _view.CharacterExpTip, _view.MultipleLevelUpView);
                break;

            case LobbyCharacterEventType.SkillInfoBuffTipMessage:
                if (IsShow) _view.BuffTipView.SetData(events.Sprite, events.LanguageKey);
                break;
            case LobbyCharacterEventType.UpdateCharacterList:

                break;
        }
    }

    protected override void InitializeUI()
    {
        base.InitializeUI();

        _view = new SkillInfoView
        {
            RankTypeSprites = _rankTypeSprite,
            UpgradeUpSprite = _upgradeUpSprite,
            UpgradeNoSprite = _upgradeNoSprite,
            SelectLvUpSpine = _selectLvUpSpine,
            SelectExpMaxSpine = _selectExpMaxSpine,
            SpriteAtk = _spriteAtk,
            SpriteDef = _spriteDef,
            SpriteBarrier = _spriteBarrier,
            SpriteHeal = _spriteHeal
        };
        // Bind has to run before the animator and presenter are built, since both take the bound
        // view.
        _view.Bind(transform, RootTransformCache, _maxInfoActor);

        _animator = new SkillInfoLevelUpAnimator(_view);
        _upgradePresenter = new SkillInfoUpgradePresenter(_view, _animator);

        // Press and release on the max-info area are forwarded to the presenter.
        _view.MaxInfoActor.DownCallback += _upgradePresenter.DownCallback;
        _view.MaxInfoActor.UpCallback += _upgradePresenter.UpCallback;
        _view.MultipleLevelUpView.OnBlockUpLevelVisible += () => _view.GoBlockUpLevel.SetActive(true);
        // The background close and the use button both end in OnClose.
        _view.BackgroundCloseActor.CloseCallback = OnClose;
    }

    protected override void InitializeUIClickEvent()
    {
        base.InitializeUIClickEvent();

        // Handlers in order: upgrade one level, upgrade to max, use, clear the skill type data,
        // and multiple level-up.
        _view.BindButtons(
            _upgradePresenter.UpgradeSkill,
            _upgradePresenter.UpgradeSkillToMax,
            UseSkill,
            () => _view.SkillTypeView.SetData(null),
            _upgradePresenter.OnMultipleLevelUp);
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
        // The panel starts closed, with view state reset and the canvas hidden.
        OnClose();
    }

    private void SetActionButtonsHidden(bool hidden)
    {
        SetGraphicHidden(_view.BtnUpgrade != null ? _view.BtnUpgrade.gameObject : null, hidden);
        SetGraphicHidden(_view.GoBtnUse, hidden);
    }

    /// <summary>
    /// Hides through a CanvasGroup and adds one when the object has none. Zero alpha and no raycast
    /// blocking keep the object active and in layout, but it cannot be seen or clicked.
    /// </summary>
    private void SetGraphicHidden(GameObject go, bool hidden)
    {
        if (go == null)
            return;

        var group = go.GetComponent<CanvasGroup>();
        if (group == null)
            group = go.AddComponent<CanvasGroup>();

        group.alpha = hidden ? 0f : 1f;
        group.interactable = !hidden;
        group.blocksRaycasts = !hidden;
    }

    /// <summary>
    /// Chooses which level entry of the skill to show. With an editor type set, the owned level
    /// comes from the cached skill list; otherwise it stays 0. Level 0 shows the last entry of the
    /// table list. Any other level shows the entry with a matching SKILL_LEVEL, or the first entry
    /// when none matches. Example: entries for levels 1 to 5 with owned level 3 shows the level 3
    /// entry.
    /// </summary>
    private void SetSkillInfo(int characterID, int skillID, int isUsingIndex)
    {
        _characterID = characterID;
        _skillID = skillID;
        SkillClass skill = null;

        int currentLevel = 0;
        if (_editorType != SkillEditorType.None)
        {
            SkillsObj skillsObj = CacheData.Inst.GetSkillObj(characterID);
            if (skillsObj?.Datas != null)
            {
                foreach (SkillsInfo skills in skillsObj.Datas)
                {
                    if (skills.ID == skillID)
                    {
                        currentLevel = skills.Level;
                        break;
                    }
                }
            }
        }

        var skillDataList = SkillTable.Inst.FindDataByIDs(skillID);
        // An unknown skill returns before the view or presenter is touched, leaving the previous
        // display, though the ids above are already stored.
        if (skillDataList == null || skillDataList.Count == 0)
            return;

        if (currentLevel != 0)
            skill = skillDataList.Find(s => s.SKILL_LEVEL == currentLevel) ?? skillDataList[0];
        else
            skill = skillDataList[skillDataList.Count - 1];

        CharacterItem charItem = ResourceService.Inst.GetCharacterItem(characterID);

        _view.ApplySkillTypeStyle(skill, charItem);
        _view.ApplyRarityStyle(skill.RARITY, skillID);
        _view.LoadSkillIcon(characterID, skillID);
        _view.LoadTagSprite(skill.MARK);
        _view.ApplyBuffTip(skill.BUFF_TIP);

        _upgradePresenter.Setup(characterID, skillID, _editorType, currentLevel, isUsingIndex);
    }

    private void OnClose()
    {
        // The null-conditional calls let this run even when the animator or view has not been
        // created.
        _animator?.Cancel();
        _view?.ResetOnClose();
        _hiddenForLevelUp = false;
        // Invalidates any pending delayed show.
        _showRequestId++;
        // The position is stepped back only if this panel was the one that set it.
        if (CacheData.Inst.GetNowPosition() == NowPosition.CharacterSkillInfo)
            CacheData.Inst.SetNowPosition(NowPosition.CharacterInfo);
        HideCanvas();
    }

    /// <summary>
    /// Using a skill only closes the panel.
    /// </summary>
    private void UseSkill()
    {
        OnClose();
    }

    private async UniTaskVoid DoShowCanvasWait(int frame = 0)
    {
        // Pre-incrementing both claims a new id and invalidates any earlier show still waiting.
        int requestId = ++_showRequestId;
        await UniTask.DelayFrame(frame);
        // After the await, `this == null` is Unity's check for a destroyed object. A changed id
        // means a close, hide or newer show happened during the wait.
        if (this == null || requestId != _showRequestId)
            return;
        ShowCanvas();
    }
}
}
