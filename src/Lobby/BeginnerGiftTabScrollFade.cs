/*
 * Softens the vertical edges of a scroll view's RectMask2D and reveals the top fade only as
 * content scrolls, recomputing on enable and on each scroll event.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    [RequireComponent(typeof(ScrollRect), typeof(RectMask2D))]
    public class BeginnerGiftTabScrollFade : MonoBehaviour
    {
        [SerializeField] private int _fadeHeight = 56;

        private ScrollRect _scrollRect;
        private RectMask2D _mask;

        private void Awake()
        {
            _scrollRect = GetComponent<ScrollRect>();
            _mask = GetComponent<RectMask2D>();
            _mask.softness = new Vector2Int(0, _fadeHeight);
            _scrollRect.onValueChanged.AddListener(OnScroll);
        }

        private void OnEnable()
        {
            UpdateFade();
        }

        private void OnDestroy()
        {
            if (_scrollRect != null)
                _scrollRect.onValueChanged.RemoveListener(OnScroll);
        }

        private void OnScroll(Vector2 _)
        {
            UpdateFade();
        }

        private void UpdateFade()
        {
            if (_scrollRect == null || _scrollRect.content == null) return;
            float scroll = Mathf.Clamp(_scrollRect.content.anchoredPosition.y, 0f, _fadeHeight);
            // RectMask2D padding is (left, bottom, right, top), and a negative top pushes the soft
            // edge above the view. With _fadeHeight 56, scroll 0 gives top -56 (no visible fade),
            // scroll 20 gives -36, and scroll 56 or more gives 0.
            Vector4 padding = new Vector4(-96f, 0f, 0f, -(_fadeHeight - scroll));
            if (_mask.padding != padding)
                _mask.padding = padding;
        }
    }
}
