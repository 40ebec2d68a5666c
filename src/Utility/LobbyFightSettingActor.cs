/*
 * Drives a lobby panel that lists the running card-game match types, lets the player pick one, and
 * starts a battle or opponent setup after checking the fight character and its skill loadout.
 * SetModeTypeListData rebuilds the item list from server data and reconciles the saved and cached
 * match type, then calls SetGameType, which redraws the score text, icons, skins, red points and
 * selection. A click on an item flows back through RefreshSelectGameType, which stores the type in
 * CacheData and LocalConfig before redrawing. State is shared through the CacheData, LocalConfig
 * and UserEditorHandler singletons. InitializeUI hides the drop-down and caches node references;
 * without it the battle lock check passes and skins are never swapped.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Lobby;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
  public class LobbyFightSettingActor : MonoBehaviour
  {
    [SerializeField]
    private SpriteAtlas _rankSprites;
    [SerializeField]
    private SpriteAtlas _scoreSprites;
    [SerializeField]
    private Image _imgRankIcon;
    [SerializeField]
    private Image _imgScoreIcon;
    [SerializeField]
    private Text _txtSetPoint;
    [SerializeField]
    private Text _txtModeTitle;
    [SerializeField]
    private RectTransform _content;
    [SerializeField]
    private RectTransform _parent;
    [SerializeField]
    private RectTransform _scroll;
    [SerializeField]
    private GameObject _prefab;
    /// <summary>
    /// Skin for the mode panel while match type 1 or 5 is shown; when left unset, ApplyModeSkin
    /// keeps the panel's original sprite.
    /// </summary>
    [SerializeField]
    private Sprite _sprModePanelRank;
    [SerializeField]
    private Sprite _sprSetModeRank;
    public Action ModeCallback;
    /// <summary>
    /// True while a slide tween of _parent runs, so taps during the animation are ignored; cleared
    /// by the tween's onComplete or by OnReset.
    /// </summary>
    private bool _isLock = false;
    private LockSystemActor _lockSystemActor;
    private ButtonScaleEffect _modeTypeScaleEffect;
    private GameObject _imgModeRedPoint;
    private GameObject _imgCardRedPoint;
    /// <summary>
    /// Set only through SetRankPrizeRedPoint; RefreshRankPrizeRedPoint decides which of the two red
    /// points shows it, depending on whether the current type is 5.
    /// </summary>
    private bool _hasRankPrizeRedPoint;
    private Image _imgModePanel;
    private Image _imgSetMode;
    /// <summary>
    /// Captured from the panel image's sprite in CacheModeSkinImages, so ApplyModeSkin(false) can
    /// restore the sprite the scene started with.
    /// </summary>
    private Sprite _sprModePanelPoints;
    private Sprite _sprSetModePoints;
    /// <summary>
    /// The list rests at y = -600 when closed and at y = 0 when open; OnSetMode treats any y below
    /// -550 as closed.
    /// </summary>
    private const float MODE_LIST_HIDDEN_Y = -600f;
    private const float MODE_LIST_THRESHOLD_Y = -550f;
    private const float MODE_ANIM_DURATION = 0.3f;
    /// <summary>
    /// Each row takes 90 + 2 = 92 units, so the scroll height is 92n - 2 for n rows; the cap of 366
    /// equals 4 × 92 - 2.
    /// </summary>
    private const int MAX_VISIBLE_MODE_ITEMS = 4;
    private const float MODE_ITEM_HEIGHT = 90f;
    private const float MODE_ITEM_SPACING = 2f;
    private const float MODE_SCROLL_MAX_HEIGHT = 366f;
    private const float MODE_SCROLL_WIDTH = 247f;
    /// <summary>
    /// A loadout counts as ready only with at least 8 non-zero skill ids.
    /// </summary>
    private const int MIN_SKILL_COUNT = 8;
    private const string LOC_KEY_NO_CHARACTER_SET = "7217";
    private const string LOC_KEY_NO_SKILL_SET = "7218";
    private const string LOC_KEY_SKILL_NOT_ENOUGH = "4";
    private const string LOC_KEY_GO_TO_SETTING = "531";
    private const string LOC_KEY_CONFIRM = "14";
    private const string LOC_KEY_SEASON_ENDED = "7219";
    private const string LOC_KEY_BATTLE_LOCKED = "8374";
    private const string GROUP_RANK_OPEN = "Open";
    private const string LOC_KEY_MODE_TITLE_POINTS = "337";
    private const string LOC_KEY_MODE_TITLE_RANKING = "338";
    private const string NODE_BTN_START_BATTLE = "btn_StartBattle";
    private const string NODE_BTN_SET_MODE = "btn_SetMode";
    private const string NODE_BTN_MODE_TYPE = "btn_ModeType";
    private const string NODE_IMG_SET_MODE_TYPE = "img_SetModeType";
    private const string NODE_IMG_MODE_RED_POINT = "img_Mode_RedPoint";
    private const string NODE_IMG_CARD_RED_POINT = "img_ModeType_RedPoint";
    private const string NODE_IMG_SET_MODE = "img_SetMode";
    /// <summary>
    /// Holds every entry passed to SetModeTypeListData, running or not; infoModeList holds one item
    /// only for each running entry.
    /// </summary>
    private List<CardGameInfo> _cardGameInfoList = new List<CardGameInfo>();
    public List<ModeTypeItem> infoModeList = new List<ModeTypeItem>();
    /// <summary>
    /// Passed with this.transform and a node name to Select to find child nodes such as buttons and
    /// red points.
    /// </summary>
    protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

    /// <summary>
    /// Becomes true when the open slide starts and false when a close slide starts or on OnReset,
    /// not when an animation finishes.
    /// </summary>
    public bool IsOpenModeList { get; private set; }

    public void InitializeUI()
    {
      // Keeps x and snaps the list to the closed position before any toggle runs.
      this._parent.localPosition = new Vector3(this._parent.localPosition.x, MODE_LIST_HIDDEN_Y, 0.0f);
      this.CacheLockSystemActor();
      this.CacheModeTypeScaleEffect();
      this.CacheModeSkinImages();
    }

    /// <summary>
    /// Clears the rows, gives both lists fresh instances and snaps the drop-down closed with any
    /// tween stopped.
    /// </summary>
    public void Reset()
    {
      this.DestroyAllChildren(this._content);
      this._cardGameInfoList = new List<CardGameInfo>();
      this.infoModeList = new List<ModeTypeItem>();
      this.OnReset();
    }

    public void SetModeTypeListData(List<CardGameInfo> data, bool allUpdate = true)
    {
      this.Reset();
      // Stores the caller's list reference itself, so later changes to that list are seen by
      // SetGameType and the icon lookups.
      this._cardGameInfoList = data;
      foreach (CardGameInfo cardGameInfo in this._cardGameInfoList)
      {
        if (cardGameInfo.IsRunning)
        {
          // Each running entry gets a row whose click is routed to RefreshSelectGameType; the
          // second argument of RegisterEvent's callback is ignored there.
          ModeTypeItem component = UnityEngine.Object.Instantiate<GameObject>(this._prefab, (Transform) this._content).GetComponent<ModeTypeItem>();
          component.Initialize();
          component.ConfigureCell(cardGameInfo, 0);
          component.RegisterEvent((Action<CardGameInfo, Transform>) ((infoData, trans) => this.RefreshSelectGameType(infoData, trans)));
          this.infoModeList.Add(component);
        }
      }
      // Example: 3 running entries give a height of 92 × 3 - 2 = 274; 4 or more use the 366 cap
      // and scroll. With none, the height becomes -2.
      if (this.infoModeList.Count < MAX_VISIBLE_MODE_ITEMS)
        this._scroll.sizeDelta = new Vector3(MODE_SCROLL_WIDTH, 92f * this.infoModeList.Count - 2f, 0.0f);
      else
        this._scroll.sizeDelta = new Vector3(MODE_SCROLL_WIDTH, MODE_SCROLL_MAX_HEIGHT, 0.0f);
      // Rebuilds the layout now so the new size applies in this frame rather than at the next
      // layout pass.
      LayoutRebuilder.ForceRebuildLayoutImmediate(this._scroll);
      // A saved type of -1 leaves CacheData's current type as is; any other saved value overrides
      // it.
      if (Singleton<LocalConfig>.Inst.GetAccountData().NowCardGameType != -1)
      {
        Singleton<CacheData>.Inst.SetCardGameType(Singleton<LocalConfig>.Inst.GetAccountData().NowCardGameType);
        // For a saved type 5, the season is synced first; if no table row exists or now is outside
        // [START_TIME, END_TIME), the type falls back to 0 and is saved at once. Example: END_TIME
        // 1000 and now 1000 falls back, because the end is exclusive.
        if (Singleton<CacheData>.Inst.GetCardGameType() == 5)
        {
          long timeStamp = MonoSingleton<GeneralServiceLocator>.Inst.GetService<Public.Tools.ServerTimeStamp>().GetTimeStamp();
          LobbyFightSettingActor.SyncSeasonWithServerTime(timeStamp);
          RankClass rankClass = Singleton<RankTable>.Inst.FindDataBySeason(Singleton<CacheData>.Inst.SeasonID);
          if (rankClass == null || timeStamp < rankClass.START_TIME || timeStamp >= rankClass.END_TIME)
          {
            Singleton<CacheData>.Inst.SetCardGameType(0);
            Singleton<LocalConfig>.Inst.UpdateAccountConfig((Action<LocalAccountInfo>) (account => account.NowCardGameType = Singleton<CacheData>.Inst.GetCardGameType()));
            Singleton<LocalConfig>.Inst.ForceSaveNow();
          }
        }
      }
      // The ?. comparison also catches a type missing from data, not only one whose entry is not
      // running; the first running entry is then chosen. If nothing is running the type stays
      // unchanged, and empty data skips this step.
      if (data.Count > 0 && data.Find((Predicate<CardGameInfo>) (d => d.MatchType == Singleton<CacheData>.Inst.GetCardGameType()))?.IsRunning != true)
      {
        for (int index = 0; index < data.Count; ++index)
        {
          if (data[index].IsRunning)
          {
            Singleton<CacheData>.Inst.SetCardGameType(data[index].MatchType);
            break;
          }
        }
      }
      this.SetGameType(allUpdate);
    }

    public void OnBattle()
    {
      // A locked start button shows only a fade tip; none of the checks below run.
      if (!this.GetBattleUnlockStatus())
      {
        TipEvent.Trigger(TipEventType.Fade, Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_BATTLE_LOCKED));
      }
      else
      {
        int characterId = 0;
        List<int> skillCharacter1List = new List<int>();
        // The character id is read only when a user remark exists; otherwise it stays 0 and the
        // no-character prompt shows.
        if (Singleton<UserEditorHandler>.Inst.GetUserRemark() != null)
        {
          characterId = Singleton<UserEditorHandler>.Inst.FightCharacterID;
          if (Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData().Count > 0)
          {
            RemarkCharacterGetClass remarkData = Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData(characterId);
            if (remarkData != null)
            {
              // The first skill set flagged isUsing wins; if none is flagged the list stays empty
              // and the no-skill prompt shows.
              foreach (RemarkShortCutData skillData in remarkData.SkillDatas)
              {
                if (skillData.isUsing)
                {
                  skillCharacter1List = skillData.SkillList;
                  break;
                }
              }
            }
          }
        }
        if (characterId == 0)
        {
          this.ShowNoSetting(Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_NO_CHARACTER_SET)).Forget();
        }
        else
        {
          if (skillCharacter1List != null)
          {
            if (skillCharacter1List.Count != 0)
            {
              int skillCount = 0;
              // Only non-zero ids count. Example: 10 slots with 3 zeros give 7, below 8, so a tip
              // shows and nothing opens.
              foreach (int id in skillCharacter1List)
              {
                if (id != 0)
                  ++skillCount;
              }
              if (skillCount < MIN_SKILL_COUNT)
              {
                TipEvent.Trigger(TipEventType.Fade, Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_SKILL_NOT_ENOUGH));
                return;
              }
              SoundEvent.Trigger(SoundEventType.Click, SceneType.Lobby, SoundStateType.UI, "BattleButton");
              // Type 5 resyncs the season and refuses to start when its end time is now or past,
              // which includes the end time of 0 that GetSeasonEndTime gives when no data exists.
              if (Singleton<CacheData>.Inst.GetCardGameType() == 5)
              {
                long timeStamp = MonoSingleton<GeneralServiceLocator>.Inst.GetService<Public.Tools.ServerTimeStamp>().GetTimeStamp();
                LobbyFightSettingActor.SyncSeasonWithServerTime(timeStamp);
                if (LobbyFightSettingActor.GetSeasonEndTime() - timeStamp <= 0L)
                {
                  TipEvent.Trigger(TipEventType.Fade, Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_SEASON_ENDED));
                  return;
                }
                // The waiting overlay stays up until the match UI has opened and the callback ends
                // it.
                WaitingEvent.Trigger(WaitingEventType.StartWaiting);
                Singleton<UICreationService>.Inst.OpenQualifyingFightMatch((Action) (() =>
                {
                  WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                  GroupMatchEvent.Trigger(GroupMatchEventType.SetRobot, null, null, null);
                  LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.QualifyingFightMatch);
                }));
              }
              else
                Singleton<BaseCreate>.Inst.CloneQualifyingRoundMatchCharacter((Action) (() => Singleton<BaseCreate>.Inst.CloneFightMatchCharacter((Action) (() => FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OpenFightMatchCharacter)))));
              return;
            }
          }
          // Reached when the in-use skill list is null or empty.
          this.ShowNoSetting(Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_NO_SKILL_SET)).Forget();
        }
      }
    }

    /// <summary>
    /// Type 5 opens the match screen with the extra SetRobot flag and skips the character and skill
    /// checks. Other types run the same checks as OnBattle, without the lock check or click sound,
    /// and open the character match with isSetOpponent.
    /// </summary>
    public void OnSetRobot()
    {
      if (Singleton<CacheData>.Inst.GetCardGameType() == 5)
      {
        WaitingEvent.Trigger(WaitingEventType.StartWaiting);
        Singleton<UICreationService>.Inst.OpenQualifyingFightMatch((Action) (() =>
        {
          WaitingEvent.Trigger(WaitingEventType.EndWaiting);
          GroupMatchEvent.Trigger(GroupMatchEventType.SetRobot, null, null, null, true);
          LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.QualifyingFightMatch);
        }));
      }
      else
      {
        int characterId = 0;
        List<int> skillCharacter1List = new List<int>();
        if (Singleton<UserEditorHandler>.Inst.GetUserRemark() != null)
        {
          characterId = Singleton<UserEditorHandler>.Inst.FightCharacterID;
          if (Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData().Count > 0)
          {
            RemarkCharacterGetClass remarkData = Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData(characterId);
            if (remarkData != null)
            {
              foreach (RemarkShortCutData skillData in remarkData.SkillDatas)
              {
                if (skillData.isUsing)
                {
                  skillCharacter1List = skillData.SkillList;
                  break;
                }
              }
            }
          }
        }
        if (characterId == 0)
        {
          this.ShowNoSetting(Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_NO_CHARACTER_SET)).Forget();
        }
        else
        {
          if (skillCharacter1List != null)
          {
            if (skillCharacter1List.Count != 0)
            {
              int skillCount = 0;
              foreach (int id in skillCharacter1List)
              {
                if (id != 0)
                  ++skillCount;
              }
              if (skillCount < MIN_SKILL_COUNT)
              {
                TipEvent.Trigger(TipEventType.Fade, Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_SKILL_NOT_ENOUGH));
                return;
              }
              FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OpenFightMatchCharacter, isSetOpponent: true);
              return;
            }
          }
          this.ShowNoSetting(Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_NO_SKILL_SET)).Forget();
        }
      }
    }

    /// <summary>
    /// Toggles the drop-down. A close is accepted only at exactly y = 0 and an open only below
    /// -550, so a list stopped between those, say at -300, ignores taps.
    /// </summary>
    public void OnSetMode()
    {
      if (this._isLock)
        return;
      if (this._parent.localPosition.y < MODE_LIST_THRESHOLD_Y)
      {
        this._isLock = true;
        this.IsOpenModeList = true;
        // SetLink ties the tween to the parent object's lifetime, so it is killed if that object
        // is destroyed.
        this._parent.DOLocalMoveY(0.0f, MODE_ANIM_DURATION).SetLink(this._parent.gameObject).onComplete += () => this._isLock = false;
      }
      else
      {
        if (this._parent.localPosition.y != 0.0)
          return;
        this._isLock = true;
        this.IsOpenModeList = false;
        this._parent.DOLocalMoveY(MODE_LIST_HIDDEN_Y, MODE_ANIM_DURATION).SetLink(this._parent.gameObject).onComplete += () => this._isLock = false;
      }
    }

    /// <summary>
    /// Picks the first live row of type 5 or 1; Unity's == null check also skips rows already
    /// destroyed.
    /// </summary>
    public void SelectRankingMode()
    {
      foreach (ModeTypeItem infoMode in this.infoModeList)
      {
        if (!(infoMode == null) && (infoMode.MatchType == 5 || infoMode.MatchType == 1))
        {
          infoMode.SelectByGuide();
          break;
        }
      }
    }

    public RectTransform GetSetModeRect()
    {
      return this.GetNodeRect("btn_SetMode");
    }

    public RectTransform GetModeTypeRect()
    {
      return this.GetNodeRect("btn_ModeType");
    }

    /// <summary>
    /// Returns null when no row of type 5 or 1 exists.
    /// </summary>
    public RectTransform GetRankingModeItemRect()
    {
      foreach (ModeTypeItem infoMode in this.infoModeList)
      {
        if (!(infoMode == null) && (infoMode.MatchType == 5 || infoMode.MatchType == 1))
          return infoMode.transform as RectTransform;
      }
      return null;
    }

    private RectTransform GetNodeRect(string nodeName)
    {
      GameObject gameObject = this.RootTransformCache.Select(this.transform, nodeName);
      // Null when no node with that name is found under this transform.
      return !(gameObject != null) ? null : gameObject.transform as RectTransform;
    }

    /// <summary>
    /// Acts only when the list is fully open at y = 0; otherwise it does nothing.
    /// </summary>
    public void OnCloseModeTypeList()
    {
      if (this._parent.localPosition.y != 0.0)
        return;
      this._isLock = true;
      this.IsOpenModeList = false;
      this._parent.DOLocalMoveY(MODE_LIST_HIDDEN_Y, MODE_ANIM_DURATION).SetLink(this._parent.gameObject).onComplete += () => this._isLock = false;
    }

    public void RefreshSelect()
    {
      foreach (ModeTypeItem infoMode in this.infoModeList)
        infoMode.RefreshSelect();
    }

    public void SetRankPrizeRedPoint(bool isRedPoint)
    {
      this._hasRankPrizeRedPoint = isRedPoint;
      this.RefreshRankPrizeRedPoint();
    }

    public void OnReset()
    {
      this._isLock = false;
      this.IsOpenModeList = false;
      // A killed tween does not run its onComplete, so the lock is cleared here directly.
      this._parent.DOKill();
      this._parent.localPosition = new Vector3(this._parent.localPosition.x, MODE_LIST_HIDDEN_Y, 0.0f);
    }

    /// <summary>
    /// Only type 5 sends the prize-list request for the current season with the "Open" group.
    /// </summary>
    public void ShowCurrentRank()
    {
      if (Singleton<CacheData>.Inst.GetCardGameType() != 5)
        return;
      WaitingEvent.Trigger(WaitingEventType.StartWaiting);
      Singleton<ClientSend>.Inst.GroupRankPrizeList(Singleton<CacheData>.Inst.SeasonID, "Open");
    }

    /// <summary>
    /// Changes state only when the table gives a positive id that differs from the cached one.
    /// Example: cached 3 and table 4 set SeasonID to 4 and send a "Cache" request; a result of 0 or
    /// 3 does nothing.
    /// </summary>
    internal static void SyncSeasonWithServerTime(long nowTime)
    {
      int seasonIdByTime = Singleton<RankTable>.Inst.GetSeasonIDByTime(nowTime);
      if (seasonIdByTime <= 0 || seasonIdByTime == Singleton<CacheData>.Inst.SeasonID)
        return;
      Singleton<CacheData>.Inst.SeasonID = seasonIdByTime;
      Singleton<ClientSend>.Inst.GroupRankPrizeList(seasonIdByTime, "Cache");
    }

    private static long GetSeasonEndTime()
    {
      GroupRankPrizeListInfo rankPrizeListInfo = Singleton<CacheData>.Inst.GroupRankPrizeListInfo;
      // Prefers the prize-list end time when that info belongs to the current season, then the
      // table's END_TIME, then 0.
      return rankPrizeListInfo != null && rankPrizeListInfo.SeasonID == Singleton<CacheData>.Inst.SeasonID ? rankPrizeListInfo.EndTime : Singleton<RankTable>.Inst.FindDataBySeason(Singleton<CacheData>.Inst.SeasonID)?.END_TIME ?? 0L;
    }

    /// <summary>
    /// Searches the whole root hierarchy, inactive objects included, for "txt_ModeTitle"; the first
    /// match wins, and if none is found the search repeats on every call.
    /// </summary>
    private void EnsureModeTitle()
    {
      if (this._txtModeTitle != null)
        return;
      foreach (Transform componentsInChild in this.transform.root.GetComponentsInChildren<Transform>(true))
      {
        if (componentsInChild.name == "txt_ModeTitle")
        {
          this._txtModeTitle = componentsInChild.GetComponent<Text>();
          break;
        }
      }
    }

    public void SetGameType(bool allUpdate = true)
    {
      this.EnsureModeTitle();
      this.RefreshRankPrizeRedPoint();
      // If the current type has no entry, only the red points are refreshed; score, skins,
      // selection and icons keep their old state.
      CardGameInfo cardGameInfo = this._cardGameInfoList.Find((Predicate<CardGameInfo>) (data => data.MatchType == Singleton<CacheData>.Inst.GetCardGameType()));
      if (cardGameInfo == null)
        return;
      int gameScore = cardGameInfo.GameScore;
      List<CharacterDataInfo> characters;
      switch (Singleton<CacheData>.Inst.GetCardGameType())
      {
        case 0:
          // For type 0 the fight character's own score replaces the entry's GameScore; if that
          // character is missing, the entry score is shown and NowCardGameScore is left unchanged.
          characters = Singleton<CacheData>.Inst.CharacterListInfo?.Characters;
          if (characters != null)
          {
            foreach (CharacterDataInfo characterDataInfo in characters)
            {
              if (characterDataInfo.CharacterID == Singleton<UserEditorHandler>.Inst.FightCharacterID)
              {
                gameScore = characterDataInfo.Score;
                Singleton<CacheData>.Inst.NowCardGameScore = characterDataInfo.Score;
                break;
              }
            }
            break;
          }
          break;
        case 1:
        case 5:
          // Types other than 0, 1 and 5 leave NowCardGameScore unchanged and get no skin or icon
          // change below.
          Singleton<CacheData>.Inst.NowCardGameScore = gameScore;
          break;
      }
      this._txtSetPoint.text = ScoreFormatter.Format(gameScore);
      switch (Singleton<CacheData>.Inst.GetCardGameType())
      {
        case 0:
          this.ApplyModeSkin(false);
          this._imgScoreIcon.gameObject.SetActive(true);
          this._imgRankIcon.gameObject.SetActive(false);
          if (this._txtModeTitle != null)
            this._txtModeTitle.text = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_MODE_TITLE_POINTS);
          ScoreClass scoreClass = Singleton<ScoreTable>.Inst.FindDataByScore(gameScore);
          if (scoreClass != null)
            this._imgScoreIcon.sprite = this._scoreSprites.GetSprite(scoreClass.SCORE_ICON ?? "");
          // With allUpdate false the background and sound are not changed; the sound is also
          // skipped when the previous type was 4 or 41.
          if (allUpdate)
          {
            BackgroundEvent.Trigger(BackgroundEventType.ChangeBackground);
            int prevCardGameType = Singleton<CacheData>.Inst.PrevCardGameType;
            if (prevCardGameType != 4 && prevCardGameType != 41)
              SoundEvent.Trigger(SoundEventType.UIChangeB, SceneType.Lobby, SoundStateType.Lobby);
          }
          break;
        case 1:
        case 5:
          // The rank visuals update only once prize-list info exists, and the rank is looked up by
          // that info's season, not CacheData.SeasonID.
          if (Singleton<CacheData>.Inst.GroupRankPrizeListInfo != null)
          {
            int seasonId = Singleton<CacheData>.Inst.GroupRankPrizeListInfo.SeasonID;
            this.ApplyModeSkin(true);
            this._imgScoreIcon.gameObject.SetActive(false);
            this._imgRankIcon.gameObject.SetActive(true);
            if (this._txtModeTitle != null)
              this._txtModeTitle.text = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_MODE_TITLE_RANKING);
            RankClass rankClass = Singleton<RankTable>.Inst.FindDataByScore(seasonId, gameScore);
            if (rankClass != null)
              this._imgRankIcon.sprite = this._rankSprites.GetSprite(rankClass.RANK_ICON ?? "");
            if (allUpdate)
            {
              BackgroundEvent.Trigger(BackgroundEventType.ChangeBackground, backgroundID: 1);
              int prevCardGameType = Singleton<CacheData>.Inst.PrevCardGameType;
              if (prevCardGameType != 4 && prevCardGameType != 41)
                SoundEvent.Trigger(SoundEventType.UIChangeB, SceneType.Lobby_Ranking, SoundStateType.Lobby);
            }
          }
          break;
      }
      this.RefreshModeTypeScaleEffect();
      this.RefreshSelect();
      this.RefreshModeItemIcons();
    }

    private void RefreshRankPrizeRedPoint()
    {
      // The flag shows on the mode button and rows when the current type is not 5, and on the card
      // red point when it is, so at most one place shows it.
      bool isRankedMode = Singleton<CacheData>.Inst.GetCardGameType() == 5;
      // Nodes are looked up lazily and looked up again while still missing.
      if (this._imgModeRedPoint == null)
        this._imgModeRedPoint = this.RootTransformCache.Select(this.transform, "img_Mode_RedPoint");
      if (this._imgModeRedPoint != null)
        this._imgModeRedPoint.SetActive(this._hasRankPrizeRedPoint && !isRankedMode);
      if (this._imgCardRedPoint == null)
        this._imgCardRedPoint = this.RootTransformCache.Select(this.transform, "img_ModeType_RedPoint");
      if (this._imgCardRedPoint != null)
        this._imgCardRedPoint.SetActive(this._hasRankPrizeRedPoint & isRankedMode);
      foreach (ModeTypeItem infoMode in this.infoModeList)
        infoMode.SetRankPrizeRedPoint(this._hasRankPrizeRedPoint && !isRankedMode);
    }

    private void CacheLockSystemActor()
    {
      GameObject gameObject = this.RootTransformCache.Select(this.transform, "btn_StartBattle");
      // When the button or component is missing, _lockSystemActor stays null and
      // GetBattleUnlockStatus reports unlocked.
      if (!(gameObject != null))
        return;
      gameObject.TryGetComponent<LockSystemActor>(out this._lockSystemActor);
    }

    private void CacheModeTypeScaleEffect()
    {
      GameObject gameObject = this.RootTransformCache.Select(this.transform, "btn_ModeType");
      if (gameObject == null)
        return;
      // The effect is added at runtime if absent, so the mode button always has one to toggle.
      if (!gameObject.TryGetComponent<ButtonScaleEffect>(out this._modeTypeScaleEffect))
        this._modeTypeScaleEffect = gameObject.AddComponent<ButtonScaleEffect>();
      GameObject selectImage = this.RootTransformCache.Select(this.transform, "img_SetModeType");
      ButtonScaleEffect component;
      // Turns off any scale effect on the panel image, leaving the button's effect as the one
      // RefreshModeTypeScaleEffect switches.
      if (selectImage != null && selectImage.TryGetComponent<ButtonScaleEffect>(out component))
        component.enabled = false;
      this.RefreshModeTypeScaleEffect();
    }

    private void CacheModeSkinImages()
    {
      // The sprites present at startup become the points skins that ApplyModeSkin falls back to.
      GameObject modePanelObject = this.RootTransformCache.Select(this.transform, "img_SetModeType");
      if (modePanelObject != null && modePanelObject.TryGetComponent<Image>(out this._imgModePanel))
        this._sprModePanelPoints = this._imgModePanel.sprite;
      GameObject setModeObject = this.RootTransformCache.Select(this.transform, "img_SetMode");
      if (!(setModeObject != null) || !setModeObject.TryGetComponent<Image>(out this._imgSetMode))
        return;
      this._sprSetModePoints = this._imgSetMode.sprite;
    }

    private void ApplyModeSkin(bool isRanked)
    {
      // Each image is swapped only if found, and rank sprites are used only when assigned.
      if (this._imgModePanel != null)
        this._imgModePanel.sprite = isRanked && this._sprModePanelRank != null ? this._sprModePanelRank : this._sprModePanelPoints;
      if (!(this._imgSetMode != null))
        return;
      this._imgSetMode.sprite = isRanked && this._sprSetModeRank != null ? this._sprSetModeRank : this._sprSetModePoints;
    }

    private void RefreshModeItemIcons()
    {
      foreach (ModeTypeItem item in this.infoModeList)
      {
        // A row without a matching entry gets a null icon.
        CardGameInfo cardGameInfo = this._cardGameInfoList.Find((Predicate<CardGameInfo>) (data => data.MatchType == item.MatchType));
        item.SetIcon(cardGameInfo != null ? this.GetModeIcon(cardGameInfo) : (Sprite) null);
      }
    }

    private Sprite GetModeIcon(CardGameInfo info)
    {
      // Type 0 ranks by the fight character's score, falling back to the entry's; types 1 and 5
      // need prize-list info for the season; every other type gets no icon.
      switch (info.MatchType)
      {
        case 0:
          ScoreClass scoreClass = Singleton<ScoreTable>.Inst.FindDataByScore(this.GetFightCharacterScore(info.GameScore));
          if (scoreClass == null)
            return (Sprite) null;
          return this._scoreSprites.GetSprite(scoreClass.SCORE_ICON ?? "");
        case 1:
        case 5:
          if (Singleton<CacheData>.Inst.GroupRankPrizeListInfo == null)
            return (Sprite) null;
          RankClass rankClass = Singleton<RankTable>.Inst.FindDataByScore(Singleton<CacheData>.Inst.GroupRankPrizeListInfo.SeasonID, info.GameScore);
          if (rankClass == null)
            return (Sprite) null;
          return this._rankSprites.GetSprite(rankClass.RANK_ICON ?? "");
        default:
          return (Sprite) null;
      }
    }

    private int GetFightCharacterScore(int fallback)
    {
      // Returns the fight character's score, or fallback when the list is absent or the character
      // is not in it.
      List<CharacterDataInfo> characters = Singleton<CacheData>.Inst.CharacterListInfo?.Characters;
      if (characters == null)
        return fallback;
      foreach (CharacterDataInfo characterDataInfo in characters)
      {
        if (characterDataInfo.CharacterID == Singleton<UserEditorHandler>.Inst.FightCharacterID)
          return characterDataInfo.Score;
      }
      return fallback;
    }

    private void RefreshModeTypeScaleEffect()
    {
      if (this._modeTypeScaleEffect == null)
        return;
      // Scale feedback on the mode button is enabled only while type 5 is current.
      this._modeTypeScaleEffect.isInteractable = Singleton<CacheData>.Inst.GetCardGameType() == 5;
    }

    private bool GetBattleUnlockStatus()
    {
      // With no lock component found, battle is treated as unlocked.
      return this._lockSystemActor == null || this._lockSystemActor.GetUnlockStatus();
    }

    private void DestroyAllChildren(Transform parent)
    {
      // Walks from the last child down; Destroy takes effect at the end of the frame, so the
      // children still exist until then.
      for (int index = parent.childCount - 1; index >= 0; --index)
        UnityEngine.Object.Destroy(parent.GetChild(index).gameObject);
    }

    private void RefreshSelectGameType(CardGameInfo data, Transform trans)
    {
      // Saves the choice via UpdateAccountConfig; unlike the season fallback in
      // SetModeTypeListData, ForceSaveNow is not called here.
      Singleton<CacheData>.Inst.SetCardGameType(data.MatchType);
      Singleton<LocalConfig>.Inst.UpdateAccountConfig((Action<LocalAccountInfo>) (account => account.NowCardGameType = Singleton<CacheData>.Inst.GetCardGameType()));
      this.SetGameType();
    }

    private async UniTaskVoid ShowNoSetting(string content)
    {
      string cancelText = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_GO_TO_SETTING);
      string confirmText = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_CONFIRM);
      // The left button leads to the settings screen and returns Cancel; only that result opens
      // the character screen, and a confirm just closes the box.
      if (await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowSubmitWindowResult("", content, cancelText, confirmText) == MessageBox.BoxResult.Cancel)
        this.OnClickFightingSet();
    }

    private void OnClickFightingSet()
    {
      // Already on the character screen, nothing is reopened.
      if (Singleton<CacheData>.Inst.NowLobbyTarget == LobbyTarget.Character)
        return;
      WaitingEvent.Trigger(WaitingEventType.StartWaiting);
      Singleton<UICreationService>.Inst.OpenCharacter((Action) (() =>
      {
        WaitingEvent.Trigger(WaitingEventType.EndWaiting);
        // The character and skin lists are pushed before navigating, so the screen shows the
        // cached data when it opens.
        LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetCharacterList, characterList: Singleton<CacheData>.Inst.CharacterListInfo);
        LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetSkinListInfo, skinListInfo: Singleton<CacheData>.Inst.SkinListInfo);
        LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Character);
      }));
    }
  }
}
