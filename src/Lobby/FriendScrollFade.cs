/*
 * Each frame, feeds the viewport's edges and a fade range to a per-list material. An edge is
 * pushed outward when little or no content lies beyond it, so text fades only where more content
 * continues. Push reads the viewport's world corners, scales the fade range to world units and
 * adjusts each edge by the overflow that TryGetOverflow measures. It writes the three floats only
 * when one of them has changed, and OnDisable writes zeros.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    // 掛在清單的 Viewport 上，把淡出邊界寫進 Hierarchy 裡註明的那份專屬 material（UIScrollFade shader）。
    // 上下沒有內容時把邊界推出淡出範圍，避免文字在空白區捲動就淡掉。
    [DisallowMultipleComponent]
    public class FriendScrollFade : MonoBehaviour
    {
        [Tooltip("這個清單用的 UIScrollFade material（每個清單一份）")]
        [SerializeField] private Material _fadeMaterial;
        [Tooltip("淡出範圍（Viewport 像素）")]
        [SerializeField] private float _fadeRange = 64f;
        [Tooltip("捲動內容；用來判斷上下是否還有內容（一般 ScrollRect 用）")]
        [SerializeField] private RectTransform _content;
        [Tooltip("LoopScrollRect 清單；有指定就改用整份清單的估算高度判斷上下是否還有內容")]
        [SerializeField] private LoopScrollRectBase _loopScroll;

        private static readonly int ID_TopY = Shader.PropertyToID("_ScrollFadeTopY");
        private static readonly int ID_BotY = Shader.PropertyToID("_ScrollFadeBottomY");
        private static readonly int ID_Range = Shader.PropertyToID("_ScrollFadeRange");

        private readonly Vector3[] _corners = new Vector3[4];

        private RectTransform _viewport;

        // 上次寫進 material 的值——邊界沒動就不再寫，省下整個清單每幀重設 material 的成本
        private float _lastTop;
        private float _lastBot;
        private float _lastRange;
        private bool _hasLastPush;

        // 可視範圍內文本淡出元件的掃描快照——結構沒動時 LateUpdate 不再深度遍歷內容
        private int _outlineScanSignature;
        private bool _outlineScanned;

        private void OnEnable()
        {
            _viewport = transform as RectTransform;
            _hasLastPush = false;
            _outlineScanned = false;  // 啟用／關閉後整體重新掃一次
            ScrollFadeEffectText.EnsureOnChanged(_viewport, ref _outlineScanSignature, ref _outlineScanned);
            Push();
        }

        private void LateUpdate()
        {
            // 邊界由捲動貢獻驅動；可視範圍內清單資料本身的增刪改也要跟著反映。
            ScrollFadeEffectText.EnsureOnChanged(_viewport, ref _outlineScanSignature, ref _outlineScanned);
            Push();
        }

        private void OnDisable()
        {
            if (_fadeMaterial == null) return;
            // 0 = 淡出停用（全亮），關閉清單時還原
            _fadeMaterial.SetFloat(ID_TopY, 0f);
            _fadeMaterial.SetFloat(ID_BotY, 0f);
            _fadeMaterial.SetFloat(ID_Range, 0f);
        }

        private void Push()
        {
            if (_fadeMaterial == null || _viewport == null) return;

            _viewport.GetWorldCorners(_corners); // 0 左下, 1 左上（世界座標，Y 向上遞增）
            var top = _corners[1].y;
            var bot = _corners[0].y;
            var viewHeight = _viewport.rect.height;
            // The fade range is given in viewport pixels and scaled to world units. A 500-high
            // rect spanning 5 world units gives a factor of 0.01, so 64 becomes 0.64. A
            // zero-height rect keeps the factor at 1.
            var baseRange = _fadeRange * (viewHeight > 0.0001f ? (top - bot) / viewHeight : 1f);

            // 依該端溢出的量把邊界往外推：溢出越少推越多，沒有溢出時整段淡出範圍都推出 Viewport（不淡）
            if (TryGetOverflow(top, bot, out var overTop, out var overBot))
            {
                // The push-out is baseRange minus the overflow, clamped to [0, baseRange]. With
                // baseRange 64, an overflow of 0 pushes 64 (no fade), 20 pushes 44, and 64 or more
                // pushes nothing. A negative overflow also pushes the full 64. With no overflow
                // source, both edges stay at the viewport and both ends fade.
                top += Mathf.Clamp(baseRange - overTop, 0f, baseRange);
                bot -= Mathf.Clamp(baseRange - overBot, 0f, baseRange);
            }

            // Uses an exact float comparison against the last written values. Clearing
            // _hasLastPush in OnEnable forces the first write.
            if (_hasLastPush && top == _lastTop && bot == _lastBot && baseRange == _lastRange)
                return;
            _lastTop = top;
            _lastBot = bot;
            _lastRange = baseRange;
            _hasLastPush = true;

            _fadeMaterial.SetFloat(ID_TopY, top);
            _fadeMaterial.SetFloat(ID_BotY, bot);
            _fadeMaterial.SetFloat(ID_Range, baseRange);
        }

        // 量內容向上（頂端）／向下（底端）溢出 Viewport 的距離
        // LoopScrollRect：用整份清單的估算高度量，而不是只看當下重用中的 cell——只看 cell 會誤判「上下沒有內容」而關掉淡出
        private bool TryGetOverflow(float top, float bot, out float overTop, out float overBot)
        {
            overTop = overBot = 0f;
            if (_loopScroll != null)
            {
                // u is used as the whole list's height and v as its top offset, both in the
                // viewport's local units, and both are converted to world units with the same
                // factor as the fade range.
                _loopScroll.GetVerticalOffsetAndSize(out var u, out var v);
                var rect = _viewport.rect;
                var toPixels = rect.height > 0.0001f ? (top - bot) / rect.height : 1f;
                overTop = (v - rect.yMax) * toPixels;      // v = 清單上沿與 Viewport 頂端的距離
                overBot = (rect.yMin - (v - u)) * toPixels; // v - u = 清單下沿與 Viewport 底端的距離
                return true;
            }

            if (_content == null) return false;
            // This overwrites _corners, but Push has already read top and bot from it, so the
            // reuse is harmless.
            _content.GetWorldCorners(_corners); // content 沒被 mask（淡出 shader 自己畫 mask）→ 角點是未被裁切的完整內容範圍
            overTop = _corners[1].y - top;
            overBot = bot - _corners[0].y;
            return true;
        }
    }
}
