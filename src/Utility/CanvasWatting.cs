/*
 * Shows a waiting overlay when WaitingEvent notifications arrive, and hides it after a short delay
 * or after a timeout. StartWaiting shows the canvas. Unless IsCloseDelay is set, it also starts a
 * 15 s timer that opens a localized message box and then hides the overlay. EndWaiting cancels
 * that timer and hides the overlay 200 ms later. A generation counter lets a newer start or end
 * cancel that pending close.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
public class CanvasWatting : BaseUIController, Utility.Event.IEventListener<WaitingEvent>
{
    private CancellationTokenSource cts;
    /// <summary>
    /// Both StartWaiting and EndWaiting increase this counter. A delayed close hides the canvas
    /// only if the value it captured is still the current one.
    /// </summary>
    private int _closeGen;

    private const int TimeoutDelayMs = 15000;
    private const int CloseTimeDelayMs = 200;

    private const string LocalizationKeyTimeout = "772";

    public void OnEventTrigger(WaitingEvent events)
    {
        switch (events.Type)
        {
            case WaitingEventType.StartWaiting:
                _closeGen++;
                ShowCanvas();
                if (!events.IsCloseDelay)
                {
                    // When IsCloseDelay is set, no timeout starts, so the overlay stays up until
                    // EndWaiting arrives.
                    DelayTime().Forget();
                }
                break;
            case WaitingEventType.EndWaiting:
                DelayClose().Forget();
                break;
        }
    }

    protected override void InitializeUI()
    {
        base.InitializeUI();
    }

    protected override void RegisterEvent()
    {
        base.RegisterEvent();
        Utility.Event.EventMGR.Subscribe<WaitingEvent>(this);
    }

    protected override void UnregisterEvent()
    {
        base.UnregisterEvent();
        Utility.Event.EventMGR.UnSubscribe<WaitingEvent>(this);
    }

    protected override void InitializeData()
    {
        base.InitializeData();
        // The canvas starts hidden and appears only on the first StartWaiting.
        HideCanvas();
    }

    private async UniTaskVoid DelayTime()
    {
        if (cts != null)
        {
            // Cancelling throws OperationCanceledException inside the earlier DelayTime, and its
            // catch swallows it, so only one timeout is live at a time.
            cts.Cancel();
            cts.Dispose();
            cts = null;
        }

        cts = new CancellationTokenSource();
        try
        {
            await UniTask.Delay(TimeoutDelayMs, false, PlayerLoopTiming.Update, cts.Token);
            WattingTimeOut().Forget();
            HideCanvas();
        }
        catch (System.OperationCanceledException)
        {
        }
    }

    private async UniTaskVoid DelayClose()
    {
        if (cts != null)
        {
            cts.Cancel();
            cts.Dispose();
            cts = null;
        }

        int gen = ++_closeGen;
        try
        {
            await UniTask.Delay(CloseTimeDelayMs, false, PlayerLoopTiming.Update);
            // Example: the counter is 3 and EndWaiting captures 4. A StartWaiting 100 ms later
            // raises it to 5, so at 200 ms this close is skipped and the overlay stays.
            if (gen != _closeGen)
                return;
            HideCanvas();
        }
        catch (System.OperationCanceledException)
        {
        }
    }


	/// <summary>逾時提示</summary>
	private async UniTask WattingTimeOut()
	{
		var localization = MonoSingleton<LocalizationMGR>.Inst;
		string localizedString = localization.GetLocalizedString(LocalizationKeyTimeout);
		CanvasMessageBox msgBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
		await msgBox.ShowOKWindowResult("", localizedString, false);
	}
}
}
