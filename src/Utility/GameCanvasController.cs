/*
 * Sets up the game's root canvas: InitializeUI finds the five layer transforms, hands them to
 * GameCreate, marks Addressables loading finished and fires LaunchEvent, leaving the canvas
 * hidden. Afterwards GameCanvasEvent notifications show or hide it by toggling the CanvasGroup and
 * every GraphicRaycaster underneath. InitializeUI must run before any such event arrives, since it
 * fetches the CanvasGroup the handlers use.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public class GameCanvasController : MonoBehaviour, IEventListener<GameCanvasEvent>
    {
        Transform BackgroundLayer;
        Transform TopLayer;
        Transform CenterLayer;
        Transform BottomLayer;
        Transform PublicLayer;
        CanvasGroup canvasGroup;

        /// <summary>
        /// Lookup cache passed to Utilities.Select while finding the layers.
        /// </summary>
        protected readonly System.Collections.Generic.Dictionary<string, GameObject> RootTransformCache = new System.Collections.Generic.Dictionary<string, GameObject>();
        /// <summary>
        /// Reused on every toggle so collecting raycasters does not allocate a new list each time.
        /// </summary>
        readonly System.Collections.Generic.List<GraphicRaycaster> _childRaycasterBuffer = new System.Collections.Generic.List<GraphicRaycaster>(64);

        private void OnDestroy()
        {
            EventMGR.UnSubscribe<GameCanvasEvent>(this);
        }

        public void InitializeUI()
        {
            // Subscribing here means show and hide events are handled only once InitializeUI runs;
            // OnDestroy unsubscribes.
            EventMGR.Subscribe<GameCanvasEvent>(this);

            canvasGroup = GetComponent<CanvasGroup>();
            // Starts hidden through the group only; child raycasters keep their state until the
            // first ShowCanvas or HideCanvas.
            canvasGroup.alpha = 0f;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;

            BackgroundLayer = Utilities.Select(RootTransformCache, transform, "BackgroundLayer").GetComponent<Transform>();
            TopLayer = Utilities.Select(RootTransformCache, transform, "TopLayer").GetComponent<Transform>();
            CenterLayer = Utilities.Select(RootTransformCache, transform, "CenterLayer").GetComponent<Transform>();
            BottomLayer = Utilities.Select(RootTransformCache, transform, "BottomLayer").GetComponent<Transform>();
            PublicLayer = Utilities.Select(RootTransformCache, transform, "PublicLayer").GetComponent<Transform>();

            // The layers are set on GameCreate before the flag and launch event, so listeners of
            // LoadAddressableFinish can already parent UI under them.
            GameCreate.Inst.TopLayer = TopLayer;
            GameCreate.Inst.CenterLayer = CenterLayer;
            GameCreate.Inst.BottomLayer = BottomLayer;
            GameCreate.Inst.PublicLayer = PublicLayer;
            GameCreate.Inst.BackgroundLayer = BackgroundLayer;
            CacheData.Inst.IsLoadAddressableFinish = true;

            LaunchEvent.Trigger(LaunchEventType.LoadAddressableFinish);
        }

        private void HideCanvas()
        {
            canvasGroup.alpha = 0f;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
            SetChildRaycastersEnabled(false);
        }

        private void ShowCanvas()
        {
            canvasGroup.alpha = 1f;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
            SetChildRaycastersEnabled(true);
        }

        private void SetChildRaycastersEnabled(bool isEnabled)
        {
            _childRaycasterBuffer.Clear();
            // Includes inactive children, so raycasters under hidden objects are switched too.
            GetComponentsInChildren(true, _childRaycasterBuffer);
            for (int i = 0; i < _childRaycasterBuffer.Count; i++)
            {
                if (_childRaycasterBuffer[i] != null)
                {
                    _childRaycasterBuffer[i].enabled = isEnabled;
                }
            }
        }

        public void OnEventTrigger(GameCanvasEvent events)
        {
            switch (events.Type)
            {
                case GameCanvasEventType.HideCanvas:
                    HideCanvas();
                    break;
                case GameCanvasEventType.ShowCanvas:
                    ShowCanvas();
                    break;
                // Other event types are ignored.
                default:
                    break;
            }
        }

        void Log(string msg)
        {
        }
    }
}
