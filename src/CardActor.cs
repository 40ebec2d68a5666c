/*
 * Drives one card's on-board UI. It swaps the default and selected card faces and maps a countdown
 * from the CharacterCountDown module on MoveTarget onto a fill image. For attribute types 2 and 3
 * it shows a Spine debuff overlay and a server-time obstacle fill that refreshes at most every 0.1
 * s. Initialize runs from Awake and must come first, because it caches child nodes and hooks the
 * countdown events. SetCardAttributes stores CardInfoData, which the obstacle timer, the use hints
 * and DoScale read later. Movement and scaling go through modules on MoveTarget, each holding a
 * cancellation source that StopMovement and StopScale renew.
 */
using System;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Public.Tools;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

public class CardActor : CharacterModule
{
    //卡牌計時
    long _cardTimeup = 1;
    public int index = -1;

    // 取消
    CancellationTokenSource _ctsMove = new CancellationTokenSource();
    CancellationTokenSource _ctsScale = new CancellationTokenSource();
    public DefualCardActor defualCardActor;
    public SelectCardActor selectCardActor;
    public SkeletonGraphic spine_debuff;

    // 指定action目標
    public Character MoveTarget;

    public CardInfo CardInfoData;
    public JitteringActor jitteringActor;
    public GameObject isSelect;

    public SpriteAtlas NormalCard;
    public bool isSelf = false; //判斷是否為我自己
    Image _imgTimer;
    GameObject _isBan;
    GameObject _imgCanUseSkill;
    GameObject _imgCanUseSymbol;
    /// <summary>
    /// While true, Update polls RefreshObstacleTimer; HideObstacleTimer clears it.
    /// </summary>
    bool _isObstacleTimerRunning;
    /// <summary>
    /// Unscaled time of the last obstacle refresh, used to throttle refreshes to
    /// ObstacleTimerRefreshInterval.
    /// </summary>
    float _lastObstacleTimerRefreshAt;
    /// <summary>
    /// Resolved lazily on the first obstacle refresh and cached afterwards.
    /// </summary>
    ServerTimeStamp _serverTime;
    const float ObstacleTimerRefreshInterval = 0.1f;
    /// <summary>
    /// Static, so one generated sprite is shared by every CardActor.
    /// </summary>
    static Sprite _obstacleTimerSprite;
    private void Awake() => Initialize();

    void Update()
    {
        // Polling happens only while an obstacle timer is visible, so idle cards do no work here.
        if (_isObstacleTimerRunning)
            RefreshObstacleTimer();
    }


    public void ShowCard()
    {
        // Only alpha changes; the object stays active and keeps running Update and countdown
        // callbacks.
        _canvasGroup.alpha = 1f;
    }

    public void HideCard()
    {
        _canvasGroup.alpha = 0f;
    }

    // 初始化
    public Action TimeUpAction;
    /// <summary>
    /// Starts at -1 so the first fill written always differs from it by more than the epsilon in
    /// RefishTxtTimer.
    /// </summary>
    float _lastFillWritten = -1f;
    /// <summary>
    /// Countdown length in whole seconds, set by StartCountDown; the divisor for the timer fill.
    /// </summary>
    public float _intTimer = 3f;

    /// <summary>
    /// Buff ID whose overlay is currently shown; 0 means none.
    /// </summary>
    int _shownDebuffBuffID = 0;

    [SerializeField]
    private CanvasGroup _canvasGroup;
    Image _imgObstacleTimer;
    public void Initialize()
    {
        _isBan = Utilities.Select(NodeCache, transform, "img_ban");
        _imgCanUseSkill = Utilities.Select(NodeCache, transform, "img_CanUseSkill");
        _imgCanUseSymbol = Utilities.Select(NodeCache, transform, "img_CanUseSymbol");
        // Runs after the two hint lookups because it null-checks those fields.
        ClearCanUseHint();
        // Requires a "timer" child with an Image, since GetComponent is called on the lookup
        // result directly.
        _imgTimer = Utilities.Select(NodeCache, transform, "timer").GetComponent<Image>();
        // The obstacle timer node is optional; without it every obstacle timer method returns
        // early.
        GameObject obstacleTimerObj = Utilities.Select(NodeCache, transform, "img_ObstacleTimer");
        if (obstacleTimerObj != null)
        {
            _imgObstacleTimer = obstacleTimerObj.GetComponent<Image>();
            // The image sprite is replaced with the shared white sprite, so only its fill amount
            // and colour show.
            _imgObstacleTimer.sprite = GetObstacleTimerSprite();
        }
        HideObstacleTimer();
        MoveTarget.FindModule<CharacterMovement>().Initialization();
        MoveTarget.FindModule<CharacterScale>().Initialization();

        // Each call to Initialize adds another pair of listeners to the countdown events.
        MoveTarget.FindModule<CharacterCountDown>().CountdownRefreshEvent.AddListener(OnCountdownRefresh);
        MoveTarget.FindModule<CharacterCountDown>().CountdownCompleteEvent.AddListener(OnIsEndTimeCountdownComplete);

        spine_debuff.Initialize(false);
        ShowCard();
    }

    private void OnCountdownRefresh(float time = 0)
    {
        // Turns the countdown value into a 0..1 fill: with _intTimer 5 and time 2 the fill is 0.4.
        // Non-positive fills are skipped, so the image keeps its last value at zero.
        float fill = _cardTimeup * time / _intTimer;
        if (fill > 0)
        {
            RefishTxtTimer(fill);
        }
    }

    private void OnIsEndTimeCountdownComplete()
    {
        // Stopping first also hides the debuff overlay and obstacle timer before TimeUpAction
        // runs.
        StopCountDown();
        TimeUpAction?.Invoke();
    }

    private void RefishTxtTimer(float timer)
    {
        const float fillEpsilon = 1f / 256f;
        // Writes are skipped when the change is under 1/256: going from 0.500 to 0.502 is ignored,
        // going to 0.510 is written.
        if (Mathf.Abs(timer - _lastFillWritten) < fillEpsilon) return;
        _imgTimer.fillAmount = timer;
        _lastFillWritten = timer;
    }

    void OnMovementStart(Character character)
    {
    }
    void OnMovementPlay(Character character)
    {
    }
    void OnMovementComplete(Character character)
    {
    }
    void OnMovementPause(Character character)
    {
    }

    //設置Card底板及是否我的
    public void SetDefalCardActive(bool active)
    {
        // Toggles only the default face; the selected face is left as it is.
        if (active)
        {
            defualCardActor.Show();
        }
        else
        {
            defualCardActor.Hide();
        }
    }

    //開始倒數
    public void StartCountDown(int time)
    {
        // Milliseconds become whole seconds by integer division before the float assignment: 2500
        // gives 2 and 999 gives 0.
        _intTimer = time / 1000;
        MoveTarget.FindModule<CharacterCountDown>().CountdownFrom = (int)(_intTimer);
        // Reset runs before start, so each call restarts from the new CountdownFrom.
        MoveTarget.FindModule<CharacterCountDown>()?.ResetCountdown();
        MoveTarget.FindModule<CharacterCountDown>()?.StartCountdown();
    }

    //關掉倒數
    public void StopCountDown()
    {
        spine_debuff.gameObject.SetActive(false);
        // Clearing the shown ID means the next SetCardAttributes rebuilds the overlay instead of
        // treating it as already showing.
        _shownDebuffBuffID = 0;
        HideObstacleTimer();
        MoveTarget.FindModule<CharacterCountDown>()?.StopCountdown();
        MoveTarget.FindModule<CharacterCountDown>()?.ResetCountdown();
    }

    public void SetCardAttributes(CardInfo cardInfo, bool isAnimation = false, bool isDrop = false)
    {
        defualCardActor.SetInformation(isSelf,
                                       cardInfo.AttributesType,
                                       cardInfo.SkillID,
                                       cardInfo.ActivityIDs);

        // Both faces get the same data, so later face swaps in setIsSelect need no extra update.
        selectCardActor.SetInformation(isSelf,
                                       cardInfo.AttributesType,
                                       cardInfo.SkillID,
                                       cardInfo.ActivityIDs);
        defualCardActor.Show();
        selectCardActor.Hide();

        CardInfoData = cardInfo;
        // CardInfoData must be assigned before this call, because RefreshObstacleTimer reads
        // CardInfoData rather than the argument.
        StartObstacleTimer(cardInfo);
        // Only attribute types 2 and 3 carry a debuff overlay; every other type goes to Reset.
        switch (cardInfo.AttributesType)
        {
            case 2:
            case 3:
                // With isAnimation, a new card plays the start clip and then the loop; a drop goes
                // straight to the loop.
                if (isAnimation && cardInfo.ReleaseBuffID != 0)
                {
                    if (GameData.Inst.BuffInfo.ContainsKey(cardInfo.ReleaseBuffID))
                    {
                        // This break leaves the whole switch, so reapplying the buff that is
                        // already shown does not restart its animation or run the drop block.
                        if (IsShowingDebuff(cardInfo.ReleaseBuffID)) break;
                        _shownDebuffBuffID = cardInfo.ReleaseBuffID;

                        BuffEffectInfo buffEffectInfo = GameData.Inst.BuffInfo[cardInfo.ReleaseBuffID];
                        spine_debuff.skeletonDataAsset = buffEffectInfo.SkeletonDataAsset;
                        spine_debuff.Initialize(true);

                        // Only buffs whose attributes equal 902 are made visible; for others the
                        // asset is swapped but the overlay's active state is left as it was.
                        if (BuffTable.Inst.FindAttributes(cardInfo.ReleaseBuffID) == 902)
                        {
                            spine_debuff.gameObject.SetActive(true);
                            spine_debuff.startingLoop = false;

                            //新生成需從start開始
                            if (isDrop)
                            {
                                spine_debuff.AnimationState.SetAnimation(0, "board_obstacle_top_loop", true);
                            }
                            else
                            {
                                // The Complete handler is attached to this start entry, so the
                                // loop begins only after the start clip finishes.
                                spine_debuff.AnimationState.SetAnimation(0, "board_obstacle_top_start", false).Complete +=
                                        delegate
                                        {
                                            spine_debuff.AnimationState.SetAnimation(0, "board_obstacle_top_loop", true);
                                        };
                            }
                        }
                    }
                    else
                    {
                        // A buff ID missing from BuffInfo hides the overlay.
                        ResetDebuff();
                    }
                }

                //如果是剛掉落並有dubuff
                if (isDrop && cardInfo.ReleaseBuffID != 0)
                {
                    if (GameData.Inst.BuffInfo.ContainsKey(cardInfo.ReleaseBuffID))
                    {
                        if (IsShowingDebuff(cardInfo.ReleaseBuffID)) break;
                        _shownDebuffBuffID = cardInfo.ReleaseBuffID;

                        BuffEffectInfo buffEffectInfo = GameData.Inst.BuffInfo[cardInfo.ReleaseBuffID];
                        spine_debuff.skeletonDataAsset = buffEffectInfo.SkeletonDataAsset;
                        spine_debuff.Initialize(true);
                        if (BuffTable.Inst.FindAttributes(cardInfo.ReleaseBuffID) == 902)
                        {
                            spine_debuff.gameObject.SetActive(true);
                            spine_debuff.startingLoop = false;

                            spine_debuff.AnimationState.SetAnimation(0, "board_obstacle_top_loop", true);
                        }
                    }
                    else
                    {
                        ResetDebuff();
                    }
                }
                break;
            default:
                Reset();
                break;
        }
    }

    bool IsShowingDebuff(int buffID)
    {
        // A matching ID alone is not enough: a hidden overlay with the same ID counts as not
        // showing and gets rebuilt.
        return _shownDebuffBuffID == buffID && spine_debuff.gameObject.activeSelf;
    }

    public void Reset()
    {
        ResetDebuff();
        HideObstacleTimer();
    }

    void ResetDebuff()
    {
        _shownDebuffBuffID = 0;
        spine_debuff.gameObject.SetActive(false);
    }

    void StartObstacleTimer(CardInfo cardInfo)
    {
        if (_imgObstacleTimer == null) return;

        if (!HasObstacleTime(cardInfo))
        {
            HideObstacleTimer();
            return;
        }

        _isObstacleTimerRunning = true;
        // MinValue makes the throttle check pass, so the refresh just below runs immediately.
        _lastObstacleTimerRefreshAt = float.MinValue;
        _imgObstacleTimer.gameObject.SetActive(true);
        RefreshObstacleTimer();
    }

    static bool HasObstacleTime(CardInfo cardInfo)
    {
        if (cardInfo == null) return false;
        if (cardInfo.AttributesType != 2 && cardInfo.AttributesType != 3) return false;
        if (cardInfo.ReleaseBuffID == 0) return false;
        // TimeArgs[0] is the start tick and TimeArgs[2] the end tick; fewer than three entries
        // means no timer.
        if (cardInfo.TimeArgs == null || cardInfo.TimeArgs.Count < 3) return false;
        // Requiring end above start also keeps the divisor in RefreshObstacleTimer positive.
        return cardInfo.TimeArgs[2] > cardInfo.TimeArgs[0];
    }

    void RefreshObstacleTimer()
    {
        // Unscaled time keeps the throttle working when Time.timeScale is changed.
        if (Time.unscaledTime - _lastObstacleTimerRefreshAt < ObstacleTimerRefreshInterval) return;
        _lastObstacleTimerRefreshAt = Time.unscaledTime;

        if (!HasObstacleTime(CardInfoData))
        {
            HideObstacleTimer();
            return;
        }

        long startTick = CardInfoData.TimeArgs[0];
        long endTick = CardInfoData.TimeArgs[2];
        if (_serverTime == null)
        {
            _serverTime = MonoSingleton<GeneralServiceLocator>.Inst.GetService<ServerTimeStamp>();
        }

        long currentTick = _serverTime.GetTimeStamp();
        // Remaining fraction of the span: start 1000, end 2000 and now 1750 give 250/1000 = 0.25.
        // A current tick before start clamps to 1.
        float remaining = Mathf.Clamp01((float)(endTick - currentTick) / (endTick - startTick));
        // At or past the end tick the timer hides, which also stops the Update polling.
        if (remaining <= 0f)
        {
            HideObstacleTimer();
            return;
        }

        if (!Mathf.Approximately(_imgObstacleTimer.fillAmount, remaining))
        {
            _imgObstacleTimer.fillAmount = remaining;
        }
    }

    void HideObstacleTimer()
    {
        _isObstacleTimerRunning = false;
        if (_imgObstacleTimer == null) return;
        // Fill is set back to full while hidden.
        _imgObstacleTimer.fillAmount = 1f;
        _imgObstacleTimer.gameObject.SetActive(false);
    }

    static Sprite GetObstacleTimerSprite()
    {
        if (_obstacleTimerSprite == null)
        {
            Texture2D texture = Texture2D.whiteTexture;
            // Built from Unity's built-in white texture with a centred pivot.
            _obstacleTimerSprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
        return _obstacleTimerSprite;
    }

    public void SetCardDebuff(int status)
    {
    }

    //中斷飄動
    public void DoJitteringPause()
    {
        jitteringActor.DoPause();
    }

    //中斷後播放飄動
    public void DoJitteringPlay()
    {
        jitteringActor.DoPlay();
    }

    //關閉預掉落時戰卡変灰
    public void SetGrayColor(bool active)
    {
        defualCardActor.SetGrayColor(active);
    }

    //關閉預掉落時戰卡変灰
    public void ResetColor()
    {
        SetGrayColor(true);
    }

    //得到卡牌是否選取
    public bool GetSelectStatus()
    {
        // Reads the isSelect object's active state; setIsSelect does not change that object.
        return isSelect.activeSelf;
    }

    public void SetIsBan(bool active)
    {
        _isBan.SetActive(active);
    }

    public void ShowCanUseHint()
    {
        // A SkillID above 0 shows the skill hint, otherwise the symbol hint; with both nodes
        // present, exactly one is shown.
        bool isSkill = CardInfoData != null && CardInfoData.SkillID > 0;
        if (_imgCanUseSkill != null) _imgCanUseSkill.SetActive(isSkill);
        if (_imgCanUseSymbol != null) _imgCanUseSymbol.SetActive(!isSkill);
    }

    public void ClearCanUseHint()
    {
        if (_imgCanUseSkill != null) _imgCanUseSkill.SetActive(false);
        if (_imgCanUseSymbol != null) _imgCanUseSymbol.SetActive(false);
    }

    //改變目前卡牌的使用條件 也就是說明目前卡牌是否被選到
    public void setIsSelect(bool active)
    {
        // Selection swaps which face is visible.
        if (active)
        {
            defualCardActor.Hide();
            selectCardActor.Show();
        }
        else
        {
            defualCardActor.Show();
            selectCardActor.Hide();
        }

        // Jittering applies only to the player's own cards; scale is forced back to 1 in both
        // branches.
        if (active &&
            isSelf)
        {
            jitteringActor.PlayJittering();
            transform.localScale = new Vector3(1, 1, 1);
        }
        else
        {
            transform.localScale = new Vector3(1, 1, 1);
            if (isSelf) jitteringActor.Reset();
        }
    }

    //開始Movement
    public void DoMovement(Vector3 startPos, Vector3 pos, bool isDelete = false, float duration = 0, float delay = 0)
    {
        transform.localScale = new Vector3(1, 1, 1);
        // A movement that is still playing is cancelled first, so the new settings start a fresh
        // run.
        if (MoveTarget.FindModule<CharacterMovement>()?.CurrentStatus ==
            CharacterTween.AnimationStatus.Play)
        {
            StopMovement();
        }

        // A duration of 0 means use GameData.Inst.dropDuration[0].
        if (duration == 0)
        {
            duration = GameData.Inst.dropDuration[0];
        }
        MoveTarget.FindModule<CharacterMovement>()?.SetOriginalPoint(startPos);
        MoveTarget.FindModule<CharacterMovement>()?.SetTargetPoint(pos);
        MoveTarget.FindModule<CharacterMovement>()?.ResetModule();
        MoveTarget.FindModule<CharacterMovement>()?.SetDelayTime(delay);
        // isDelete replaces any duration with selectDoneDropTime[0], including one passed in.
        if (isDelete)
        {
            MoveTarget.FindModule<CharacterMovement>()?.SetDuration(GameData.Inst.selectDoneDropTime[0]);
        }
        else
        {
            MoveTarget.FindModule<CharacterMovement>()?.SetDuration(duration);
        }

        // InOutBack overshoots slightly at both ends of the move.
        MoveTarget.FindModule<CharacterMovement>()?.SetEase(Ease.InOutBack);
        MoveTarget.FindModule<CharacterMovement>()?.Initialization();
        // Setup order is points, ResetModule, delay, duration, ease, Initialization, then the run
        // with the current _ctsMove.
        MoveTarget.FindModule<CharacterMovement>()?.DoMovement(_ctsMove);
    }

    //開始Scale
    public void DoScale()
    {
        // The card starts at zero scale; if CardInfoData is null nothing below runs and it stays
        // at zero.
        transform.localScale = new Vector3(0, 0, 0);
        if (MoveTarget.FindModule<CharacterScale>()?.CurrentStatus == CharacterTween.AnimationStatus.Play)
        {
            StopScale();
        }

        if (MoveTarget.FindModule<CharacterScale>()?.CurrentStatus == CharacterTween.AnimationStatus.Complete)
        {
            MoveTarget.FindModule<CharacterScale>()?.ResetModule();
        }

        // The player tag sent with the hole event: "1p" for the player's own card, "2p" otherwise.
        string turn = "2p";
        if (isSelf)
        {
            turn = "1p";
        }

        if (CardInfoData != null)
        {
            // Without a release buff, a hole event fires and the card pops in after
            // blackHoleDuration over popDuration.
            if (CardInfoData.ReleaseBuffID == 0)
            {
                SpineCardEvent.Trigger(SpineCardEventType.Hole, CardInfoData.PosID, 0, turn);

                MoveTarget.FindModule<CharacterScale>()?.SetDelayTime(GameData.Inst.blackHoleDuration);
                MoveTarget.FindModule<CharacterScale>()?.SetDuration(GameData.Inst.popDuration);
                MoveTarget.FindModule<CharacterScale>()?.SetEase(Ease.OutBack);
                MoveTarget.FindModule<CharacterScale>()?.Initialization();
                MoveTarget.FindModule<CharacterScale>()?.DoScale(_ctsScale);
            }
            else
            {
                    // With a release buff the scale finishes with zero duration; no delay is set
                    // here, so the module keeps whatever delay it already holds.
                    MoveTarget.FindModule<CharacterScale>()?.SetDuration(0);
                    MoveTarget.FindModule<CharacterScale>()?.SetEase(Ease.OutBack);
                    MoveTarget.FindModule<CharacterScale>()?.Initialization();
                    MoveTarget.FindModule<CharacterScale>()?.DoScale(_ctsScale);
            }
        }
    }

    //停掉Movement
    public void StopMovement()
    {
        UniTaskExtension.RefreshToken(ref _ctsMove);
    }

    //停掉Scale
    public void StopScale()
    {
        UniTaskExtension.RefreshToken(ref _ctsScale);
    }
}
