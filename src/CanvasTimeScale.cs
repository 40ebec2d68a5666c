/*
 * Playback controls that pause, resume and cycle the speed of play by writing Unity's global
 * Time.timeScale and AudioListener.pause. The chosen speed is kept in the timeScale field, so
 * Pause can drop the engine to 0 and Play can restore the chosen value; each change is also
 * broadcast as a TimeScaleEvent. Incoming ResetJsonDatas events are passed on to the progress bar.
 * Close and OnDestroy both return the engine to normal speed with sound on.
 */
using System;
using System.Collections.Generic;
using QUAMEDOR;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

public class CanvasTimeScale : BaseUIController, IEventListener<TimeScaleEvent>
{
    private float timeScale = 1.0f;
    private Boolean isDown = true;
    private float moveSpeed = 1;
    private bool isMoveEnd = true;
    private List<float> scaleList = new List<float>();
    /// <summary>
    /// Index into scaleList; it starts at 1, the 1x entry, which matches the initial timeScale of
    /// 1.0.
    /// </summary>
    private int scaleIndex = 1;
    private List<GameObject> scaleImage = new List<GameObject>();
    
    private GameObject img_Up;
    private GameObject img_Down;
    private RectTransform layer;
    private Text txt_ScaleTime;
    private ProgressRateActor _progressRateActor;
    
    /// <summary>
    /// Layer's x position in its lowered state, fixed once in InitializeUI from the screen width.
    /// </summary>
    private float downLocalPos;

    public void OnEventTrigger(TimeScaleEvent events)
    {
        if (events.Type == TimeScaleEventType.ResetJsonDatas)
        {
            _progressRateActor.SetData(events.ResetJsonDatas);
        }
    }

    protected override void InitializeUI()
    {
        base.InitializeUI();

        // Screen.width / 2 is integer division, so a 1920-wide screen gives -960 - 75 = -1035.
        downLocalPos = (Screen.width / 2) * -1 - 75;
        img_Up = RootTransformCache.Select(transform, "img_up");
        img_Down = RootTransformCache.Select(transform, "img_down");
        layer = RootTransformCache.Select(transform, "Layer").GetComponent<RectTransform>();
        txt_ScaleTime = RootTransformCache.Select(transform, "txt_ScaleTime").GetComponent<Text>();
        _progressRateActor = RootTransformCache.Select(transform, "ProgressRate").GetComponent<ProgressRateActor>();

        // Collects the four indicators img_ScaleIndex (0) to (3), one for each entry SetScaleList
        // adds; SetScaleImage switches them by scaleIndex.
        for (int i = 0; i < 4; i++)
        {
            scaleImage.Add(RootTransformCache.Select(transform, $"img_ScaleIndex ({i})"));
        }
    }

    protected override void InitializeUIClickEvent()
    {
        base.InitializeUIClickEvent();
        
        RootTransformCache.Select(transform, "btn_Close").AddComponent<ClickEventWithSound>().OnClickCall = Close;
        RootTransformCache.Select(transform, "btn_Arrow").AddComponent<ClickEventWithSound>().OnClickCall = Arrow;
        RootTransformCache.Select(transform, "btn_Play").AddComponent<ClickEventWithSound>().OnClickCall = Play;
        RootTransformCache.Select(transform, "btn_Pause").AddComponent<ClickEventWithSound>().OnClickCall = Pause;
        RootTransformCache.Select(transform, "btn_Scale").AddComponent<ClickEventWithSound>().OnClickCall = SetTimeScale;
    }

    protected override void RegisterEvent()
    {
        base.RegisterEvent();
        EventMGR.Subscribe<TimeScaleEvent>(this);
    }

    protected override void UnregisterEvent()
    {
        base.UnregisterEvent();
        EventMGR.UnSubscribe<TimeScaleEvent>(this);
    }

    protected override void InitializeData()
    {
        base.InitializeData();
        
        SetScaleList();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Time.timeScale and AudioListener.pause are global, so without this reset, destroying the
        // canvas while paused or sped up would leave the whole game frozen, muted or fast.
        Time.timeScale = 1f;
        AudioListener.pause = false;
    }

    private void SetScaleList()
    {
        scaleList.Add(0.5f);
        scaleList.Add(1f);
        scaleList.Add(2f);
        scaleList.Add(4f);
    }

    private void Close()
    {
        StopAllCoroutines();
        Time.timeScale = 1f;
        AudioListener.pause = false;
        Singleton<CacheData>.Inst.EnterRecord = false;
        GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
    }

    private void Arrow()
    {
        if (isMoveEnd == false)
        {
            return;
        }
        
        isMoveEnd = false;
        // Toggles between two layer positions: the raised one sits 150 units right of
        // downLocalPos, and img_up or img_down shows which state is current.
        isDown = !isDown;
        img_Up.SetActive(isDown);
        img_Down.SetActive(!isDown);
        if (isDown == true)
        {
            layer.localPosition = new Vector3(downLocalPos, 0, 0);
            isMoveEnd = true;
        }
        else
        {
            layer.localPosition = new Vector3(downLocalPos + 150, 0, 0);
            isMoveEnd = true;
        }
    }

    private void Play()
    {
        // Listeners are told the new speed before the engine value changes.
        TimeScaleEvent.Trigger(TimeScaleEventType.UpdateTimeScale, timeScale);
        Time.timeScale = timeScale;
        AudioListener.pause = false;
    }

    private void Pause()
    {
        // The timeScale field is left unchanged, so the next Play resumes at the last chosen speed
        // instead of 0.
        TimeScaleEvent.Trigger(TimeScaleEventType.StopTimeScale, timeScale);
        Time.timeScale = 0f;
        AudioListener.pause = true;
    }

    private void SetTimeScale()
    {
        // Cycles the index 1 -> 2 -> 3 -> 0: starting from 1x, successive clicks give x2, x4, x0.5
        // and then x1 again; the wrap at 4 matches the four entries in scaleList.
        scaleIndex++;
        if (scaleIndex == 4)
        {
            scaleIndex = 0;
        }

        timeScale = scaleList[scaleIndex];
        txt_ScaleTime.text = $"x{scaleList[scaleIndex]}";
        // Play applies the new speed at once, so choosing a speed while paused also resumes play.
        Play();
        SetScaleImage();
    }

    private void ResetScaleImage()
    {
        for (int i = 0; i < scaleImage.Count; i++)
        {
            scaleImage[i].SetActive(false);
        }
    }

    private void SetScaleImage()
    {
        ResetScaleImage();
        // Lights indicators 0 through scaleIndex: at x4 (index 3) all four show, and at x0.5
        // (index 0) only the first.
        for (int i = 0; i < scaleImage.Count; i++)
        {
            if (i <= scaleIndex)
            {
                scaleImage[i].SetActive(true);
            }
        }
    }

}
