/*
 * In Awake, sets up the Canvas on this GameObject: it is bound to the main camera, and its
 * CanvasScaler scales with screen size, weighting width and height equally. The reference
 * resolution is the design size unless isDefault is off and the tablet layout path applies on a
 * tablet with a normal window, in which case the real screen size is used.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.Singleton;

namespace Utility
{
    public class MainCameraService : MonoBehaviour
    {
        private Canvas _canvas;
        private CanvasScaler _canvasScale;

        /// <summary>
        /// This is read only in Awake, so it must be set beforehand, for example in the inspector.
        /// </summary>
        public bool isDefault = false;

        private void Awake()
        {
            _canvas = GetComponent<Canvas>();
            _canvas.worldCamera = Camera.main;

            _canvasScale = GetComponent<CanvasScaler>();
            _canvasScale.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            _canvasScale.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;

            // 帆布設計尺寸 = 設計區域(1280x720=16:9)
            // 非 16:9：相機只渲染設計區域、畫面外遮黑 → UI 對齊的就是那塊區域。
            if (isDefault)
            {
                _canvasScale.referenceResolution = ScreenMetrics.Design;
            }
            else if (ScreenMetrics.UseTabletLayoutPath &&
                     Utility.Singleton.Singleton<StaticData>.Inst.IsTablet() &&
                     !ScreenMetrics.IsAbnormalWindow)
            {
                // 平板實機：以實際螢幕尺寸作為設計尺寸
                _canvasScale.referenceResolution = new Vector2(Screen.width, Screen.height);
            }
            else
            {
                _canvasScale.referenceResolution = ScreenMetrics.Design;
            }

            _canvasScale.matchWidthOrHeight = 0.5f;
        }
    }
}
