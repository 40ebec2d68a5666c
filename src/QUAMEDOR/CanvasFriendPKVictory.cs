using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;


namespace QUAMEDOR
{
  /// <summary>
  /// 好友或剧情PK胜利Canvas
  /// </summary>
  public class CanvasFriendPKVictory : BaseUIController,
    IEventListener<CanvasFriendPKVictoryEvent>,
    IEventListener<RecordEvent>,
    IEventListener<FightMatchCharacterEvent>,
    IEventListener<LobbyEvent>
  {
    #region 常量

    /// <summary>
    /// The same key is passed to SetDataMain and PlayAnimation, so the data and the animation use
    /// one result type.
    /// </summary>
    private const string ResultTypeVictory = "victory";
    private const string NodeResultFraction = "ResultFraction";
    private const string NodeResultAward = "ResultAward";
    private const string NodeBtnBackLobby = "btn_BackLobby";
    private const string NodeBtnAgain = "btn_Again";
    private const string NodeBtnResultData = "btn_ResultData";

    #endregion

    #region 私有字段

    [SerializeField] 
    private UnityEngine.U2D.SpriteAtlas _rankSprites;
    [SerializeField] 
    private UnityEngine.U2D.SpriteAtlas _scoreSprites;

    private Character _characterVictory;
    private List<ResultAward> _resultAwardList = new List<ResultAward>();

    // UI节点引用
    private GameObject _resultFraction;
    private GameObject _resultAward;
    private GameObject _btnBackLobby;
    private GameObject _btnAgain;
    private GameObject _btnResultData;

    // 状态字段
    private bool _isLeaving;

    #endregion

    #region 事件处理

    public void OnEventTrigger(LobbyEvent events)
    {
      // The canvas closes when the lobby hides its initial UI, when the match-out effect starts,
      // or when the record room closes.
      if (events.Type == LobbyEventType.Lobby_HideInitUI)
      {
        HideCanvas();
      }
    }

    public void OnEventTrigger(FightMatchCharacterEvent events)
    {
      if (events.Type == FightMatchCharacterEventType.OnMatchOutEffect)
      {
        HideCanvas();
      }
    }

    /// <summary>
    /// Reopening clears the leave guard, so each showing allows one leave action.
    /// </summary>
    public override void ShowCanvas()
    {
      base.ShowCanvas();
      _isLeaving = false;
    }

    /// <summary>
    /// This uses the node fields set in InitializeUI, so it must not run before InitializeUI.
    /// </summary>
    public override void HideCanvas()
    {
      base.HideCanvas();
      _resultAward.SetActive(false);
      _btnAgain.SetActive(false);
      _btnBackLobby.SetActive(false);
      _btnResultData.SetActive(false);

      _characterVictory?.FindModule<ResultAwardModule>()?.ResetModule();
      _characterVictory?.FindModule<Utility.FriendPKResultFractionAnimationModule>()?.ResetModule();
    }

    public void OnEventTrigger(CanvasFriendPKVictoryEvent events)
    {
      switch (events.Type)
      {
        case CanvasFriendPKVictoryEventType.ShowCanvas:
          HandleShowCanvas(events.PlayerResult);
          break;
        case CanvasFriendPKVictoryEventType.HideCanvas:
          HideCanvas();
          break;
      }
    }

    public void OnEventTrigger(RecordEvent events)
    {
      if (events.Type == RecordEventType.CloseRecordRoom)
      {
        HideCanvas();
      }
    }

    #endregion

    #region 初始化方法

    protected override void InitializeUI()
    {
      base.InitializeUI();

      // AdditionalModuleList must be set before Initialization so that FindModule can find the
      // modules on the fraction and award nodes.
      _characterVictory = gameObject.GetOrAddComponent<Character>();

      var resultFractionObj = Utilities.Select(RootTransformCache, transform, NodeResultFraction);
      var resultAwardObj = Utilities.Select(RootTransformCache, transform, NodeResultAward);

      _characterVictory.AdditionalModuleList = new List<GameObject> { resultFractionObj, resultAwardObj };
      _characterVictory.Initialization();

      _resultFraction = resultFractionObj;
      _resultAward = resultAwardObj;

      _btnBackLobby = Utilities.Select(RootTransformCache, transform, NodeBtnBackLobby);
      CloseHintFlash.Attach(_btnBackLobby.transform.Find("txt_Black"));

      _btnAgain = Utilities.Select(RootTransformCache, transform, NodeBtnAgain);
      _btnResultData = Utilities.Select(RootTransformCache, transform, NodeBtnResultData);
    }

    protected override void InitializeUIClickEvent()
    {
      base.InitializeUIClickEvent();

      // AddComponent adds a new click component on every call, so this must run only once per
      // canvas.
      Utilities.Select(RootTransformCache, transform, NodeBtnBackLobby)
        .AddComponent<ClickEventWithSound>().OnClickCall = DoBackLobby;

      Utilities.Select(RootTransformCache, transform, NodeBtnAgain)
        .AddComponent<ClickEventWithSound>().OnClickCall = OnClickAgain;

      Utilities.Select(RootTransformCache, transform, NodeBtnResultData)
        .AddComponent<ClickEventWithSound>().OnClickCall = OnClickResultData;
    }

    protected override void RegisterEvent()
    {
      base.RegisterEvent();
      EventMGR.Subscribe<CanvasFriendPKVictoryEvent>(this);
      EventMGR.Subscribe<RecordEvent>(this);
      EventMGR.Subscribe<FightMatchCharacterEvent>(this);
      EventMGR.Subscribe<LobbyEvent>(this);
    }

    protected override void UnregisterEvent()
    {
      base.UnregisterEvent();
      EventMGR.UnSubscribe<CanvasFriendPKVictoryEvent>(this);
      EventMGR.UnSubscribe<RecordEvent>(this);
      EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
      EventMGR.UnSubscribe<LobbyEvent>(this);
    }

    protected override void InitializeData()
    {
      base.InitializeData();
      _btnBackLobby.SetActive(false);
      _btnAgain.SetActive(false);
      _btnResultData.SetActive(false);
      _resultAward.SetActive(false);
      HideCanvas();
    }

    #endregion

    #region 业务逻辑

    /// <summary>
    /// 处理显示画布
    /// </summary>
    private void HandleShowCanvas(Player playerResult)
    {
      ShowCanvas();

      // The localized text replaces the prefab text only when it is non-empty. Otherwise the
      // prefab text stays.
      var textBlack = Utilities.Select(RootTransformCache, transform, "txt_Black")?.GetComponent<UnityEngine.UI.Text>();
      if (textBlack != null)
      {
        var closeText = MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("825");
        if (!string.IsNullOrEmpty(closeText))
          textBlack.text = closeText;
      }

      HandleFriendOrStoryResult(playerResult);
      PlaySpine();
    }

    /// <summary>
    /// 处理好友或剧情PK结果
    /// </summary>
    private void HandleFriendOrStoryResult(Player playerResult)
    {
      // playerResult must not be null. Showing the canvas with the Trigger default of null throws
      // here.
      bool hasPlayerResult = playerResult.Awards != null && playerResult.Awards.Count > 0;
      // The list is copied, so the activity awards added below do not change playerResult.Awards.
      _resultAwardList = hasPlayerResult ? new List<ResultAward>(playerResult.Awards) : new List<ResultAward>();

      if (playerResult.Activitys != null)
      {
        // A non-empty activity list counts as a result even if no activity has awards.
        if (playerResult.Activitys.Count > 0)
        {
          hasPlayerResult = true;
        }

        foreach (var activity in playerResult.Activitys)
        {
          var activityAwards = activity?.Awards;
          if (activityAwards == null)
            continue;

          for (int awardIndex = 0; awardIndex < activityAwards.Count; ++awardIndex)
          {
            var award = activityAwards[awardIndex];
            // Each event award is tagged with its activity ID as text. For example, an ID of 12
            // becomes "12".
            award.TypeKey = string.Format("{0}", activity.ActivityID);
            _resultAwardList.Add(award);
          }
        }
      }

      // SetAward is skipped when there are no base awards and no activities.
      if (hasPlayerResult == true)
      {
        _characterVictory.FindModule<ResultAwardModule>().SetAward(_resultAwardList);
      }

      var skinInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(self: true);
      var localSkeletonDataAsset = skinInfo?.Character_DataAsset;
      // Without the player's own skin data the fraction modules get no skeleton data. PlaySpine
      // still runs after this.
      if (localSkeletonDataAsset == null)
      {
        return;
      }

      var skeletonDataAssets = new List<Spine.Unity.SkeletonDataAsset>
      {
        localSkeletonDataAsset
      };

      foreach (var module in _characterVictory.FindModules<Utility.FriendPKResultFractionAnimationModule>())
      {
        module.SetDataMain(skeletonDataAssets, ResultTypeVictory);
      }
    }

    /// <summary>
    /// 点击再次游戏
    /// </summary>
    private void OnClickAgain()
    {
      // One flag guards both this button and back-to-lobby, so only the first tap of either one
      // leaves.
      if (_isLeaving)
        return;
      _isLeaving = true;

      Singleton<GameData>.Inst.QuitGame();

      if (Singleton<GameData>.Inst.IsFriendPK) //<好友PK
      {
        Singleton<BaseCreate>.Inst.CloneInviteFriendPK(() =>
        {
          BaseService.InviteFriendPKEvent.Trigger(
            BaseService.InviteFriendPKEventType.ShowInvite,
            enemyPlayerID: Singleton<GameData>.Inst.EnemyPlayerData.PlayerID);
        });
      }
      else // 段位PK
      {
        // Each clone callback creates the next screen. The match event fires only after the
        // loading screen exists.
        Singleton<BaseCreate>.Inst.CloneQualifyingRoundMatchCharacter(() =>
        {
          Singleton<BaseCreate>.Inst.CloneFightMatchCharacter(() =>
          {
            Singleton<BaseCreate>.Inst.CloneFightLoading(() =>
            {
              FightMatchCharacterEvent.Trigger(
                FightMatchCharacterEventType.OpenFightMatchCharacter);
            });
          });
        });
      }
    }

    /// <summary>
    /// 点击返回大厅
    /// </summary>
    private void DoBackLobby()
    {
      if (_isLeaving)
        return;
      _isLeaving = true;

      Singleton<GameData>.Inst.QuitGame();

      GameEvent.Trigger(GameEventType.QuitRoom);
    }

    /// <summary>
    /// 点击查看战绩
    /// </summary>
    private void OnClickResultData()
    {
      CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ShowCanvasTest);
    }

    /// <summary>
    /// 播放动画
    /// </summary>
    private void PlaySpine()
    {
      // Back-to-lobby is shown at once. Play-again stays hidden through the whole result sequence.
      _btnBackLobby.SetActive(true);
      SetButtonVisibilityForSpine();
      PlayResultSound();

      // This count includes activity awards, so event-only rewards still count as having awards.
      bool hasAwards = _resultAwardList.Count > 0;
      _characterVictory.FindModule<Utility.FriendPKResultFractionAnimationModule>()
        .PlayAnimation(hasAwards, ResultTypeVictory, OnFractionAnimationComplete).Forget();
    }

    /// <summary>
    /// 设置按钮可见性
    /// </summary>
    private void SetButtonVisibilityForSpine()
    {
      _btnAgain.SetActive(false);
      _btnResultData.SetActive(true);
    }

    /// <summary>
    /// 播放结果音效
    /// </summary>
    private void PlayResultSound()
    {
      SoundEvent.Trigger(SoundEventType.PlayLoopSE, stateType: SoundStateType.Play, id: "result");
    }

    /// <summary>
    /// 分数动画完成回调
    /// </summary>
    private void OnFractionAnimationComplete()
    {
      // The award panel and its animation start only after the score animation finishes. The
      // fraction node is shown in either case.
      if (_resultAwardList.Count > 0)
      {
        _resultAward.SetActive(true);
        _characterVictory.FindModule<ResultAwardModule>().ShowModule();
        _characterVictory.FindModule<ResultAwardAnimationModule>().PlayAnimation();
      }
      else
      {
        _resultAward.SetActive(false);
      }

      _resultFraction.SetActive(true);
    }

    #endregion
  }
}
