/*
 * Drives the replay control panel. It appears on a table-init game event only while CacheData says
 * a recording is being watched, and hides on a record quit event. Its buttons pause or resume
 * playback, pick one or two times speed, or leave the replay, and each does nothing unless a
 * recording is active. Playback changes are sent as TimeScaleEvent notifications rather than
 * applied here, while isStop and the icon sprite track the pause state shown to the player.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using Object = UnityEngine.Object;

namespace Utility
{
public class CanvasRoundRecordSetting : BaseUIController, IEventListener<QUAMEDOR.GameEvent>, IEventListener<RecordEvent>
{
    Image img_stopIcon;
    // 暫停按鈕
    [SerializeField] Sprite sprite_stop;
    [SerializeField] Sprite sprite_play;

    /// <summary>
    /// True while playback is paused; the icon shows the play sprite in that state and the stop
    /// sprite otherwise.
    /// </summary>
    bool isStop = false;

    public void OnEventTrigger(QUAMEDOR.GameEvent events)
    {
        switch (events.Type)
        {
            case QUAMEDOR.GameEventType.TableInit:
                // Each table init while watching a recording starts unpaused, so a pause left from
                // an earlier replay is cleared here.
                if (CacheData.Inst.EnterRecord)
                {
                    isStop = false;
                    img_stopIcon.sprite = sprite_stop;
                    ShowCanvas();
                }
                else
                    HideCanvas();
                break;
        }
    }

    public void OnEventTrigger(RecordEvent events)
    {
        switch (events.Type)
        {
            case RecordEventType.Quit:
                HideCanvas();
                break;
        }
    }



    protected override void InitializeUI()
    {
        base.InitializeUI();
        // img_stopIcon is only assigned here, and every handler that sets its sprite needs this to
        // have run.
        img_stopIcon = Utilities.Select(RootTransformCache, transform, "img_stopIcon").GetComponent<Image>();
    }
    protected override void InitializeUIClickEvent()
    {
        base.InitializeUIClickEvent();
        Utilities.Select(RootTransformCache, transform, "btn_Return").AddComponent<ClickEventWithSound>().OnClickCall = new(OnClickReturn);
        Utilities.Select(RootTransformCache, transform, "btn_OneTime").AddComponent<ClickEventWithSound>().OnClickCall = new(OnClickOneTime);
        Utilities.Select(RootTransformCache, transform, "btn_TwoTimes").AddComponent<ClickEventWithSound>().OnClickCall = new(OnClickTwoTimes);
        Utilities.Select(RootTransformCache, transform, "btn_Stop").AddComponent<ClickEventWithSound>().OnClickCall = new(OnClickStop);
    }

    protected override void InitializeData()
    {
        base.InitializeData();
    }

    protected override void RegisterEvent()
    {
        base.RegisterEvent();
        EventMGR.Subscribe<QUAMEDOR.GameEvent>(this);
        EventMGR.Subscribe<RecordEvent>(this);
    }

    protected override void UnregisterEvent()
    {
        base.UnregisterEvent();
        EventMGR.UnSubscribe<QUAMEDOR.GameEvent>(this);
        EventMGR.UnSubscribe<RecordEvent>(this);
    }

    void OnClickStop()
    {
        if (CacheData.Inst.EnterRecord)
        {
            isStop = !isStop;

            if (isStop)
            {

                // StopTimeScale is sent with 0 on pause and 1 on resume, while the speed buttons
                // use UpdateTimeScale instead.
                TimeScaleEvent.Trigger(TimeScaleEventType.StopTimeScale, 0);
                img_stopIcon.sprite = sprite_play;
            }
            else
            {
                TimeScaleEvent.Trigger(TimeScaleEventType.StopTimeScale, 1);
                img_stopIcon.sprite = sprite_stop;
            }
        }
    }

    void ResetStopButton()
    {
        isStop = false;
        img_stopIcon.sprite = sprite_stop;
    }


    void OnClickReturn()
    {
        if (CacheData.Inst.EnterRecord)
        {
            // This class also hears Quit and hides the panel. Skills and queued packets are
            // cleared before EnterRecord is reset and the room is left.
            RecordEvent.Trigger(RecordEventType.Quit);

            CharacterSkillEvent.Trigger(CharacterSkillEventType.ClearAll);


            RecordEvent.Trigger(RecordEventType.ClearAllPackets);


            CacheData.Inst.EnterRecord = false; //是否關閉對局錄像 
            SoundMGR.Inst.StopTrack(SoundMGR.SoundManagerTracks.Create);//錯誤聲，重置  
            SoundMGR.Inst.PauseTrack(SoundMGR.SoundManagerTracks.Music);//音樂，記憶

            QUAMEDOR.GameEvent.Trigger(QUAMEDOR.GameEventType.QuitRoom);
        }
    }

    void OnClickOneTime()
    {
        if (CacheData.Inst.EnterRecord)
        {
            // Picking a speed also ends any pause so the icon matches playback again. For example,
            // paused then two times speed leaves isStop false and sends 2.
            ResetStopButton();

            TimeScaleEvent.Trigger(TimeScaleEventType.UpdateTimeScale, 1);
        }
    }

    void OnClickTwoTimes()
    {

        if (CacheData.Inst.EnterRecord)
        {
            ResetStopButton();

            TimeScaleEvent.Trigger(TimeScaleEventType.UpdateTimeScale, 2);
        }
    }
}
}
