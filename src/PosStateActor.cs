/*
 * Drives a board position's overlay. It plays a Spine lock or destroy animation on spine_debuff
 * according to a status code. It also runs a countdown on MoveTarget's CharacterCountDown that
 * calls TimeUpAction when it completes. Awake hooks that completion event, and
 * RegisterEvent/UnregisterEvent subscribe it to TimeScaleEvent, which sets countdown speed and
 * Spine playback speed together.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Events;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

public class PosStateActor : CharacterModule, Utility.Event.IEventListener<TimeScaleEvent>
{
    //卡牌計時
    long _cardTimeup = 1;

    // 取消
    CancellationTokenSource _ctsMove = new CancellationTokenSource();
    CancellationTokenSource _ctsScale = new CancellationTokenSource();

    public SkeletonGraphic spine_debuff;

    // 指定action目標
    public Character MoveTarget;

    // 初始化
    public Action TimeUpAction;
    /// <summary>
    /// Countdown length in whole seconds, set by StartCountDown.
    /// </summary>
    public float _intTimer = 3f;

    private void Awake()
    {
        Initialize();
    }


    private void Initialize()
    {
        MoveTarget.FindModule<CharacterCountDown>().CountdownCompleteEvent.AddListener(OnIsEndTimeCountdownComplete);
    }

    private void OnIsEndTimeCountdownComplete()
    {
        StopCountDown();
        TimeUpAction?.Invoke();
    }


    public void OnEventTrigger(TimeScaleEvent events)
    {
        // Both event types do the same thing: the event's TimeScale goes to the countdown speed
        // and the Spine time scale.
        switch (events.Type)
        {
            case TimeScaleEventType.UpdateTimeScale:
                MoveTarget.FindModule<CharacterCountDown>().CountdownSpeed = events.TimeScale;
                this.spine_debuff.timeScale = events.TimeScale;
                break;

            case TimeScaleEventType.StopTimeScale:
                MoveTarget.FindModule<CharacterCountDown>().CountdownSpeed = events.TimeScale;
                this.spine_debuff.timeScale = events.TimeScale;
                break;
        }
    }

    //開始倒數
    public void StartCountDown(int time)
    {
        // Integer division drops partial seconds: 1500 ms gives 1 and 500 ms gives 0.
        _intTimer = time / 1000;
        MoveTarget.FindModule<CharacterCountDown>().CountdownFrom = (int)(_intTimer);
        MoveTarget.FindModule<CharacterCountDown>()?.ResetCountdown();
        MoveTarget.FindModule<CharacterCountDown>()?.StartCountdown();
    }

    //關掉倒數
    public void StopCountDown()
    {
        MoveTarget.FindModule<CharacterCountDown>()?.StopCountdown();
        MoveTarget.FindModule<CharacterCountDown>()?.ResetCountdown();
    }

    public void Reset()
    {
        spine_debuff.gameObject.SetActive(false);
    }

    public void SetCardDebuff(int status, int buffID)
    {
        // An unknown buff ID hides the overlay. A known one swaps and reinitialises the skeleton
        // before the status switch, even for statuses that then hide it.
        if (GameData.Inst.BuffInfo.ContainsKey(buffID))
        {
            BuffEffectInfo buffEffectInfo = GameData.Inst.BuffInfo[buffID];
            spine_debuff.skeletonDataAsset = buffEffectInfo.SkeletonDataAsset;
            spine_debuff.Initialize(true);


            switch (status)
            {
                // Any status not listed leaves the overlay's visibility unchanged.
                default:
                    break;
                //封鎖
                case 1:
                case 3:
                case 4:
                case 5:
                    spine_debuff.gameObject.SetActive(true);
                    spine_debuff.startingLoop = false;
                    // The lock loop starts only after the start clip's Complete handler fires.
                    spine_debuff.AnimationState.SetAnimation(0, "board_lock_top_start", false).Complete +=
                            delegate
                            {
                                spine_debuff.AnimationState.SetAnimation(0, "board_lock_top_loop", true);
                            };
                    break;
                //解除(移除盤面上的凍結)
                case 2:
                case 6:
                case 7:
                case 8:
                    spine_debuff.gameObject.SetActive(false);
                    break;
                //摧毀
                case 9:
                    spine_debuff.gameObject.SetActive(true);
                    spine_debuff.startingLoop = false;
                    // Destroy plays once, and its Complete handler hides the overlay.
                    spine_debuff.AnimationState.SetAnimation(0, "board_destroy_bottom", false).Complete +=
                            delegate
                            {
                                spine_debuff.gameObject.SetActive(false);
                            };
                    break;
                //可達
                case 10:
                    spine_debuff.gameObject.SetActive(false);
                    break;
            }
        }
        else
        {
            spine_debuff.gameObject.SetActive(false);
        }
    }

    public override void RegisterEvent()
    {
        base.RegisterEvent();
        // Subscribing here lets OnEventTrigger receive time scale changes; UnregisterEvent removes
        // it.
        EventMGR.Subscribe<TimeScaleEvent>(this);
    }

    public override void UnregisterEvent()
    {
        base.UnregisterEvent();
        EventMGR.UnSubscribe<TimeScaleEvent>(this);
    }
}
