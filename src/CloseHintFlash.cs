/*
 * Makes a close-hint node pulse by looping its CanvasGroup alpha between 1 and 0, and fills its
 * Text with a localized hint. AttachIn finds the prefab node under a host, adds or reuses this
 * component, keeps the first Text it finds, fills it, and moves the node to the last sibling so it
 * draws above its siblings. Enabling re-applies the text, registers the node with
 * CloseHintSuppression and starts the fade. Disabling stops the fade at full opacity, and
 * destroying the node unregisters it.
 */
using Utility;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;

/// <summary>「點空白區域關閉面板」的提示——以**反覆淡入淡出**（1 ↔ 0）呈現，整個節點
/// （文字＋背景）一起呼吸。
/// 使用方式：在面板的 root Transform 底下找到 prefab 內建的 <c>img_frame_CloseHint</c> node，
/// 呼叫 <see cref="AttachIn"/>：掛上本元件、填入提示文字、移到最後一個 sibling。
/// 啟用期間會加入 <see cref="CloseHintSuppression"/>，銷毀時移除。
/// <code>
/// CloseHintFlash.AttachIn(rect_frame.parent);
/// </code>
/// </summary>
[DisallowMultipleComponent]
public class CloseHintFlash : MonoBehaviour
{
    private const float FlashDuration = 1f;            // 一次淡出或淡入的秒數
    private const string HintMessageId = "825"; // 本語 ID：「點擊空白處關閉」／「点击空白处关闭」／「Tap anywhere to close」
    /// <summary>prefab 內建提示 node 名。</summary>
    public const string HintNodeName = "img_frame_CloseHint";

    private CanvasGroup _canvasGroup;
    private Text _hintText;                     // 取代 text node 文字用；null = 沿用 prefab 內建文字

    private void OnEnable()
    {
        if (_hintText != null) ApplyHintText(_hintText);   // 先覆蓋文字才開始閃爍，避免開始時一瞬間閃到舊文字
        CloseHintSuppression.Register(transform);
        StartFlash();
    }

    private void OnDisable()
    {
        StopFlash();
    }

    private void OnDestroy()
    {
        CloseHintSuppression.Unregister(transform);
    }

    #region Public API

    /// <summary>對任意一個 GameObject 搭載（或沿用）「閃爍」元件。</summary>
    public static CloseHintFlash Attach(GameObject target)
    {
        if (target == null) return null;
        // GetOrAddComponent reuses an existing instance, which matches DisallowMultipleComponent.
        return target.GetOrAddComponent<CloseHintFlash>();
    }

    public static CloseHintFlash Attach(Component target)
    {
        // The null check is needed because target.gameObject would throw on a null component.
        return target == null ? null : Attach(target.gameObject);
    }

    /// <summary>在 host 底下找到 prefab 內建的 <see cref="HintNodeName"/> node →
    /// 掛上本元件 → 填入本語文字 → 移到 host 底下最後一個 sibling。
    /// 找不到 node 時回 null。
    /// </summary>
    public static CloseHintFlash AttachIn(Transform host)
    {
        // A null host returns null without a warning; only a host that lacks the node is logged.
        Transform node = host != null ? host.Find(HintNodeName) : null;
        if (node == null)
        {
            if (host != null) Debug.LogWarning("[CloseHintFlash] " + host.name + " 底下找不到 " + HintNodeName);
            return null;
        }
        CloseHintFlash flash = Attach(node);
        // Searches inactive children and the node itself. When no Text is found, _hintText stays
        // null and the prefab text is kept.
        flash._hintText = node.GetComponentInChildren<Text>(true);
        if (flash._hintText != null) ApplyHintText(flash._hintText);
        // As the last sibling, the node is drawn over the other children of the host.
        node.SetAsLastSibling();
        return flash;
    }

    /// <summary>啟用中時重新開始淡入淡出。</summary>
    public void Restart()
    {
        // When the component is inactive, nothing runs here, because OnEnable starts the fade
        // anyway.
        if (isActiveAndEnabled) StartFlash();
    }

    /// <summary>停止淡入淡出並回到完全不透明。</summary>
    public void Stop()
    {
        StopFlash();
    }

    /// <summary>重新填入提示文字。閃爍狀態不變更。</summary>
    public static void RefreshHint(CloseHintFlash hint)
    {
        // The method is static and accepts null, so callers can pass the result of AttachIn
        // unchecked.
        if (hint != null && hint._hintText != null) ApplyHintText(hint._hintText);
    }

    #endregion

    #region Private

    private static void ApplyHintText(Text text)
    {
        // FallbackText supplies the text from the message ID, with the three fixed strings passed
        // as fallbacks.
        text.text = FallbackText.Get(HintMessageId, "點擊空白處關閉", "点击空白处关闭", "Tap anywhere to close");
    }

    private void StartFlash()
    {
        // The CanvasGroup is created on the first start, so StopFlash before any start returns
        // early.
        if (_canvasGroup == null) _canvasGroup = gameObject.GetOrAddComponent<CanvasGroup>();
        // Existing tweens are killed without completing them before the new loop starts, so
        // repeated starts never stack fades.
        _ = _canvasGroup.DOKill(false);
        _canvasGroup.alpha = 1f;
        // Example: with FlashDuration 1, alpha goes 1→0 in one second and 0→1 in the next,
        // repeating.
        var tween = _canvasGroup.DOFade(0f, FlashDuration).SetLoops(-1, LoopType.Yoyo);
        GetComponentInParent<BaseUIController>(true)?.RegisterManagedTween(tween);
    }

    private void StopFlash()
    {
        if (_canvasGroup == null) return;
        _ = _canvasGroup.DOKill(false);
        _canvasGroup.alpha = 1f;
    }

    #endregion
}
