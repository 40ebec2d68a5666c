/*
 * Runs a background-close control with a flashing frame. InitializeUI finds img_frame and
 * btn_BackgroundClose through RootTransformCache, wires the click with a cancel sound, and starts
 * with the frame hidden. OpenBackgroundClose rebuilds the frame's layout and starts a looping
 * fade. A click stops the fade, runs CloseCallback, and in the shop default position tells the
 * store to stop waiting. InitializeUI must run before the other methods, because they use the
 * CanvasGroup it caches.
 */
using Utility;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

public class BackgroundCloseActor : MonoBehaviour
{
    #region Variable

    public System.Action CloseCallback;

    protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

    #endregion

    #region UI&Cache

    private CanvasGroup _canvasGroup;
    private RectTransform rect_frame;

    private void OnDestroy()
    {
        // rect_frame is null when InitializeUI never ran, so only a registered frame is
        // unregistered.
        if (rect_frame != null) CloseHintSuppression.Unregister(rect_frame);
    }

    public void InitializeUI()
    {
        // The same cached img_frame node supplies both the CanvasGroup used for fading and the
        // RectTransform used for layout and suppression.
        _canvasGroup = Utilities.Select(RootTransformCache, transform, "img_frame").GetOrAddComponent<CanvasGroup>();
        rect_frame = Utilities.Select(RootTransformCache, transform, "img_frame").GetOrAddComponent<RectTransform>();
        CloseHintSuppression.Register(rect_frame);

        _ = Utilities.Select(RootTransformCache, transform, "btn_BackgroundClose").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickClose;

        _ = Utilities.Select(RootTransformCache, transform, "btn_BackgroundClose").GetOrAddComponent<ClickEventWithSound>().SoundType = SoundType.Cancel;

        // Starting with alpha 0 keeps the frame invisible until OpenBackgroundClose is called.
        StopFlash();
    }

    public void OpenBackgroundClose()
    {
        // The frame's layout is rebuilt before the fade starts, so the first visible frames show
        // the final layout.
        LayoutRebuilder.ForceRebuildLayoutImmediate(rect_frame);
        StartFlash();
    }

    #endregion

    #region Flash

    private void OnClickClose()
    {
        StopFlash();
        CloseCallback?.Invoke();

        // 位於商店預設頁時，通知商店停止等待
        if (CacheData.Inst.GetNowPosition() == NowPosition.ShopDefault)
            Lobby.StoreEvent.Trigger(Lobby.StoreType.StopWatting);
    }

    private void StartFlash()
    {
        _ = _canvasGroup.DOKill();
        _canvasGroup.alpha = 1f;
        // Fades alpha from 1 to 0 over one second, then back again, looping without end (-1) until
        // it is killed.
        var _tween = _canvasGroup.DOFade(0f, 1f).SetLoops(-1, LoopType.Yoyo);
        // The nearest BaseUIController, including inactive parents, takes the tween if one exists.
        GetComponentInParent<BaseUIController>(true)?.RegisterManagedTween(_tween);
    }

    public void StopFlash()
    {
        _ = _canvasGroup.DOKill();
        // Unlike CloseHintFlash.StopFlash, stopping here leaves the frame fully transparent.
        _canvasGroup.alpha = 0f;
    }

    #endregion
}
