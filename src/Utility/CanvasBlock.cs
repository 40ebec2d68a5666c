/*
 * Shows a full-screen blocking canvas in response to BlockEvent, optionally with a transaction
 * panel whose localized text is refreshed each time it is shown. HideAsync delays hiding by 500
 * ms, and _hideVersion lets any later show or hide cancel a hide that is still pending.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public class CanvasBlock : BaseUIController, IEventListener<BlockEvent>
    {
        private const string NodeTransactionBg = "TransactionBg";
        private const string LocalizationKeyTransaction = "8323";
        private const int HideDelayMs = 500;

        private GameObject _transactionBgObj;
        private Text _txtTransaction;
        /// <summary>
        /// Generation counter for delayed hides, raised by both show cases and by each HideAsync
        /// call.
        /// </summary>
        private int _hideVersion;

        public void OnEventTrigger(BlockEvent events)
        {
            switch (events.Type)
            {
                case BlockEventType.ShowBlock:
                    _hideVersion++; // 取消延遲隱藏
                    ShowCanvas();
                    _transactionBgObj.SetActive(false);
                    break;
                case BlockEventType.HideBlock:
                    _ = HideAsync();
                    break;
                case BlockEventType.ShowTransactionBlock:
                    _hideVersion++; // 取消延遲隱藏
                    ShowCanvas();
                    _transactionBgObj.SetActive(true);
                    if (_txtTransaction != null)
                    {
                        _txtTransaction.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyTransaction);
                        // Rebuilding the parent layout at once lets it resize to the new text in
                        // this frame.
                        if (_txtTransaction.transform.parent is RectTransform parentRT)
                        {
                            LayoutRebuilder.ForceRebuildLayoutImmediate(parentRT);
                        }
                    }
                    break;
                case BlockEventType.HideTransactionBlock:
                    _ = HideAsync();
                    // The transaction panel turns off at once, while the canvas itself stays up
                    // for the hide delay.
                    _transactionBgObj.SetActive(false);
                    break;
            }
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<BlockEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<BlockEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            _transactionBgObj = RootTransformCache.Select(transform, NodeTransactionBg);
            _txtTransaction = _transactionBgObj != null ? _transactionBgObj.GetComponentInChildren<Text>(true) : null;
            HideCanvas();
            _transactionBgObj.SetActive(false);
        }

        private async UniTaskVoid HideAsync()
        {
            // Example: a hide captures 5, and a show 200 ms later raises the counter to 6. At 500
            // ms, 5 != 6, so the canvas stays visible. Two hides in a row likewise leave only the
            // later one in effect.
            int version = ++_hideVersion;
            await UniTask.Delay(HideDelayMs);

            // 取消
            if (version != _hideVersion)
                return;
            HideCanvas();
        }
    }
}
