/*
 * Separates short clicks from long presses. Pointer down starts a timer that Update advances, and
 * it fires OnLongPress once when the hold reaches LongPressDuration. Pointer up decides whether
 * the click event that follows counts as a short press for OnClick. Each press scales the first
 * child down, plays a sound, and the release scales it back. While Permitted is false, presses,
 * releases and clicks are ignored.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using Utility.UI;
using Utility.Extensions;

namespace Utility
{
public class LongPressButton : MonoBehaviour, IPointerDownHandler , IPointerUpHandler, IPointerExitHandler, IPointerClickHandler
{
    [SerializeField] private SoundType _soundType = SoundType.SwithClick;
    [SerializeField] private SceneType _sceneType;
    public bool Permitted = true;
    public string SoundName = "";
    public float LongPressDuration = 0.5f;
    public Action OnLongPress;
    public Action OnClick;

    private bool _isPointerDown = false;
    private bool _isPointerLongDown = false;
    private bool _isShortPress = false;
    private float _pressTime = 0f;
    private RectTransform _rect;
    
    // 클릭 감촉
    private const float ClickScaleDown = 0.9f;
    private const float ClickScaleUp = 1f;
    private const float ClickAnimSpeed = 0.1f;

    private void Awake()
    {
        // The press animation targets the first child, so the object needs at least one child with
        // a RectTransform.
        _rect = gameObject.transform.GetChild(0).GetComponent<RectTransform>();
    }

    private void Update()
    {
        if (!_isPointerDown || !Permitted) return;

        _pressTime += Time.deltaTime;

        // Clearing _isPointerDown stops the timer, so OnLongPress fires once per press.
        if (_pressTime >= LongPressDuration)
        {
            _isPointerDown = false;
            _isPointerLongDown = true;
            OnLongPress?.Invoke();
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (!Permitted) return;
        
        _isPointerDown = true;
        _isPointerLongDown = false;
        _isShortPress = false;
        _pressTime = 0f;
        _rect?.DOScaleAroundCenter(ClickScaleDown, ClickAnimSpeed)
              .SetLink(gameObject);
        PlaySound();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (!Permitted) return;
        
        // A release before the threshold marks a short press. After a long press _pressTime has
        // reached the threshold, so the click is suppressed.
        _isShortPress = _pressTime < LongPressDuration;
        if(_isPointerLongDown)
        {
            _isPointerLongDown = false;
        }
        if (_rect != null)
        {
            _rect.DOScaleAroundCenter(ClickScaleUp, ClickAnimSpeed)
                 .SetLink(gameObject);
        }
        _isPointerDown = false;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // OnClick fires only after a short release, and at most once per press, because the flag
        // is cleared here.
        if (!Permitted || !_isShortPress) return;
        
        _isShortPress = false;
        OnClick?.Invoke();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Leaving stops the hold timer without other changes, and the later release still restores
        // the scale.
        _isPointerDown = false;
    }
    
    private void PlaySound()
    {
        // An empty name is filled once from _soundType, with unlisted values falling back to
        // SwithClick. The result is stored, so later changes to _soundType have no effect.
        if (SoundName == "")
        {
            SoundName = _soundType switch
            {
                SoundType.ButtonClick => nameof(SoundType.ButtonClick),
                SoundType.Cancel => nameof(SoundType.Cancel),
                SoundType.PageBack => nameof(SoundType.PageBack),
                SoundType.SwithClick => nameof(SoundType.SwithClick),
                _ => nameof(SoundType.SwithClick)
            };
        }
        SoundEvent.Trigger(SoundEventType.PlayEvent, _sceneType, SoundStateType.Effect, SoundName);
    }
}
}
