/*
 * Letterboxes a camera when ScreenMetrics reports an abnormal window. Apply narrows the viewport
 * to a centred column with the design aspect ratio and enables a child clear camera; otherwise it
 * restores the full viewport and disables that clear camera. Awake applies once, and Update
 * applies again only in change frames.
 */
using UnityEngine;

namespace Utility
{
    // 非 16:9 設備：在每台相機的實際輸出比內找「設計區域」(ScreenMetrics.Design，
    // 1280x720 = 16:9)，該區域就是「邊界的範圍」——只渲染進這塊，上下左右留邊。
    // 16:9 設備走完全無改變路徑。
    // 畫面外不碰原相機；在它旁邊補一台「深度更小」的全螢幕黑底清屏相機
    // (depth 更低 → 先渲染 → 畫面外一律黑)。
    [RequireComponent(typeof(Camera))]
    public class ScreenAdapterService : MonoBehaviour
    {
        private static readonly Rect FullRect = new Rect(0f, 0f, 1f, 1f);
        private Camera _camera;
        private Camera _clearCamera;
        // Frame in which any adapter saw ScreenMetrics.Poll() return true; shared so every camera re-applies.
        private static int _changedFrame = -1;

        private void Awake()
        {
            _camera = GetComponent<Camera>();
            Apply();
        }

        private void Update()
        {
            // Re-applies only in a frame where ScreenMetrics.Poll() returned true, not every frame.
            if (ScreenMetrics.Poll()) _changedFrame = Time.frameCount;
            if (_changedFrame == Time.frameCount) Apply();
        }

        private void Apply()
        {
            // A destroyed camera compares equal to null in Unity, so in that case Apply does
            // nothing.
            if (_camera == null) return;

            if (!ScreenMetrics.IsAbnormalWindow)
            {
                _camera.rect = FullRect;
                if (_clearCamera != null) _clearCamera.enabled = false;
                return;
            }

            // 設計區域 = 標準 16:9（ScreenMetrics.Design），邊界範圍就是它
            float designRatio = ScreenMetrics.Design.x / ScreenMetrics.Design.y;
            float screenRatio = (float)Screen.width / Screen.height;
            // Viewport width as a fraction of the screen, capped at 1. For example, 1280x720
            // (1.778) on a 2400x1080 screen (2.222) gives w = 0.8 and x = 0.1, a black tenth on
            // each side. On a 4:3 screen the ratio is above 1 and clamps to full width, so no bars
            // appear.
            float w = Mathf.Clamp01(designRatio / screenRatio);
            float x = (1f - w) * 0.5f;

            // 直接把原相機縮成左右垂直長條、置中（不擴張、不溢出 → 無邊界擠壓）
            _camera.rect = new Rect(x, 0f, w, 1f);

            // The clear camera is created on the first abnormal Apply and reused afterwards.
            EnsureClearCamera();
            _clearCamera.enabled = true;
        }

        // 深度更小的黑底清屏相機：先渲染，畫面外遮黑
        private void EnsureClearCamera()
        {
            if (_clearCamera != null) return;

            var go = new GameObject("[LetterboxClearCamera]");
            // Parenting it to this object means it is destroyed along with this object.
            go.transform.SetParent(transform, false);
            _clearCamera = go.AddComponent<Camera>();
            _clearCamera.clearFlags = CameraClearFlags.SolidColor;
            _clearCamera.backgroundColor = Color.black;
            _clearCamera.cullingMask = 0;          // 不渲染任何物件
            _clearCamera.orthographic = true;
            _clearCamera.depth = _camera.depth - 1f;  // 比原相機先渲染
            _clearCamera.rect = FullRect;
            _clearCamera.useOcclusionCulling = false;
            _clearCamera.allowHDR = false;
            _clearCamera.allowMSAA = false;
            // It starts disabled, and Apply enables it after this method returns.
            _clearCamera.enabled = false;
        }
    }
}
